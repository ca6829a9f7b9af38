/*
 * Turns one filter item on one column into a DAX boolean test. The kind of item picks the form:
 * AND/OR items expand into a logical expression of child filters on the same column, and array
 * items become either an IN table or a chain of comparisons joined by || or &&. Single items
 * become one comparison, with null values written as blank tests and string items as Search, Left
 * or Right tests. The out flag wroteAny reports when nothing was written, so a caller can leave
 * the expression out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using TalmeVio.Data.TabularDefinition;

namespace TalmeVio.Data.AnalysisServices.Dax
{
    partial class ColumnFilterExpression : BooleanExpression
    {
        internal ColumnFilterExpression(Query query) : base(query) { }

        public ColumnExpression Column
        { get; set; }

        public IFilterItem Filter
        { get; set; }

        /// <summary>
        /// An OR item with no children would write nothing, so it needs writing only when it has at
        /// least one item; every other filter defers to the base rule.
        /// </summary>
        internal override bool RequiresWriting { get {
                if (Filter is OrFilterItem) return ((OrFilterItem)Filter).Items.Count > 0; // Must have a filter item.
                else return base.RequiresWriting;
            } }

        protected override void WriteExpression(StringBuilder sbDax)
        {
            // The flag is ignored on this path, so an empty array filter appends nothing and the
            // caller gets no signal.
            bool dummy;
            WriteExpression(sbDax, out dummy);
        }

        /// <summary>
        /// Writes the test the filter kind calls for: AND/OR items combine their children on the
        /// same column, array items a list of matches, single items one comparison.
        /// </summary>
        protected override void WriteExpression(StringBuilder sbDax, out bool wroteAny)
        {
            // Column may be null, which makes colExpr null; the string matcher writes a constant
            // true in that case.
            string colExpr = Column?.Dax;
            // Single comparisons always write something, so the flag starts true and only the
            // combination and array cases can reset it.
            wroteAny = true;
            switch (Filter)
            {
                case CombinationFilterItem cf:
                    // Each child becomes its own ColumnFilterExpression on the same column, so
                    // nested AND/OR items recurse to any depth, and the logical expression reports
                    // whether any child wrote.
                    BooleanLogicalExpression logical = cf is AndFilterItem ? new BooleanAndExpression(m_Query) : (BooleanLogicalExpression)new BooleanOrExpression(m_Query);
                    foreach (IFilterItem item in cf.Items)
                        logical.Expressions.Add(new ColumnFilterExpression(m_Query) { Column = Column, Filter = item });
                    logical.WriteDax(sbDax, out wroteAny);
                    break;
                case StringArrayFilterItem f: AddMatches(sbDax, colExpr, f, out wroteAny); break;
                // Value types reuse the generic AddMatches, passing the matching static AddMatch
                // overload for per-item tests and ToDaxString for the rows of an IN table.
                case IntArrayFilterItem f: AddMatches<int>(sbDax, colExpr, f, AddMatch, DataAccessorBase.ToDaxString, out wroteAny); break;
                case DoubleArrayFilterItem f: AddMatches<double>(sbDax, colExpr, f, AddMatch, DataAccessorBase.ToDaxString, out wroteAny); break;
                case DateTimeArrayFilterItem f: AddMatches<DateTime>(sbDax, colExpr, f, AddMatch, DataAccessorBase.ToDaxString, out wroteAny); break;
                case BoolArrayFilterItem f: AddMatches<bool>(sbDax, colExpr, f, AddMatch, DataAccessorBase.ToDaxString, out wroteAny); break;
                case IntNullArrayFilterItem f: AddMatches<int?>(sbDax, colExpr, f, AddMatch, DataAccessorBase.ToDaxString, out wroteAny); break;
                case DoubleNullArrayFilterItem f: AddMatches<double?>(sbDax, colExpr, f, AddMatch, DataAccessorBase.ToDaxString, out wroteAny); break;
                case DateTimeNullArrayFilterItem f: AddMatches<DateTime?>(sbDax, colExpr, f, AddMatch, DataAccessorBase.ToDaxString, out wroteAny); break;
                case BoolNullArrayFilterItem f: AddMatches<bool?>(sbDax, colExpr, f, AddMatch, DataAccessorBase.ToDaxString, out wroteAny); break;
                // Nullable kinds read the value through ?., so a missing value arrives as null and
                // is written as a blank test; string items also pass their search type.
                case StringFilterItem f: AddMatch(sbDax, colExpr, f.Value?.Value, f.Operator, f.SearchType); break;
                case IntFilterItem f: AddMatch(sbDax, colExpr, f.Value.Value, f.Operator); break;
                case DoubleFilterItem f: AddMatch(sbDax, colExpr, f.Value.Value, f.Operator); break;
                case DateTimeFilterItem f: AddMatch(sbDax, colExpr, f.Value.Value, f.Operator); break;
                case BoolFilterItem f: AddMatch(sbDax, colExpr, f.Value.Value, f.Operator); break;
                case IntNullFilterItem f: AddMatch(sbDax, colExpr, f.Value?.Value, f.Operator); break;
                case DoubleNullFilterItem f: AddMatch(sbDax, colExpr, f.Value?.Value, f.Operator); break;
                case DateTimeNullFilterItem f: AddMatch(sbDax, colExpr, f.Value?.Value, f.Operator); break;
                case BoolNullFilterItem f: AddMatch(sbDax, colExpr, f.Value?.Value, f.Operator); break;
                default: throw new NotImplementedException("Invalid filter item type.");
            }
        }

        private void AddMatch(StringBuilder sbDax, string colExpr, string match, ComparisonOperators op, SearchStringTypes st)
        {
            string ifType;
            string ifMatch;
            // A match that the data engine reports as a DAX colon filter is written as its own
            // expression in parentheses, ignoring the column, operator and search type.
            if (m_Query.DataEngine.IsDaxColonFilter(match, out ifType, out ifMatch))
            {
                sbDax.Append("(" + ifMatch + ")");
                return;
            }
                // Without a column there is nothing to compare, so a constant true is written and
                // the test passes every row.
                if (colExpr == null)
            {
                sbDax.Append(DataAccessorBase.ToDaxString(true));
                return;
            }

            // The Not variants open "(Not(" and write the positive test, and isNot closes both
            // parentheses after the switch. Example: NotStartsWith with match "ab" writes
            // (Not(Left(col, 2) = followed by the DAX string for "ab" and "))".
            bool isNot = false;
            switch (st)
            {
                // Unknown uses the item's own operator and Exact forces equality; with a null
                // match either one falls through to a blank test.
                case SearchStringTypes.Unknown:
                    AddMatch(sbDax, colExpr, match, op);
                    break;
                case SearchStringTypes.Exact:
                    AddMatch(sbDax, colExpr, match, ComparisonOperators.EqualTo);
                    break;
                // Search with start position 1 and a not-found value of 0 makes a non-zero result
                // mean the text occurs anywhere in the column, and DAX Search ignores case. A null
                // match writes constant true.
                case SearchStringTypes.Contains:
                    if (match == null) sbDax.Append(DataAccessorBase.ToDaxString(true));
                    else sbDax.Append("Search(" + DataAccessorBase.ToDaxString(match) + ", " + colExpr + ", 1, 0) <> 0");
                    break;
                // The length of match sets how many characters Left compares, so "abc" writes
                // Left(col, 3) followed by an equality with "abc".
                case SearchStringTypes.StartsWith:
                    if (match == null) sbDax.Append(DataAccessorBase.ToDaxString(true));
                    else sbDax.Append("Left(" + colExpr + ", " + match.Length.ToString() + ") = " + DataAccessorBase.ToDaxString(match));
                    break;
                case SearchStringTypes.EndsWith:
                    if (match == null) sbDax.Append(DataAccessorBase.ToDaxString(true));
                    else sbDax.Append("Right(" + colExpr + ", " + match.Length.ToString() + ") = " + DataAccessorBase.ToDaxString(match));
                    break;
                // With a null match this becomes (Not(IsBlank(col))), because the equality path
                // turns null into IsBlank.
                case SearchStringTypes.NotExact:
                    isNot = true;
                    sbDax.Append("(Not(");
                    AddMatch(sbDax, colExpr, match, ComparisonOperators.EqualTo);
                    break;
                case SearchStringTypes.NotContains:
                    isNot = true;
                    sbDax.Append("(Not(");
                    // A null match here writes (Not(True)), which rejects every row, unlike the
                    // positive Contains, which passes every row.
                    if (match == null) sbDax.Append(DataAccessorBase.ToDaxString(true));
                    else sbDax.Append("Search(" + DataAccessorBase.ToDaxString(match) + ", " + colExpr + ", 1, 0) <> 0");
                    break;
                case SearchStringTypes.NotStartsWith:
                    isNot = true;
                    sbDax.Append("(Not(");
                    if (match == null) sbDax.Append(DataAccessorBase.ToDaxString(true));
                    else sbDax.Append("Left(" + colExpr + ", " + match.Length.ToString() + ") = " + DataAccessorBase.ToDaxString(match));
                    break;
                case SearchStringTypes.NotEndsWith:
                    isNot = true;
                    sbDax.Append("(Not(");
                    if (match == null) sbDax.Append(DataAccessorBase.ToDaxString(true));
                    else sbDax.Append("Right(" + colExpr + ", " + match.Length.ToString() + ") = " + DataAccessorBase.ToDaxString(match));
                    break;
            }
            if (isNot)
                sbDax.Append("))");
        }

        #region NumericOverloads

        /// <summary>
        /// The non-nullable overloads write column, operator and value with no blank handling;
        /// their signature matches the Action that AddMatches&lt;T&gt; takes.
        /// </summary>
        static void AddMatch(StringBuilder sbDax, string colExpr, int match, ComparisonOperators op)
        {
            sbDax.Append(colExpr + GetComparisonText(op) + DataAccessorBase.ToDaxString(match));
        }
        static void AddMatch(StringBuilder sbDax, string colExpr, double match, ComparisonOperators op)
        {
            sbDax.Append(colExpr + GetComparisonText(op) + DataAccessorBase.ToDaxString(match));
        }
        static void AddMatch(StringBuilder sbDax, string colExpr, bool match, ComparisonOperators op)
        {
            sbDax.Append(colExpr + GetComparisonText(op) + DataAccessorBase.ToDaxString(match));
        }
        static void AddMatch(StringBuilder sbDax, string colExpr, DateTime match, ComparisonOperators op)
        {
            sbDax.Append(colExpr + GetComparisonText(op) + DataAccessorBase.ToDaxString(match));
        }

        /// <summary>
        /// A null string is compared as blank, not as an empty string literal.
        /// </summary>
        static void AddMatch(StringBuilder sbDax, string colExpr, string match, ComparisonOperators op)
        {
            if (match == null) AddBlankMatch(sbDax, colExpr, op); else
            sbDax.Append(colExpr + GetComparisonText(op) + DataAccessorBase.ToDaxString(match));
        }

        /// <summary>
        /// The nullable overloads send null to AddBlankMatch and unwrap any other value to the
        /// plain overload of the same type.
        /// </summary>
        static void AddMatch(StringBuilder sbDax, string colExpr, int? match, ComparisonOperators op)
        {
            if (match == null) AddBlankMatch(sbDax, colExpr, op);
            else AddMatch(sbDax, colExpr, match.Value, op);
        }
        static void AddMatch(StringBuilder sbDax, string colExpr, double? match, ComparisonOperators op)
        {
            if (match == null) AddBlankMatch(sbDax, colExpr, op);
            else AddMatch(sbDax, colExpr, match.Value, op);
        }
        static void AddMatch(StringBuilder sbDax, string colExpr, bool? match, ComparisonOperators op)
        {
            if (match == null) AddBlankMatch(sbDax, colExpr, op);
            else AddMatch(sbDax, colExpr, match.Value, op);
        }
        static void AddMatch(StringBuilder sbDax, string colExpr, DateTime? match, ComparisonOperators op)
        {
            if (match == null) AddBlankMatch(sbDax, colExpr, op);
            else AddMatch(sbDax, colExpr, match.Value, op);
        }

        /// <summary>
        /// Equals (or no operator) and NotEquals map to IsBlank; ordering operators compare against Blank(), e.g.
        /// col &gt; Blank().
        /// </summary>
        private static void AddBlankMatch(StringBuilder sbDax, string colExpr, ComparisonOperators op)
        {
            if (op == ComparisonOperators.EqualTo || op == ComparisonOperators.None) sbDax.Append( "IsBlank(" + colExpr + ")");
            else if (op == ComparisonOperators.NotEqualTo) sbDax.Append("Not(IsBlank(" + colExpr + "))");
            else sbDax.Append(colExpr + GetComparisonText(op) + "Blank()");
        }

        #endregion NumericOverloads

        /// <summary>
        /// Unspecified (None) means equality, as in the IN clause test; the Between kinds and
        /// IsBlank are not listed and throw.
        /// </summary>
        internal static string GetComparisonText(ComparisonOperators op)
        {
            // Each operator is padded with spaces, so callers place it directly between the column
            // and the value.
            switch (op)
            {
                case ComparisonOperators.None:
                case ComparisonOperators.EqualTo: return " = ";
                case ComparisonOperators.LessThan: return " < ";
                case ComparisonOperators.GreaterThan: return " > ";
                case ComparisonOperators.LessThanOrEqualTo: return " <= ";
                case ComparisonOperators.GreaterThanOrEqualTo: return " >= ";
                case ComparisonOperators.NotEqualTo: return " <> ";
            }
            throw new NotImplementedException();
        }

        /// <summary>
        /// Only Or and And are mapped, each padded with spaces; any other LogicalTypes value
        /// throws.
        /// </summary>
        internal static string GetCombinatorText(LogicalTypes comb)
        {
            switch (comb)
            {
                case LogicalTypes.Or:
                    return " || ";
                case LogicalTypes.And:
                    return " && ";
            }
            throw new NotImplementedException();
        }

        /// <summary>
        /// An empty list appends nothing and reports false. Otherwise the matches are wrapped in
        /// parentheses, either as colExpr IN a constructed table or as per-item tests, with the
        /// combinator placed before every item except the first. Example: "a" and "b" joined by Or
        /// with IN disabled give (col = "a" || col = "b").
        /// </summary>
        private void AddMatches(StringBuilder sbDax, string colExpr, StringArrayFilterItem f, out bool wroteAny)
        {
            IList<string> values = f.GetFilters();
            if (values.Count == 0)
            {
                wroteAny = false;
                return;
            }
            string combinator = "";
            sbDax.Append("(");
            if (UseInClause(f, values))
            {
                var table = new TableFromConstructor<string>(m_Query, DataAccessorBase.ToDaxString);
                table.Rows = values;
                sbDax.Append(colExpr+" IN ");
                // When variables are in use, the constructed table is registered as a query
                // variable and only its name is written after IN.
                if (m_Query.UseVariables) table.WriteAsVariable = true;
                table.WriteDax(sbDax);
            }
            else
            {
                foreach (string match in values)
                {
                    sbDax.Append(combinator);
                    AddMatch(sbDax, colExpr, match, f.Operator, f.SearchType);
                    combinator = GetCombinatorText(f.Combinator);
                }
            }
            sbDax.Append(")");
            wroteAny = true;
        }

        /// <summary>
        /// Unlike the string version, an empty typed value list falls back to DAX colon filters
        /// taken from the raw Values and writes each one as a parenthesized term joined by the
        /// combinator. wroteAny is false only when there are none.
        /// </summary>
        private void AddMatches<T>(StringBuilder sbDax, string colExpr, ArrayFilterItem<T> f, Action<StringBuilder, string, T, ComparisonOperators> matchadder, Func<T, string> toDax, out bool wroteAny)
        {
            IList<T> values = f.GetFilters();
            string combinator;
            if (values.Count == 0)
            {
                var daxColon = m_Query.GetDaxColonFilters(f.Values);       
                if (daxColon != null && daxColon.Count>0)
                {
                    combinator = "";
                    sbDax.Append("(");
                    foreach (string match in daxColon)
                    {
                        sbDax.Append(combinator);
                        sbDax.Append("(" + match + ")");
                        combinator = GetCombinatorText(f.Combinator);
                    }
                    sbDax.Append(")");
                    wroteAny = true;                    
                }
                else
                {
                    wroteAny = false;
                }
                return;
            }
            combinator = "";
            sbDax.Append("(");
            if (UseInClause(f, values))
            {
                var table = new TableFromConstructor<T>(m_Query, toDax);
                table.Rows = values;
                sbDax.Append(colExpr + " IN ");
                if (m_Query.UseVariables) table.WriteAsVariable = true;
                table.WriteDax(sbDax);
            }
            else
            {
                foreach (T match in values)
                {
                    sbDax.Append(combinator);
                    matchadder(sbDax, colExpr, match, f.Operator);
                    combinator = GetCombinatorText(f.Combinator);
                }
            }
            sbDax.Append(")");
            wroteAny = true;
        }

        /// <summary>
        /// IN expresses only exact equality, so a string list that uses Contains, StartsWith,
        /// EndsWith or any Not variant keeps the per-item form.
        /// </summary>
        private bool UseInClause(StringArrayFilterItem f, IList<string> matches)
        {
            return UseInClause<string>(f, matches) && (f.SearchType == SearchStringTypes.Unknown || f.SearchType == SearchStringTypes.Exact);
        }
        /// <summary>
        /// IN requires the report option, engine support, more than one match, joining by OR and an
        /// equality operator; a single value or an AND list is written as separate comparisons.
        /// </summary>
        private bool UseInClause<T>(ArrayFilterItem<T> f, IList<T> matches)
        {
            return this.m_Query.Report.UseInInsteadOfOr && m_Query.SupportsIn &&
                matches.Count > 1 && f.Combinator == LogicalTypes.Or &&
                (f.Operator == ComparisonOperators.None || f.Operator == ComparisonOperators.EqualTo);
        }
    }
}
