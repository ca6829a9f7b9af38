/*
 * Turns query-definition objects into SQL text for a relational backend, with quoting, row limits,
 * concatenation, date functions and the null literal exposed as virtual or abstract members that
 * derived generators replace. The public GenerateSql entry dispatches by query type: column,
 * aggregate and expression queries wrap their source query in an aliased sub-select built by
 * GetSubSelect, table queries read a table directly, and a plain SqlQuery supplies its raw command
 * text. Aggregate filters are written recursively through WriteWhereClause, where each writer
 * reports whether it emitted anything so the caller knows when to switch its separator. Values
 * enter the SQL as literals through the EscapeValue overloads, and SubstituteParameters replaces
 * @name tokens in raw SQL with escaped parameter values. The sub-select counter is per-instance
 * state shared by every query one instance generates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Extensions;
using Tuple = System.Tuple;

namespace TalmeVio.Data.Relational
{
    //! <summary>
    //! Base class for generation of SQL based on a set of databse specific overrides.
    //! Derived classes may override any member to customise their language.
    //! </summary>
    public abstract class SqlGenerator
    {
        /// <summary>
        /// Fixed fallback culture, shared by all instances, used when a calculated date text does
        /// not parse in the presentation culture.
        /// </summary>
        static protected CultureInfo ServerCulture = CultureInfo.CreateSpecificCulture("en-US");

        /// <summary>
        /// An @ followed by a letter, then letters, digits or underscores; group 1 captures the
        /// name without the @.
        /// </summary>
        const string rxParameter = "@([a-zA-Z][a-zA-Z0-9_]*)";
        /// <summary>
        /// Bounds, as OLE Automation date numbers, within which GetVariableValue turns a
        /// date-formatted double into a DateTime.
        /// </summary>
        const double MinDate = 1d, MaxDate = 73051d;

        //! <summary>
        //! Provides access to the CurrentCulture, which should be supplied in 
        //! the constructor.
        //! </summary>
        protected CultureInfo CurrentCulture { get; private set; }

        //! <summary>
        //! Constructs a SQL generator of a specific culture.
        //! </summary>
        //! <param name="currentCulture">The presentation culture.</param>
        public SqlGenerator(CultureInfo currentCulture)
        {
            // This culture drives the generated date-name layout and the localised day and month
            // names in the CASE expressions.
            CurrentCulture = currentCulture;
        }

        /// <summary>
        /// Its text sits straight after "Select" (or "Select Distinct "), so it must be empty when
        /// no limit applies.
        /// </summary>
        protected abstract string GetSelectLimitCommand(int? limit);

        /// <summary>
        /// Appended at the end of the statement; callers other than the aggregate and expression
        /// paths pass it a null limit too, so a null must give empty text.
        /// </summary>
        protected abstract string GetLimitCommand(int? limit);

        //! <summary>
        //! Generates the SQL for an <c>ITableQuery</c> with the specified rows limit.
        //! </summary>
        //! <param name="query">The query.</param>
        //! <param name="limit">The optional rows limit.</param>
        //! <returns></returns>
        public virtual string GenerateSql(ITableQuery query, int? limit)
        {
            // Only the public entry marks the query as top level, so only it can wrap a raw query
            // in the limiting outer select.
            return GenerateSql(query, limit, isTopLevel: true);
        }

        string GenerateSql(ITableQuery query, int? limit, bool isTopLevel)
        {
            // Modifier queries are sent to their own typed overload with the limit passed through;
            // an unrecognised modifier type throws.
            if (query is QueryModifier)
            {
                if (query is ColumnQuery) return GenerateSql((ColumnQuery)query, limit);
                if (query is AggregateQuery) return GenerateSql((AggregateQuery)query, limit);
                if (query is TableQuery) return GenerateSql((TableQuery)query, limit);
                if (query is ExpressionQuery) return GenerateSql((ExpressionQuery)query, limit);

                throw new NotImplementedException("'" + query.GetType().FullName + "' is not a recognised QueryModifier.");
            }

            // Nested sources yield bare SQL with no limit, because the outer modifier query places
            // its own limit.
            if (!isTopLevel)
                return GenerateTableSql(query);

            return GenerateQuerySql(query, limit);
        }

        /// <summary>
        /// Counter behind sub-select aliases; it only grows, so aliases stay distinct across every
        /// query this instance generates.
        /// </summary>
        int ssIdx;
        //! We can also use this in derived classes to create sub-selects which are used to completely
        //! decouple the query from the Where clauses by enclosing those Where
        //! clauses inside the sub-select.
        protected virtual bool SupportsDistinct => true;

        // allows us to have several levels of subselect without breaking some backends (such as, err SQL2k which needs the name to have a definition (all the time ...)
        protected virtual string SubSelectPrefix => "__xl3_table_alias__";

        //! extracts the subselect name used so that it can be used in GetSubSelect calls to postfix column names
        protected virtual string GetSubSelect(string sql, out string subselectName)
        {
            // The first call yields alias "__xl3_table_alias__0", the next "__xl3_table_alias__1",
            // and so on; the post-increment keeps them from repeating.
            subselectName = SubSelectPrefix + ssIdx++;
            return $"({sql}) {EscapeTable(subselectName)}";
        }

        //! Gets the expression for a column in a query, escaping it if necessary.
        protected string GetFieldExpression(string field)
        {
            // By default only "*" counts as built in, so it passes through while any other name
            // gets brackets.
            return IsBuiltinField(field) ? field : EscapeField(field);
        }

        //! Outputs the syntax for a literal string column name.
        public virtual string EscapeField(string field)
        {
            // Closing brackets are doubled so a name cannot end the quoting early: "a]b" becomes
            // "[a]]b]".
            return "[" + field.Replace("]", "]]") + "]";
        }

        //! <summary>Outputs the syntax for a literal string table name.</summary>
        public virtual string EscapeTable(string table)
        {
            // Defaults to the same bracket quoting as fields.
            return EscapeField(table);
        }

        //! <summary>Outputs the syntax for a literal string database name.</summary>
        public virtual string EscapeDatabase(string db)
        {
            // Defaults to the same bracket quoting as fields.
            return EscapeField(db);
        }

        /// <summary>
        /// Written only after each statement of an instruction list.
        /// </summary>
        protected virtual string StatementDelimiter => ";";

        //! Determines whether a field is a builtin field (requires no escaping).
        protected virtual bool IsBuiltinField(string field)
        {
            return field == SelectAllExpression;
        }

        //! Adds the commands required for applying a row limit to a query.
        protected virtual string GenerateQuerySql(ITableQuery query, int? limit)
        {
            // Without a limit the raw SQL is returned as it is; with one it becomes a sub-select
            // under an outer "Select ... * From (...) alias" carrying the limit commands.
            string sqlmain = GenerateTableSql(query);
            if (limit == null) return sqlmain;

            return "Select" + GetSelectLimitCommand(limit) + " " + SelectAllExpression +
                   " From " + GetSubSelect(sqlmain, out string ssName) + " " + GetLimitCommand(limit);
        }

        protected virtual string GenerateTableSql(ITableQuery query)
        {
            // We rely upon SqlQuery for the existing raw SQL functionality.
            SqlQuery sql = query as SqlQuery;
            if (sql == null)
            {
                // Any non-modifier query other than SqlQuery has no SQL form here.
                throw new NotImplementedException();
            }
            return sql.CommandText;
        }

        private string GenerateSql(ColumnQuery column, int? limit)
        {
            string sqlmain = null; // the body of the main sql including the actual columns and filter

            // A rewriter is optional: it is used only when the query asks for rewriting and one is
            // registered, and a null result falls back to the normal path.
            if (column.RewriteQuery && ServiceProvider.Current.TryGetInstance<IQueryRewriter>(out IQueryRewriter rewriter))
            {
                sqlmain = rewriter.Rewrite(column);
                if (sqlmain != null) sqlmain = GetSubSelect(sqlmain, out string ssName);
            }

            if (sqlmain == null)
            {
                // we need to know the name of the table used for the `from` subselect table
                sqlmain = GetSubSelect(GenerateSql(column.Query, limit: null, isTopLevel: false), out string ssName);
            }

            if (SupportsDistinct && column.OrderBy == null)
            {
                // With no ordering field, Distinct plus ordering by the column itself lists each
                // value once in sorted order.
                return "Select Distinct " + GetSelectLimitCommand(limit) + GetFieldExpression(column.Column) +
                       " From " + sqlmain +
                       " Order by " + GetFieldExpression(column.Column) + " " + GetLimitCommand(limit);
            }

            // Grouping by the order field too lets it appear in Order by: Column "Name" with
            // OrderBy "Sort" gives "Group by [Name], [Sort] Order by [Sort]".
            string? groupByPostFix = column.OrderBy == null ? null : ", " + GetFieldExpression(column.OrderBy);

            return "Select" + GetSelectLimitCommand(limit) + " " + GetFieldExpression(column.Column) +
                   " From " + sqlmain + 
                   " Group by " + GetFieldExpression(column.Column) + groupByPostFix +
                   " Order by " + GetFieldExpression(column.OrderBy ?? column.Column) + " " + GetLimitCommand(limit);
        }

        private string GenerateSql(AggregateQuery aggregate, int? limit)
        {
            string sqlmain = null;

            if (aggregate.RewriteQuery && ServiceProvider.Current.TryGetInstance<IQueryRewriter>(out IQueryRewriter rewriter))
            {
                sqlmain = rewriter.Rewrite(aggregate);
                if (sqlmain != null) sqlmain = GetSubSelect(sqlmain, out string ssName);
            }

            if (sqlmain == null)
            {
                sqlmain = GetSubSelect(GenerateSql(aggregate.Query, limit: null, isTopLevel: false), out string ssName);
            }
            // Select list holds the group-by fields first, then each aggregate under its escaped
            // alias, e.g. "Select [Region], Sum([Amount]) as [Total]".
            var sb = new StringBuilder();

            var sep = "";
            sb.Append("Select" + GetSelectLimitCommand(limit) + " ");

            foreach (var groupBy in aggregate.GroupBy)
            {
                sb.Append(sep + GetFieldExpression(groupBy));
                sep = ", ";
            }

            foreach (var agg in aggregate.Aggregates)
            {
                sb.Append(sep + GetAggFunc(agg) + " as " + EscapeField(agg.Alias));
                sep = ", ";
            }

            sb.Append(" From " + sqlmain);

            // Where is keyed by field name; the first clause that writes anything gets " Where ",
            // later ones " And ", and clauses that write nothing leave the separator unchanged.
            if (aggregate.Where.Count > 0)
            {
                sep = " Where ";
                foreach (var where in aggregate.Where)
                {
                    if (WriteWhereClause(sb, where.Key, where.Value, sep))
                    {
                        sep = " And ";
                    }
                }
            }

            // The same group-by fields are repeated here so each non-aggregated column in the
            // select list is grouped.
            if (aggregate.GroupBy.Count > 0)
            {
                sep = "";
                sb.Append(" Group By ");
                foreach (var groupBy in aggregate.GroupBy)
                {
                    sb.Append(sep + GetFieldExpression(groupBy));
                    sep = ", ";
                }
            }

            // Unlike the other paths, the limit command is appended only when a limit is set.
            if (limit != null) sb.Append(" " + GetLimitCommand(limit));

            return sb.ToString();
        }

        private string GenerateSql(TableQuery table, int? limit)
        {
            // An empty Select list selects every column with "*"; otherwise the escaped fields are
            // joined with commas.
            string selectPostfix = table.Select.Count == 0 ? SelectAllExpression : table.Select.Select(f => GetFieldExpression(f)).Join(", ");
            // Null when there is no ordering, which concatenates as empty text.
            string orderByPostfix = table.OrderBy.Count == 0 ? null : " Order by " + table.OrderBy.Select(f => GetFieldExpression(f)).Join(", ");

            return "Select " + GetSelectLimitCommand(limit) + selectPostfix +
                   " From " + GetTableExpression(table.Table) + orderByPostfix + " " + GetLimitCommand(limit);
        }

        private string GenerateSql(ExpressionQuery expression, int? limit)
        {
            string sqlmain = null;
            string ssName = null;

            // sqlmain starts null, so the sub-select is always built here and ssName always
            // receives its alias.
            if (sqlmain == null)
            {
                sqlmain = GetSubSelect(GenerateSql(expression.Query, limit: null, isTopLevel: false), out ssName);
            }
            var sb = new StringBuilder();

            var sep = "";
            sb.Append("Select" + GetSelectLimitCommand(limit) + " ");

            foreach (var exp in expression.Expressions)
            {
                // The SelectAll expression stands for every column of the source rather than a
                // calculated field.
                if (exp == ExpressionQuery.Expression.SelectAll)
                {
                    if (ssName.IsNullOrEmpty())
                    {
                        sb.Append(sep + SelectAllExpression);
                    }
                    else
                    {
                        // The star is qualified by the sub-select alias, e.g.
                        // "[__xl3_table_alias__2].*".
                        sb.Append(sep + EscapeTable(ssName) + TableColumnDelimeter + SelectAllExpression);
                    }
                }
                else
                {
                    // Calculated fields take an " as [alias]" suffix only when an alias is given.
                    sb.Append(sep + GetExpressionFunc(exp) + (exp.Alias.IsNullOrEmpty() ? "" : " as " + EscapeField(exp.Alias)));
                }
                sep = ", ";
            }

            sb.Append(" From " + sqlmain);

            if (limit != null) sb.Append(" " + GetLimitCommand(limit));

            return sb.ToString();
        }

        protected virtual string GetTableExpression(string table)
        {
            return table;
        }

        protected string SelectAllExpression => "*";

        protected string TableColumnDelimeter => ".";

        private bool WriteWhereClause(StringBuilder sb, string field, AggregateQuery.WhereClauseBase whereClause, string sep)
        {
            // Dispatch by clause type; each writer returns true only if it appended text, and an
            // unknown clause type throws.
            if (whereClause is AggregateQuery.InClause) return WriteInClause(sb, field, whereClause as AggregateQuery.InClause, sep);
            if (whereClause is AggregateQuery.SearchClause) return WriteSearchClause(sb, field, whereClause as AggregateQuery.SearchClause, sep);
            if (whereClause is AggregateQuery.LogicalClause) return WriteLogicalClause(sb, field, whereClause as AggregateQuery.LogicalClause, sep);
            if (whereClause is AggregateQuery.CombinationClause) return WriteCombinationClause(sb, field, whereClause as AggregateQuery.CombinationClause, sep);
            if (whereClause is AggregateQuery.ComparisonClause) return WriteComparisonClause(sb, field, whereClause as AggregateQuery.ComparisonClause, sep);

            throw new NotImplementedException("Unknown WhereClauseBase, " + whereClause.GetType().Name);
        }

        private bool WriteInClause(StringBuilder sb, string field, AggregateQuery.InClause inClause, string sep)
        {
            var wrote = false;

            // An empty value list writes nothing and returns false, so the caller keeps its
            // current separator.
            if (inClause.Values.Any())
            {
                var os = new StringBuilder();

                var sepos = "";
                var hasNull = false;
                var hasNotNull = false;
                var count = 0;

                foreach (var o in inClause.Values)
                {
                    // Nulls cannot match through In, so they are collected apart and tested with
                    // Is Null.
                    if (o == null)
                    {
                        hasNull = true;
                        continue;
                    }

                    hasNotNull = true;

                    os.Append(sepos + EscapeValue(o));
                    sepos = ", ";
                    count++;
                }

                // With NullString left at its default this reads "[F] Is Null".
                string nn = GetFieldExpression(field) + " Is " + EscapeValue((object)null);
                // A single value uses equality, several use In: {null, 3, 4} gives "([F] Is Null
                // Or [F] In (3, 4))", while {5} gives "([F] = 5)".
                string nv = GetFieldExpression(field) + (count == 1 ? " = " + os.ToString() : " In (" + os.ToString() + ")");

                // The whole test is bracketed so the inner Or cannot mix with And separators from
                // the caller.
                sb.Append(sep + "(");
                if (hasNull)
                {
                    sb.Append(nn);
                    if (hasNotNull)
                    {
                        sb.Append(" Or ");
                    }
                }
                if (hasNotNull)
                {
                    // Ok to wrap in brackets as we construct this lhs or contition
                    sb.Append(nv);
                }
                sb.Append(")");

                wrote = true;
            }

            return wrote;
        }

        //! <summary>
        //! Provide the DBMS specific SQL string which can be used within some a WHERE clause which should be true when the 
        //! findIn SQL parameter contains the find SQL paratmer within it.
        //! </summary>
        //! <param name="findIn">The column to find within.</param>
        //! <param name="find">The constant to find in the column.</param>
        //! <returns></returns>
        //! <remarks>
        //! It is safe to assume these strings are already escaped and suitable for SQL use and also include all 
        //! necessary ' marks if they are strings.
        //! </remarks>
        protected virtual string GetContainsClause(string findIn, string find)
        {
            // Default form tests InStr for a position above zero; dialects without InStr override
            // this.
            return "(InStr(" + findIn + "," + find + ")>0)";
        }
        
        /// <summary>
        /// Builds one comparison from the search type, e.g. StartsWith "ab" gives "(Left([F],2) =
        /// 'ab')" and NotEndsWith "ab" gives " Not (Right([F],2) = 'ab')".
        /// </summary>
        protected virtual bool WriteSearchClause(StringBuilder sb, string field, AggregateQuery.SearchClause searchClause, string sep)
        {
            var field_e = GetFieldExpression(field);
            var search = searchClause.Text;

            if (searchClause.CaseSensitivity == CaseSensitivities.Insensitive)
            {
                // Case-insensitive matching lowers both sides: the column in SQL and the search
                // text in C# with the current culture.
                field_e = "Lower(" + field_e + ")";
                search = search.ToLower();
            }

            var value_e = EscapeValue(search);

            string sql;

            var isContains = searchClause.SearchStringType == SearchStringTypes.Contains ||
                             searchClause.SearchStringType == SearchStringTypes.NotContains;

            if (isContains)
            {
                // Contains and NotContains use the dialect's contains test rather than an
                // equality.
                sql = GetContainsClause(field_e, value_e);
            }
            else
            {
                string op = " = ";

                // A null Text gives length 0.
                int textlen = searchClause.Text == null ? (0) : (searchClause.Text.Length);

                switch (searchClause.SearchStringType)
                {
                    case SearchStringTypes.StartsWith:
                    case SearchStringTypes.NotStartsWith:
                        // These Left and Right texts are built in place, so overriding the Left
                        // and Right methods does not change search clauses.
                        field_e = "Left(" + field_e + "," + textlen.ToString(CultureInfo.InvariantCulture) + ")"; ;
                        break;

                    case SearchStringTypes.EndsWith:
                    case SearchStringTypes.NotEndsWith:
                        field_e = "Right(" + field_e + "," + textlen.ToString(CultureInfo.InvariantCulture) + ")";
                        break;

                    case SearchStringTypes.Exact:
                    case SearchStringTypes.NotExact:
                    default:
                        break;
                }

                sql = "(" + field_e + op + value_e + ")";
            }

            switch (searchClause.SearchStringType)
            {
                // negation
                case SearchStringTypes.NotStartsWith:
                case SearchStringTypes.NotContains:
                case SearchStringTypes.NotEndsWith:
                case SearchStringTypes.NotExact:
                    // Negated types prefix " Not " to the positive test built above.
                    sql = " Not " + sql;
                    break;

                default:
                    break;
            }

            sb.Append(sep + sql);
            // A search clause always writes something.
            return true;
        }

        private bool WriteLogicalClause(StringBuilder sb, string field, AggregateQuery.LogicalClause logicalClause, string sep)
        {
            bool wrote = false;

            if (logicalClause.Clauses.Any())
            {
                var ls = new StringBuilder();

                var clauseSep = "";
                // The caller's separator sits ahead of the opening bracket in the scratch buffer,
                // which is thrown away if no inner clause writes.
                ls.Append(sep + "(");
                foreach (var clause in logicalClause.Clauses)
                {
                    if (WriteWhereClause(ls, field, clause, clauseSep))
                    {
                        wrote = true;
                        // The joining word is set only after a clause writes, so skipped clauses
                        // leave no dangling And or Or.
                        clauseSep = logicalClause.Type == LogicalTypes.And ? " And " : " Or ";
                    }
                }
                ls.Append(")");

                if (wrote)
                {
                    sb.Append(ls);
                }
            }

            // Reports true only if at least one inner clause wrote, letting the caller decide its
            // next separator.
            return wrote;
        }

        private bool WriteCombinationClause(StringBuilder sb, string field, AggregateQuery.CombinationClause combinationClause, string sep)
        {
            var wrote = false;

            if (combinationClause.Clauses.Any())
            {
                // The separator is appended only once a sub-clause has written something.

                var ls = new StringBuilder();

                for (int i=0; i < combinationClause.Clauses.Count; i++)
                {
                    var clause = combinationClause.Clauses[i];

                    var clauseSep = "";

                    if (i > 0)
                    {
                        // The join word follows the clause's position, not whether earlier clauses
                        // wrote; Exclude gives "A And Not B".
                        switch(combinationClause.CombinationMode) 
                        {
                            case SetFunctionCombinationModes.Union:
                                clauseSep = " Or ";
                                break;

                            case SetFunctionCombinationModes.Intersection:
                                clauseSep = " And ";
                                break;

                            case SetFunctionCombinationModes.Exclude:
                                clauseSep = " And Not ";
                                break;
                        }
                    }

                    var ls2 = new StringBuilder();

                    // True while nothing has been written yet, so the first clause that writes
                    // goes in bare without the join word.
                    bool wroteFirst = wrote == false;

                    if (WriteWhereClause(ls2, field, clause, ""))
                    {
                        wrote = true;
                        if (wroteFirst)
                        {
                            ls.Append(ls2.ToString());
                        }
                        else
                        {
                            // Each later clause brackets everything so far: Union of A, B and C
                            // gives "((A Or B) Or C)", fixing the evaluation order.
                            ls.Insert(0, "(");
                            ls.Append(clauseSep + ls2.ToString() + ")");
                        }
                    }
                }

                if (wrote)
                {
                    // The caller's separator is written only when the combination produced text.
                    sb.Append(sep); // outside the subselect
                    sb.Append(ls);
                }
            }

            return wrote;
        }

        private bool WriteComparisonClause(StringBuilder sb, string field, AggregateQuery.ComparisonClause comparisonClause, string sep)
        {
            var field_e = GetFieldExpression(field);
            switch (comparisonClause.Operator)
            {
                // None writes nothing and returns false, so the clause is skipped.
                case ComparisonOperators.None: return false;
                case ComparisonOperators.Between: case ComparisonOperators.NotBetween:
                        string neg = comparisonClause.Operator == ComparisonOperators.Between ? " BETWEEN " : " NOT BETWEEN ";
                        // Both bounds are escaped literals, e.g. "[F] BETWEEN 1 AND 5".
                        sb.Append(sep + field_e + neg + EscapeValue(comparisonClause.Value) + " AND " + EscapeValue(comparisonClause.Value2));
                        return true;
                default:
                        // The value is passed along so a null comparison can switch to IS or IS
                        // NOT.
                        var op = GetComparisonOperatorSql(comparisonClause.Operator, comparisonClause.Value);
                        sb.Append(sep + field_e + op + EscapeValue(comparisonClause.Value));
                        return true;
            }
        }

        private static string GetComparisonOperatorSql(ComparisonOperators Op, object? value)
        {
            switch (Op)
            {
                // Equality with a null value becomes "IS Null", since "= Null" is never true in
                // SQL.
                case ComparisonOperators.EqualTo: return value == null ? " IS " : " = ";
                case ComparisonOperators.NotEqualTo: return value == null ? " IS NOT " : " <> ";
                case ComparisonOperators.LessThan: return " < ";
                case ComparisonOperators.GreaterThan: return " > ";
                case ComparisonOperators.LessThanOrEqualTo: return " <= ";
                case ComparisonOperators.GreaterThanOrEqualTo: return " >= ";
                // None and unknown operators fall back to equality.
                case ComparisonOperators.None: default: return " = ";
            }
        }

        /// <summary>
        /// Precondition: objects of the types ...
        /// </summary>
        public virtual string EscapeValue(object? val)
        {
            // Null becomes the dialect's null literal.
            if (val == null) return NullString;

            // Types are matched exactly, so any type not listed below, such as uint, char or an
            // enum, reaches the exception.
            if (val.GetType() == typeof(string)) return EscapeValue((string)val);

            // Integers are written with the invariant culture so no group separators or local
            // digits appear.
            if (val.GetType() == typeof(byte)) return ((byte)val).ToString(CultureInfo.InvariantCulture);
            if (val.GetType() == typeof(short)) return ((short)val).ToString(CultureInfo.InvariantCulture);
            if (val.GetType() == typeof(int)) return ((int)val).ToString(CultureInfo.InvariantCulture);
            if (val.GetType() == typeof(long)) return ((long)val).ToString(CultureInfo.InvariantCulture);

            // Invariant formatting keeps "." as the decimal point whatever the server's culture.
            if (val.GetType() == typeof(double)) return ((double)val).ToString(CultureInfo.InvariantCulture);
            if (val.GetType() == typeof(float)) return ((float)val).ToString(CultureInfo.InvariantCulture);
            if (val.GetType() == typeof(decimal)) return ((decimal)val).ToString(CultureInfo.InvariantCulture);

            if (val.GetType() == typeof(bool)) return EscapeValue((bool)val);
            if (val.GetType() == typeof(DateTime)) return EscapeValue((DateTime)val);

            throw new NotImplementedException("'" + val.GetType().FullName + "' is not a recognised Type.");
        }

        /// <summary>
        /// Also compared against in EscapeValueToSqlString and returned by SubstituteParameters for
        /// missing values.
        /// </summary>
        protected virtual string NullString => "Null";

        /// <summary>
        /// Derived SqlGenerator may know what escaping style it uses.
        /// </summary>
        public virtual string EscapeValue(string str)
        {
            // Single quotes are doubled inside the quoted literal: it's becomes 'it''s'.
            return "'" + str.Replace("'", "''") + "'";
        }
        /// <summary>
        /// A general format for booleans - stored as integers.
        /// </summary>
        public virtual string EscapeValue(bool b)
        {
            // Booleans become the numbers 1 and 0 rather than a boolean literal.
            return b ? "1" : "0";
        }

        /// <summary>
        /// A general format for dates.
        /// We store date time objects or string only values as value columns without knowing the type of the column.
        /// </summary>
        public virtual string EscapeValue(DateTime dt)
        {
            // The time of day is dropped; only year, month and day appear in the literal.
            return "'" + dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "'";
        }

        /// <summary>
        /// If a filter contains a colons value split and comma separate, it goes in here
        /// </summary>
        public string EscapeValueToSqlString(object? val)
        {
            var sval = EscapeValue(val);
            // Null and empty results are left alone; anything not already wrapped in single quotes
            // is quoted again as a string, so 5 becomes '5' and true becomes '1'.
            if (!sval.IsNullOrEmpty() && sval != NullString)
                if (sval[0] != '\'' || sval[sval.Length - 1] != '\'')
                    sval = EscapeValue(sval);
            return sval;
        }

        private string GetAggFunc(AggregateQuery.Aggregate agg)
        {
            string func;

            // Stays null except for CountDistinct, and a null concatenates as empty text.
            string distinct = null;
            switch (agg.Type)
            {
                case AggregateTypes.Sum: func = "Sum"; break;
                case AggregateTypes.Average: func = "Avg"; break;
                case AggregateTypes.Min: func = "Min"; break;
                case AggregateTypes.Max: func = "Max"; break;
                case AggregateTypes.Count: func = "Count"; break;
                // Count over a field already skips nulls, so CountNonNull needs no other SQL.
                case AggregateTypes.CountNonNull: func = "Count"; break;
                // CountDistinct gives e.g. "Count(Distinct [Customer])".
                case AggregateTypes.CountDistinct: func = "Count"; distinct = "Distinct "; break;

                case AggregateTypes.None:
                default:
                    // None and unknown aggregate types have no SQL function.
                    throw new NotImplementedException();
            }

            return func + "(" + distinct + GetFieldExpression(agg.Field) + ")";
        }

        protected string GetExpressionFunc(ExpressionQuery.Expression expr)
        {
            // Delegates to the field-and-type overload with the expression's field and calculation
            // type.
            return GetExpressionFunc(expr.Field, expr.Type);
        }

        /// <summary>
        /// Turns a calculated text value back into a DateTime, the inverse of the name-style
        /// expressions; unsupported calculation types return false with DateTime.MinValue.
        /// </summary>
        public static bool TryParseExpressionResult(string value, CalculationTypes calcType, CultureInfo currentCulture, out DateTime dt)
        {
            switch (calcType)
            {
                case CalculationTypes.DateName:
                    // The presentation culture is tried first, then the fixed server culture.
                    return DateTime.TryParse(value, currentCulture, DateTimeStyles.None, out dt) ||
                        DateTime.TryParse(value, ServerCulture, DateTimeStyles.None, out dt);

                case CalculationTypes.MonthAndYearName:
                    // A leading "1 " supplies the missing day so a month-and-year text parses as
                    // the first of that month.
                    return DateTime.TryParse("1 " + value, currentCulture, DateTimeStyles.None, out dt) ||
                        DateTime.TryParse("1 " + value, ServerCulture, DateTimeStyles.None, out dt);

                case CalculationTypes.QuarterAndYearName:
                    // Requires exactly "Q", one digit, a space and four digits; quarter 3 gives
                    // month (3-1)*3+1 = 7, day 1, while digits outside 1 to 4 give a month outside
                    // 1 to 12, which the DateTime constructor rejects with an exception.
                    if (Regex.IsMatch(value, @"^Q\d \d{4}$"))
                    {
                        var q = int.Parse(value[1].ToString());
                        var y = int.Parse(value.Substring(3));
                        var m = ((q - 1) * 3) + 1;
                        dt = new DateTime(y, m, 1);
                        return true;
                    }
                    break;

                case CalculationTypes.Year:
                    int yr;
                    // A bare year parses as the first of January of that year.
                    if (int.TryParse(value, out yr))
                    {
                        dt = new DateTime(yr, 1, 1);
                        return true;
                    }
                    break;
            }

            // Every case that does not return above ends here with false.
            dt = DateTime.MinValue;
            return false;
        }

        protected string GetExpressionFunc(string fieldName, CalculationTypes calcType)
        {
            switch (calcType)
            {
                case CalculationTypes.None:
                    // None leaves the column unchanged apart from escaping.
                    return GetFieldExpression(fieldName);
                case CalculationTypes.Year:
                    return GetYearNumberExpression(fieldName);
                case CalculationTypes.QuarterNumber:
                    return GetQuarterNumberExpression(fieldName);
                case CalculationTypes.MonthNumber:
                    return GetMonthNumberExpression(fieldName);
                case CalculationTypes.DayNumber:
                    return GetDayNumberExpression(fieldName);
                case CalculationTypes.WeekdayName:
                    return GetWeekdayNameExpression(fieldName);
                case CalculationTypes.WeekdayNumber:
                    return GetWeekdayNumberExpression(fieldName);

                case CalculationTypes.QuarterName:
                    // The quarter number is cast to text and prefixed with 'Q', giving e.g. 'Q3'.
                    return SqlConcat(EscapeValue("Q"), ToSqlString(GetQuarterNumberExpression(fieldName)));
                case CalculationTypes.QuarterAndYearNumber:
                    // Year times 10 plus the quarter puts the quarter in the last digit, so values
                    // sort by year then quarter.
                    return "(" + GetExpressionFunc(fieldName, CalculationTypes.Year) + " * 10) + " +
                        GetExpressionFunc(fieldName, CalculationTypes.QuarterNumber);
                case CalculationTypes.QuarterAndYearName:
                    // Quarter name, a space and the year text, e.g. 'Q3 ' followed by the year.
                    return SqlConcat(GetExpressionFunc(fieldName, CalculationTypes.QuarterName),
                        EscapeValue(" "),
                        ToSqlString(GetExpressionFunc(fieldName, CalculationTypes.Year)));

                case CalculationTypes.MonthName:
                    return GetMonthNameExpression(fieldName);
                case CalculationTypes.MonthAndYearNumber:
                    // Year times 100 plus the month keeps the month in the last two digits, so
                    // month 7 ends in 07.
                    return "(" + GetExpressionFunc(fieldName, CalculationTypes.Year) + " * 100) + " +
                        GetExpressionFunc(fieldName, CalculationTypes.MonthNumber);
                case CalculationTypes.MonthAndYearName:
                    return SqlConcat(GetExpressionFunc(fieldName, CalculationTypes.MonthName),
                        EscapeValue(" "),
                        ToSqlString(GetExpressionFunc(fieldName, CalculationTypes.Year)));

                case CalculationTypes.DateName:
                    return GetDateNameExpression(fieldName);
                case CalculationTypes.DateNumber:
                    // Year*10000 + month*100 + day packs the date into one sortable number with
                    // digits in year-month-day order.
                    return "(" + GetExpressionFunc(fieldName, CalculationTypes.Year) + " * 10000) + (" +
                        GetExpressionFunc(fieldName, CalculationTypes.MonthNumber) + " * 100) + " +
                        GetExpressionFunc(fieldName, CalculationTypes.DayNumber);

                default:
                    // Unknown calculation types throw.
                    throw new NotImplementedException();
            }
        }

        private string GetDateNameExpression(string fieldName)
        {
            // The culture's short date pattern decides the order of parts, the padding and the
            // year length.
            var localFormat = CurrentCulture.DateTimeFormat.ShortDatePattern;

            var year = GetExpressionFunc(fieldName, CalculationTypes.Year);
            var month = GetExpressionFunc(fieldName, CalculationTypes.MonthNumber);
            var day = GetExpressionFunc(fieldName, CalculationTypes.DayNumber);

            // Each part is cast to text before padding and concatenation.
            year = ToSqlString(year);
            month = ToSqlString(month);
            day = ToSqlString(day);

            // When the pattern does not contain "yyyy", the year is cut to its last two digits.
            var useFourDigitYears = !localFormat.Contains("yyyy");
            var usePaddedMonths = localFormat.Contains("MM");
            var usePaddedDays = localFormat.Contains("dd");

            if (useFourDigitYears) year = Right(year, 2);
            // Padding prefixes "0" and keeps the rightmost two characters: month 3 gives "03",
            // month 12 gives "012" then "12".
            if (usePaddedMonths) month = Right(SqlConcat(EscapeValue("0"), month), 2);
            if (usePaddedDays) day = Right(SqlConcat(EscapeValue("0"), day), 2);

            var dateExpressions = new[] { year, month, day };
            // Parts are ordered by where their letter first appears: "dd/MM/yyyy" gives d=0, M=3,
            // y=6, so day, month, year; a missing letter gives -1 and sorts first.
            var positions = new[] { localFormat.IndexOf('y'), localFormat.IndexOf('M'), localFormat.IndexOf('d') };

            var sortedDateExpressions = dateExpressions.Zip(positions, (sql, n) => Tuple.Create(sql, n))
                .OrderBy(t => t.Item2).Select(t => t.Item1);

            List<string> concatData = new List<string>();
            string? sep = null;
            foreach (var expr in sortedDateExpressions)
            {
                if (sep != null)
                    concatData.Add(sep);
                concatData.Add(expr);
                // The culture's date separator is placed between parts but not before the first.
                sep = EscapeValue(CurrentCulture.DateTimeFormat.DateSeparator);
            }

            return SqlConcat(concatData);
        }

        protected virtual string SqlConcat(params string[] expressions)
        {
            // Lets callers pass parts as separate arguments; the sequence overload does the
            // joining.
            return SqlConcat((IEnumerable<string>)expressions);
        }

        protected virtual string SqlConcat(IEnumerable<string> expressions)
        {
            // Joins the parts with the dialect's concatenation operator, e.g. "a + b + c" by
            // default.
            return expressions.Join(SqlConcatOperator);
        }

        protected virtual string SqlConcatOperator => " + ";

        protected virtual string GetYearNumberExpression(string fieldName)
        {
            return "Year(" + GetFieldExpression(fieldName) + ")";
        }

        protected virtual string GetQuarterNumberExpression(string fieldName)
        {
            return "Quarter(" + GetFieldExpression(fieldName) + ")";
        }

        protected virtual string GetMonthNumberExpression(string fieldName)
        {
            return "Month(" + GetFieldExpression(fieldName) + ")";
        }

        protected virtual string GetDayNumberExpression(string fieldName)
        {
            return "Day(" + GetFieldExpression(fieldName) + ")";
        }

        /// <summary>
        /// Returns a return value consistent with C#'s DateTime.DayOfWeek format (0=Sunday to 6=Saturday)
        /// </summary>
        protected virtual string GetWeekdayNumberExpression(string fieldName)
        {
            // Derived generators override this so the result follows the documented 0 to 6
            // numbering.
            return "DayOfWeek(" + GetFieldExpression(fieldName) + ")";
        }

        protected virtual string GetWeekdayNameExpression(string fieldName)
        {
            return "DayName(" + GetFieldExpression(fieldName) + ")";
        }

        protected virtual string GetMonthNameExpression(string fieldName)
        {
            return "MonthName(" + GetFieldExpression(fieldName) + ")";
        }

        /// <summary>
        /// When false, GetCaseStatement repeats the tested expression in every When.
        /// </summary>
        protected virtual bool SupportsSimpleCaseStatement => true;

        protected string GetLocalWeekdayNameExpression(string fieldName)
        {
            string expression = GetExpressionFunc(fieldName, CalculationTypes.WeekdayNumber);
            // Case value i + 1 maps to DayOfWeek i, so 1 gives the culture's Sunday name and 7 its
            // Saturday name.
            var cases = Enumerable.Range(0, 7).Select(i => Tuple.Create(
                EscapeValue(i + 1), EscapeValue(CurrentCulture.DateTimeFormat.GetDayName((DayOfWeek)i))));

            return GetCaseStatement(expression, cases);
        }

        protected string GetLocalMonthNameExpression(string fieldName)
        {
            string expression = GetExpressionFunc(fieldName, CalculationTypes.MonthNumber);
            // Month numbers 1 to 12 map to the culture's month names.
            var cases = Enumerable.Range(1, 12).Select(i => Tuple.Create(
                EscapeValue(i), EscapeValue(CurrentCulture.DateTimeFormat.GetMonthName(i))));

            return GetCaseStatement(expression, cases);
        }

        private string GetCaseStatement(string expression, IEnumerable<Tuple<string, string>> cases)
        {
            // Stays null for the simple form; null concatenates as empty text in each When.
            string sep = null; // for when it's a complex case statement, not a simple one
            
            var sb = new StringBuilder("Case ");
            if (SupportsSimpleCaseStatement)
            {
                // Simple form: "Case expr When 1 Then 'x' ... End".
                sb.Append(expression);
            }
            else
            {
                // Searched form: "Case When expr = 1 Then 'x' ... End".
                sep = expression + " = ";
            }

            foreach (var condition in cases)
            {
                sb.Append(" When " + sep + condition.Item1 + " Then " + condition.Item2);
            }
            sb.Append(" End");
            return sb.ToString();
        }

        /// <summary>
        /// Converts the given expression to a string in whichever way the derived generator does.
        /// </summary>
        protected virtual string ToSqlString(string expression)
        {
            // The default cast to varchar(255) makes numeric date parts joinable with text.
            return "Cast(" + expression + " as varchar(255))";
        }

        protected virtual string Left(string expression, int length)
        {
            // The length is written with int's default formatting, which has no separators.
            return "Left(" + expression + ", " + length + ")";
        }

        protected virtual string Right(string expression, int length)
        {
            return "Right(" + expression + ", " + length + ")";
        }

        /// <summary>
        /// Group 0 is the whole match including the @ and any closing @; group 1 is the bare name.
        /// </summary>
        const int rxFullNameGroup = 0, rxNameGroup = 1;

        static private string GetParameterRegex(bool enclosedParameters)
        {
            // Enclosed parameters need a closing @ too, as in "@Region@".
            return rxParameter + (enclosedParameters ? "@" : "");
        }

        public static IEnumerable<string> GetParameters(string sql, bool includePrefix, bool enclosedParameters)
        {
            // Null or empty SQL yields an empty sequence rather than throwing.
            if (string.IsNullOrEmpty(sql))
                return Enumerable.Empty<string>();

            // includePrefix picks the whole match, otherwise only the name.
            int idxGroup = !includePrefix ? rxNameGroup : rxFullNameGroup;

            // Each occurrence is returned in order, so a parameter used twice appears twice.
            return Regex.Matches(sql, GetParameterRegex(enclosedParameters)).Cast<Match>().Select(match =>
                match.Groups[idxGroup].Value + (enclosedParameters ? "@" : ""));
        }

        public string SubstituteParameters(string sql, ParameterCollection parameters, bool enclosedParameters)
        {
            return Regex.Replace(sql, GetParameterRegex(enclosedParameters), (match) =>
                {
                    // The lookup key is the full matched text, e.g. "@Region", or "@Region@" when
                    // enclosed, so the collection must be keyed that way.
                    Parameter p = parameters[match.Groups[0].Value];
                    // A missing parameter, variable or value becomes the null literal.
                    if (p?.Variable?.BoxedValue == null)
                    {
                        // arguably we should maybe throw an exception if a parameter doesn't exist
                        // but really returning anything would be invalid sql

                        return NullString; // which breaks parameterised queries
                    }

                    // An InClause parameter with an array expands to a comma list of
                    // escaped items without brackets, e.g. {1, null, 3} gives "1,3"; the SQL text
                    // must supply the surrounding "In (...)".
                    if (p.MultiValue == Parameter.MultiValueTypes.InClause)
                    {
                        var arr = p.Variable.UnderlyingValue as Array;
                        if (arr != null)
                        {
                            // Null items are dropped before escaping.
                            var enm = ((Array)p.Variable.UnderlyingValue).Cast<object>().Where(o => o != null);
                            // An empty array, or one whose items are all null, gives Null rather
                            // than an empty list, which would not parse.
                            if (!enm.Any())
                                return NullString;

                            // Items are joined with "," and no spaces.
                            return enm.Select(o => EscapeValue(o)).Join(",");
                        }
                    }

                    // Single values and non-array multi-value parameters are escaped one at a time
                    // after date recovery.
                    return EscapeValue(GetVariableValue(p.Variable));
                });
        }

        static object? GetVariableValue(IVariable v)
        {
            // A double whose formatted text looks like a date is taken to be an OLE Automation
            // date number.
            if (v.UnderlyingValue is double && IsDateFormat(v.FormattedValue))
            {
                if (((double)v.UnderlyingValue).Between(MinDate, MaxDate))
                {
                    // Within the bounds, e.g. 2.5, the number becomes a DateTime, which
                    // EscapeValue then writes as a date literal.
                    return DateTime.FromOADate((double)v.UnderlyingValue);
                }
            }
            return v.UnderlyingValue;
        }

        static bool IsDateFormat(string s)
        {
            // Two '/', '-' or '.' characters mark a date format, so "1.234.567" also matches while
            // "1.5" does not.
            return !string.IsNullOrEmpty(s) && (HasTwo(s, '/') || HasTwo(s, '-') || HasTwo(s, '.'));
        }

        static bool HasTwo(string s, char c)
        {
            // True only if the character occurs at least twice.
            int idx = s.IndexOf(c);
            return idx > -1 && s.IndexOf(c, idx + 1) > -1;
        }

        /// <summary>
        /// Dialects may replace the keyword and choose whether arguments are bracketed.
        /// </summary>
        protected virtual string ExecuteProcedureKeyword => "EXECUTE";
        protected virtual bool ExecuteProcedureRequiresParens => false;

        public virtual string GenerateSql(TalmeVio.Data.Access.CustomInstruction instr)
        {
            // Raw SQL instructions are returned unchanged.
            if (instr is TalmeVio.Data.Access.SqlInstruction sql) return sql.Sql;

            if (instr is TalmeVio.Data.Access.StoredProcedureInstruction p)
            {
                var sb = new StringBuilder();
                string sep = "";
                // Gives "EXECUTE name 1, 'a'", or "EXECUTE name(1, 'a')" when parentheses are
                // required.
                sb.Append(ExecuteProcedureKeyword + " " + p.ProcedureName);
                if (ExecuteProcedureRequiresParens)
                    sb.Append("(");
                else sb.Append(" ");

                foreach (var v in p.ParameterValues)
                {
                    // Each argument goes through EscapeValue, so unsupported argument types throw.
                    sb.Append(sep + EscapeValue(v));
                    sep = ", ";
                }
                if (ExecuteProcedureRequiresParens)
                    sb.Append(")");

                return sb.ToString();
            }

            if (instr is TalmeVio.Data.Access.SqlInstructionList list)
            {
                var sb = new StringBuilder();
                foreach (var il in list)
                {
                    // Each item is generated recursively, so nested lists flatten; every statement
                    // ends with the delimiter and a newline.
                    sb.Append(GenerateSql(il));
                    sb.Append(StatementDelimiter);
                    sb.Append(Environment.NewLine);
                }
                return sb.ToString();
            }

            // Any other instruction type is rejected.
            throw new ArgumentException($@"Invalid instruction type: {instr.GetType().FullName}");
        }
    }
}
