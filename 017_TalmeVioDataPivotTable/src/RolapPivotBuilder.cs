/*
 * Turns a report's layout into one grouped aggregate query over a relational source and feeds the
 * returned rows into an in-memory pivot. BuildPivotData and the public CreateQuery first store the
 * report and connection. The private CreateQuery then loads the metadata and build info that every
 * later helper reads, wraps the source in an expression query for calculated hierarchies, and adds
 * group-by columns, where clauses and aggregates. Measures become aliased SQL aggregates paired
 * one-to-one with aggregator factories, and session calculations pull in the measures their
 * expressions reference. Where clauses that reach the same field from several places are
 * AND-combined by MergeWhere.
 */
namespace TalmeVio.Data.PivotTable
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;

    using TalmeVio.Collections;
    using TalmeVio.Data;
    using TalmeVio.Data.Access;
    using TalmeVio.Data.PivotDefinition;
    using TalmeVio.Data.PivotTable.Aggregates;
    using TalmeVio.Data.PivotTable.Calculations;
    using TalmeVio.Data.Relational;
    using TalmeVio.Data.ReportDefinition;

    using Axis = TalmeVio.Data.ReportDefinition.Axis;
    using Measure = TalmeVio.Data.PivotDefinition.Measure;
    using Dimension = TalmeVio.Data.ReportDefinition.Dimension;
    using Tuple = System.Tuple;

    // *************** Relational OLAP ** OLAP **

    internal class RolapPivotBuilder : PivotBuilder
    {
        /// <summary>
        /// Report being built; assigned by BuildPivotData or the public CreateQuery before any
        /// query work, and read by the axis and member helpers.
        /// </summary>
        private Report _report;
        /// <summary>
        /// Hierarchy and measure metadata, loaded in the private CreateQuery; the where-clause and
        /// member-check helpers index into it, so they only work after that call.
        /// </summary>
        private DataAccessor.PivotMetadata _meta;

        /// <summary>
        /// Index of each used measure, in the same order as the aggregator factories built by
        /// CreateQuery, so position n among the pivot's values belongs to the measure whose Index
        /// is stored at n.
        /// </summary>
        internal int[] AggregatesCreated { get; private set; }
        /// <summary>
        /// Extra conditions keyed by field name, set from outside; AddSetFunctionCriteria
        /// AND-merges them into every query this builder creates, and null or empty adds nothing.
        /// </summary>
        internal Dictionary<string, Relational.AggregateQuery.WhereClauseBase> Wheres { get; set; }

        internal RolapPivotBuilder(DataAccessor accessor) : base(accessor)
        {
        }

        /// <summary>
        /// False here: calculated hierarchies are instead evaluated by the database as expression
        /// columns added in CreateExpressionQuery.
        /// </summary>
        protected override bool ApplyCalculations => false;

        /// <summary>
        /// For the year and current-period calculation types the data source is asked for the
        /// result type first; when it returns null, or for any other type, the base answer is used.
        /// </summary>
        protected override Type GetCalcDataType(CalculationTypes calcType)
        {
            switch (calcType)
            {
                case CalculationTypes.Year:
                case CalculationTypes.CurrentMonthMonthQuarterYear:
                case CalculationTypes.CurrentQuarterAddMonthsAndDays:
                case CalculationTypes.CurrentQuarterQuarterYear:
                case CalculationTypes.CurrentYearAddYears:
                case CalculationTypes.CurrentYearAdjustAddQuarters:
                case CalculationTypes.CurrentYearAdjustQuarterYear:
                case CalculationTypes.CurrentYearTotalYears:

                    Database db = this._accessor.GetDatabase(this._conn);
                    Type t = this.OnGetCalculationDataType(db.PreparedDataSource, calcType);

                    if (t != null)
                    {
                        return t;
                    }

                    break;
            }

            return base.GetCalcDataType(calcType);
        }

        /// <summary>
        /// Runs the base metadata build, then points each calculated hierarchy's field mapping at a
        /// generated expression alias, so group-by and where clauses use the computed column.
        /// </summary>
        protected override void BuildPivotMetadata(out Database db, out Cube cub, out Hierarchy[] hiers, out string[] dims, out NReco.PivotData.IAggregatorFactory aggFac)
        {
            base.BuildPivotMetadata(out db, out cub, out hiers, out dims, out aggFac);

            // The base factory is dropped; BuildPivotData makes its own composite factory from the
            // measures of each query.
            aggFac = null;

            if (this._buildInfo._hierMapper != null)
            {
                int i = 0;

                // Go through each hierarchy and find one with a calculation
                foreach (KeyValuePair<string, Hierarchy> h in this._buildInfo._hierMapper)
                {
                    if (h.Value.GetCalculation() != CalculationTypes.None)
                    {
                        // The counter only moves for calculated hierarchies: two calculated ones
                        // among several plain ones get xl3_expr_0 and xl3_expr_1 in mapper order,
                        // the same aliases CreateExpressionQuery gives their expression columns.
                        this._buildInfo._fieldMapper[h.Key] = "xl3_expr_" + i++;
                    }
                }
            }
        }

        /// <summary>
        /// No pivot data is built at this stage; only the data source's schema is read and passed,
        /// with the database, to ValidateDataSchema.
        /// </summary>
        protected override void BuildPivotSchemaAndData(Database db, string[] dims, NReco.PivotData.IAggregatorFactory aggFac, out NReco.PivotData.IPivotData pd, out RowsetSchema schema)
        {
            pd = null;
            schema = this.OnGetSchema(db.PreparedDataSource);

            base.ValidateDataSchema(db, schema);
        }

        /// <summary>
        /// Stores the report and connection, builds the query, then runs it and pivots the rows by
        /// the query-axis dimensions. Initialise maps each measure name, case-insensitively, to its
        /// slot in AggregatesCreated: if the used measures have Index 4 and 1, AggregatesCreated is
        /// [4, 1] and the measure with Index 1 maps to slot 1. Two measures sharing a unique name
        /// make ToDictionary throw.
        /// </summary>
        internal NReco.PivotData.PivotData BuildPivotData(Report report)
        {
            IEnumerable<Dimension> xcubeDims;
            IEnumerable<DataAccessor.MeasureMetadata> measures;
            List<NReco.PivotData.IAggregatorFactory> aggregates;

            this._report = report;
            _conn = _report.Connection;

            // Build the query
            QueryModifier query = this.CreateQuery(out xcubeDims, out measures, out aggregates);

            // Set up the array of measures that have been created for getting the values in the correct orders
            this.AggregatesCreated = (from um in measures
                                      select um.Index).ToArray();

            // Create the factory instance
            CompositeCalculatedAggregatorFactory aggFac = new CompositeCalculatedAggregatorFactory(aggregates.ToArray());

            // Initialise the factory instance
            aggFac.Initialise(measures.ToDictionary(
                              (t) => t.UniqueName,
                              (t) => Array.IndexOf(this.AggregatesCreated, t.Index), StringComparer.CurrentCultureIgnoreCase));
            
            NReco.PivotData.PivotData pd = null;

            // pd is only assigned inside the reader callback; the dimension names passed in are
            // the same non-measure dimensions that became the query's group-by columns, in the
            // same order.
            this.OnGetDataReader(query, (reader) =>
            {
                pd = BuildPivotData((from d in xcubeDims
                                     select d.UniqueName).ToArray(), aggFac, reader);
            });

            return pd;
        }

        /// <summary>
        /// Same setup as BuildPivotData, but the query is returned without being run and the
        /// dimension, measure and factory outputs are discarded.
        /// </summary>
        internal QueryModifier CreateQuery(Report report)
        {
            IEnumerable<Dimension> xcubeDims;
            IEnumerable<DataAccessor.MeasureMetadata> measures;
            List<NReco.PivotData.IAggregatorFactory> aggregates;

            _report = report;
            _conn = _report.Connection;

            // Build the query
            return this.CreateQuery(out xcubeDims, out measures, out aggregates);
        }

        /// <summary>
        /// Order matters: _meta and _buildInfo are set at the start because CreateExpressionQuery,
        /// the where helpers and the field mapper lookups below all read them.
        /// </summary>
        private QueryModifier CreateQuery(out IEnumerable<Dimension> nonMeasDims, out IEnumerable<DataAccessor.MeasureMetadata> usedmeasures, out List<NReco.PivotData.IAggregatorFactory> aggregates)
        {
            Database database = this._accessor.GetDatabase(_report.Connection);
            Cube cube = database.Cubes[_report.Connection.Cube.Value];
            var pivotInfo = this._accessor.GetPivotInfo(_report.Connection);
            this._meta = this._accessor.GetPivotMetadata(_report.Connection);
            _buildInfo = pivotInfo.BuildInfo;

            // The prepared source must be an ITableQuery or the cast throws InvalidCastException;
            // when calculated hierarchies are used it is wrapped by the expression query so their
            // aliases exist as columns.
            ITableQuery source = (ITableQuery)database.PreparedDataSource;

            var expression = CreateExpressionQuery(source);
            if (expression != null)
            {
                source = expression;
            }

            var query = new AggregateQuery(source);

            query.RewriteQuery = database.RewriteQuery;

            // Apply the Member Selections 
            foreach (var d in _report.Axes[Axes.Filters].Dimensions)
            {
                var dim = _meta.HierarchyMetadata[d.UniqueName];
                if (d.DimensionType != DimensionTypes.Measures && !this.AllMember(d) && !this.AllMembers(d))
                {
                    this.AddWhereClause(query, d);
                }
            }

            // Only the query axes are grouped; measures are excluded because they turn into
            // aggregates, not columns.
            nonMeasDims = from a in Axis.QueryAxes
                          from dim in this._report.Axes[a].Dimensions
                          select dim;  // from Edge1, Edge2 etc - not slicer

            nonMeasDims = nonMeasDims.Where(d => d.DimensionType != DimensionTypes.Measures);

            // Add dims except Measures
            foreach (var dim in nonMeasDims)
            {
                // Get the actual column/label in the query
                query.GroupBy.Add(this._buildInfo._fieldMapper[dim.UniqueName]);

                // Apply the criteria for All members selected
                if (!this.AllMembers(dim))
                {
                    // A dimension on an axis is both grouped, under its mapped column name, and,
                    // unless its selection counts as all members, restricted to the selected
                    // members.
                    this.AddWhereClause(query, dim);
                }
            }

            // Set-function conditions are merged after the dimension criteria, so on a shared
            // field they end up ANDed with them.
            this.AddSetFunctionCriteria(query);

            // Add all aggregates for all measures present
            Dimension measures = this._report.MeasuresDimension;

            // Get the session measures
            var sessionMembers = this._accessor.GetSessionCalculations(_conn).OfType<SessionMember>().ToList();
            // Only session calculations belonging to the measures hierarchy are candidates for
            // calculated measures.
            var sessionMeas = sessionMembers.Where(sm => sm.HierarchyUniqueName == measures.UniqueName).ToList();

            // If the measures dimension is not on an axis or has no selection, use the default measure
            if (measures.Dimensions.Axis.ID == Axes.Unknown || measures.MemberSelections.Count == 0)
            {
                // With no measure selection, only the hierarchy's DEFAULT_MEMBER measure is
                // queried.
                Measure defaultMeasure = cube.Measures.Find(m => m.UniqueName == this._accessor.GetHierProp(_conn, measures.UniqueName, "DEFAULT_MEMBER"));
                usedmeasures = new[] { this._meta.MeasureMetadata[defaultMeasure.UniqueName] };
            }
            else
            {
                var measmeta = this._meta.HierarchyMetadata[measures.UniqueName];

                // some select are MS Specific Strings
                var qs = measures.MemberSelections.SelectMany(sel => this.GetMembers(sel, measmeta), (sel, un) => un).ToArray();

                // lookup the metadata for each measure
                var measMeta = qs.Select(un => this._meta.MeasureMetadata[un]).ToList();

                var defMeasures = qs.Select(un => new { un, meas = cube.Measures.Find(m => m.UniqueName == un) }).Where(a => a.meas != null).Select(a => a.meas).ToList();
                // Session calculations among the selected names, matched on their unique name
                // without the cube part.
                var sessMembers = qs.Select(un => new { un, mem = sessionMeas.Find(m => m.GetCubelessCalculatedUniqueName() == un) }).Where(a => a.mem != null).Select(a => a.mem).ToList();

                // Check for potential extra aggregates to be included to support special calculation types
                for (int i = 0; i < sessMembers.Count; i++)
                {
                    var sel = sessMembers[i];
                    CalculationAnalyser.GetCompiledMdxExpression(sel.Expression, out var referencedMeasures);

                    foreach (var mem in referencedMeasures)
                    {
                        if (!measMeta.Any(um => string.Equals(um.UniqueName, mem, StringComparison.CurrentCultureIgnoreCase)))
                        {
                            var dm = cube.Measures.Find(m => string.Equals(m.UniqueName, mem, StringComparison.CurrentCultureIgnoreCase));

                            if (dm != null)
                            {
                                measMeta.Add(_meta.MeasureMetadata[dm.UniqueName]);
                                defMeasures.Add(dm);
                            }
                            else
                            {
                                var m = sessionMeas.Find(m2 => string.Equals(m2.GetCubelessCalculatedUniqueName(), mem, StringComparison.CurrentCultureIgnoreCase));

                                if (m != null)
                                {
                                    measMeta.Add(this._meta.MeasureMetadata[m.GetCubelessCalculatedUniqueName()]);
                                    sessMembers.Add(m);
                                }
                                else
                                {
                                    throw new ArgumentException("Could not find the object " + mem);
                                }
                            }
                        }
                    }
                }

                // Cube measures and session measures are mixed in this list; the aggregate loop
                // below tells them apart.
                usedmeasures = measMeta;
            }

            // For each measure used in background query
            aggregates = new List<NReco.PivotData.IAggregatorFactory>();
            // Alias counter for SQL aggregates, where an average takes two aliases: with Sum
            // Sales, Average Price and Count measures in that order, Sales gets xl3_agg_0, Price
            // gets xl3_agg_1 and xl3_agg_2, and Count gets xl3_agg_3.
            int agc = 0;

            foreach (var mem in usedmeasures)
            {
                // Get the defined measure
                var defMeas = cube.Measures.Find(m => string.Equals(m.UniqueName, mem.UniqueName, StringComparison.CurrentCultureIgnoreCase));

                if (defMeas != null)
                {
                    // session generated Aggregate
                    var aggAlias = "xl3_agg_" + agc++;

                    // An average is split into a Count and a Sum over the same field under two
                    // consecutive aliases, and both aliases go to the average factory in that
                    // order so the value is combined from the two aggregates.
                    if (defMeas.Aggregate == AggregateTypes.Average)
                    {
                        // requires a count and a sum then combined at the end
                        var countAgg = "xl3_agg_" + agc++;

                        query.Aggregates.Add(new AggregateQuery.Aggregate(defMeas.Field, AggregateTypes.Count, aggAlias));
                        query.Aggregates.Add(new AggregateQuery.Aggregate(defMeas.Field, AggregateTypes.Sum, countAgg));

                        aggregates.Add(new AggregateAverageAggregatorFactory(aggAlias, countAgg));
                    }
                    else if (defMeas.Aggregate == AggregateTypes.Count)
                    {
                        // count all rows
                        query.Aggregates.Add(new AggregateQuery.Aggregate("*", defMeas.Aggregate, aggAlias));

                        // The count aggregate above uses "*" in place of the measure's field, so
                        // rows are counted whatever the column holds; its factory comes from the
                        // override below.
                        aggregates.Add(CreateAggregateFatory(defMeas, aggAlias));
                    }
                    else
                    {
                        query.Aggregates.Add(new AggregateQuery.Aggregate(defMeas.Field, defMeas.Aggregate, aggAlias));

                        aggregates.Add(CreateAggregateFatory(defMeas, aggAlias));
                    }
                }
                else
                {
                    // Session calculations add no SQL aggregate of their own; only a factory is
                    // created for them, while the measures they reference were added to the list
                    // by the loop above.
                    var sessMem = sessionMeas.Find(m => string.Equals(m.GetCubelessCalculatedUniqueName(), mem.UniqueName, StringComparison.CurrentCultureIgnoreCase));

                    if (sessMem != null)
                    {
                        // Get the Calculation from the report and build up the aggregator factory
                        aggregates.Add(CreateAggregateFatory(sessMem));
                    }
                    else
                    {
                        // A name that is neither a cube measure nor a session measure of this
                        // hierarchy stops the build.
                        throw new ArgumentException("Could not find the object " + mem.UniqueName);
                    }
                }
            }

            return query;
        }

        /// <summary>
        /// Two clauses can result, a date-range clause on the raw column from the extra restriction
        /// and an IN clause on the mapped field; either may be null, and each one present is
        /// AND-merged into the query.
        /// </summary>
        private void AddWhereClause(AggregateQuery query, Dimension dim)
        {
            Tuple<string, Relational.AggregateQuery.WhereClauseBase> extraWhere;
            var crit = this.GetWhereCriteria(dim, out extraWhere);

            if (extraWhere != null)
            {
                this.MergeWhere(query, extraWhere.Item1, extraWhere.Item2);
            }

            if (crit != null)
            {
                this.MergeWhere(query, this._buildInfo._fieldMapper[dim.UniqueName], crit);
            }
        }

        /// <summary>
        /// A second clause for the same field does not replace the first; both are wrapped in an
        /// And. Merging a range into a field that already holds an IN clause gives And(IN, range),
        /// and a third merge nests that And inside another.
        /// </summary>
        private void MergeWhere(AggregateQuery query, string field, Relational.AggregateQuery.WhereClauseBase clause)
        {
            Relational.AggregateQuery.WhereClauseBase original;
            // if where already exists replace with an op of the existing
            if (query.Where.TryGetValue(field, out original))
            {
                var clauses = new Relational.AggregateQuery.LogicalClause(LogicalTypes.And);

                clauses.Clauses.Add(original);
                clauses.Clauses.Add(clause);

                query.Where[field] = clauses;
            }
            else
            {
                query.Where.Add(field, clause);
            }
        }

        /// <summary>
        /// Returns null, leaving the source as is, when there is no hierarchy mapper or no
        /// dimension on the query or filter axes uses a calculation.
        /// </summary>
        private ExpressionQuery CreateExpressionQuery(ITableQuery dataSource)
        {
            if (this._buildInfo._hierMapper == null)
            {
                return null;
            }

            var query = new ExpressionQuery(dataSource);

            // Filters are included as well as query axes because filter criteria on a calculated
            // hierarchy also refer to its expression alias.
            IEnumerable<Dimension> nonMeasDims = from a in Axis.QueryAxes.ConcatOne(Axes.Filters)
                                                 from dim in this._report.Axes[a].Dimensions
                                                 select dim;

            var dims = from d in nonMeasDims
                       where d.DimensionType != DimensionTypes.Measures
                       select d;

            foreach (var d in dims)
            {
                Hierarchy hier;
                if (_buildInfo._hierMapper.TryGetValue(d.UniqueName, out hier) && hier.GetCalculation() != CalculationTypes.None)
                {
                    // Each calculated dimension becomes a computed column from the hierarchy's
                    // field and calculation, named with the same alias as in the field mapper.
                    query.Expressions.Add(new ExpressionQuery.Expression(hier.GetField(), hier.GetCalculation(), this._buildInfo._fieldMapper[d.UniqueName]));
                }
            }

            if (query.Expressions.Count == 0)
            {
                return null;
            }

            // SelectAll keeps the source's own columns alongside the computed ones, so plain
            // dimensions and the raw-field date ranges can still refer to them.
            query.Expressions.Add(ExpressionQuery.Expression.SelectAll);
            return query;
        }

        /// <summary>
        /// Count, None and CountNonNull are mapped to this builder's own factory types bound to the
        /// given alias; all other aggregate types use the base factory.
        /// </summary>
        protected override NReco.PivotData.IAggregatorFactory CreateAggregateFatory(Measure m, string field)
        {
            switch (m.Aggregate)
            {
                case AggregateTypes.Count: return new AggregateCountAggregatorFactory(field);
                case AggregateTypes.None: return new NoAggregatorFactory(field);
                case AggregateTypes.CountNonNull: return new AggregateCountNonNullAggregatorFactory(field);
                default: return base.CreateAggregateFatory(m, field);
            }
        }

        private void AddSetFunctionCriteria(AggregateQuery query)
        {
            // Add in any Calculated part conditon
            if (Wheres != null && Wheres.Count > 0)
            {
                foreach (KeyValuePair<string, Relational.AggregateQuery.WhereClauseBase> whereclause in Wheres)
                {
                    // Set-function conditions are merged, so a key already present in query.Where
                    // is combined with the existing condition.
                    this.MergeWhere(query, whereclause.Key, whereclause.Value);
                }
            }
        }

        /// <summary>
        /// Builds the member restriction for one dimension. Selections are expanded to unique
        /// names, the All member is dropped, and each name is turned into its key, with the HashSet
        /// removing repeated keys. No remaining key means no restriction and null. For date-part
        /// calculations a range restriction is also produced, and if every key became a range the
        /// IN clause is dropped and null is returned, so only the range applies.
        /// </summary>
        private Relational.AggregateQuery.WhereClauseBase GetWhereCriteria(Dimension dim, out Tuple<string, Relational.AggregateQuery.WhereClauseBase> extraRestrictions)
        {
            extraRestrictions = null;
            var meta = _meta.HierarchyMetadata[dim.UniqueName];

            var members = new HashSet<object>((from ms in dim.MemberSets
                                               from ss in ms.MemberSelections
                                               from sel in this.GetMembers(ss, meta)
                                               select new {sel = ss, un = sel})
                                               .Where(a => a.un != meta.AllMemberUniqueName)
                                               .Select(a => DataAccessor.ObjectFromUniqueName(meta, a.un))
            );

            if (members.Count == 0)
            {
                return null;
            }

            bool allMembers = false;

            switch (meta.Calculation)
            {
                case CalculationTypes.Year:
                case CalculationTypes.QuarterName:
                case CalculationTypes.MonthName:
                case CalculationTypes.DayNumber:
                    extraRestrictions = this.GetWhereDateCriteria(meta, members, out allMembers);
                    break;
            }

            if (allMembers)
            {
                return null;
            }

            // Keys that did not all convert to ranges keep the IN clause, so a mix of parsed and
            // unparsed members ends up with both clauses.
            var whereClause = new Relational.AggregateQuery.InClause() { Values = members };

            return whereClause;
        }

        /// <summary>
        /// Turns each selected date-part value into a half-open range on the raw column: a value
        /// parsed to d becomes d &lt;= field &lt; selector(d), so for MonthName it runs from d up
        /// to but not including d.AddMonths(1). The out flag is true only when every value produced
        /// a clause.
        /// </summary>
        private Tuple<string, Relational.AggregateQuery.WhereClauseBase> GetWhereDateCriteria(DataAccessor.HierarchyMetadata meta, HashSet<object> values, out bool clauseContainsAllValues)
        {
            DateTime adjusted;

            Func<DateTime, DateTime> selector;
            switch (meta.Calculation)
            {
                case CalculationTypes.Year:
                    selector = d => d.AddYears(1);
                    break;

                case CalculationTypes.QuarterName:
                    selector = d => d.AddMonths(3);
                    break;

                case CalculationTypes.MonthName:
                    selector = d => d.AddMonths(1);
                    break;

                case CalculationTypes.DayNumber:
                    selector = d => d.AddDays(1);
                    break;
                default:
                    clauseContainsAllValues = false;
                    return null;
            }

            // Ranges for different members are ORed, so any selected period matches.
            var mainClause = new Relational.AggregateQuery.LogicalClause(LogicalTypes.Or);

            // We have all the strings, so chack that we can convert the results
            foreach (var value in values)
            {
                if (value == null)
                {
                    // A null member adds an EqualTo comparison with no value set.
                    mainClause.Clauses.Add(new Relational.AggregateQuery.ComparisonClause(ComparisonOperators.EqualTo));
                }
                else if (value is string && SqlGenerator.TryParseExpressionResult((string)value, meta.Calculation, this._accessor.CurrentCulture, out adjusted))
                {
                    // Strings that fail to parse, and non-string values, add no clause, which
                    // leaves the clause count below the value count.
                    var afterResult = selector(adjusted);

                    var dateClause = new Relational.AggregateQuery.LogicalClause(LogicalTypes.And);

                    dateClause.Clauses.Add(new Relational.AggregateQuery.ComparisonClause(ComparisonOperators.GreaterThanOrEqualTo) { Value = adjusted });
                    dateClause.Clauses.Add(new Relational.AggregateQuery.ComparisonClause(ComparisonOperators.LessThan) { Value = afterResult });

                    mainClause.Clauses.Add(dateClause);
                }
            }

            // Three selected values of which two parse give two clauses, so the flag is false and
            // GetWhereCriteria keeps its IN clause too.
            clauseContainsAllValues = mainClause.Clauses.Count == values.Count;

            // Keyed by the hierarchy's underlying field name, not the xl3_expr_ alias, so the
            // range applies to the stored column.
            return Tuple.Create(meta.Field.Name, (Relational.AggregateQuery.WhereClauseBase) mainClause);
        }

        private bool AllMembers(Dimension dim)
        {
            return this.CheckMembers(dim, this.AllMembers);
        }

        private bool AllMember(Dimension dim)
        {
            return this.CheckMembers(dim, this.AllMember);
        }

        /// <summary>
        /// Flattens member sets and their nested selections and returns true as soon as one
        /// selection satisfies the predicate; a dimension with no selections gives false.
        /// </summary>
        private bool CheckMembers(Dimension dim, Func<MemberSelection, DataAccessor.HierarchyMetadata, bool> predicate)
        {
            var memberSelections = from sets in dim.MemberSets
                                   from sels in sets.MemberSelections
                                   from mem in sels.MemberSelections
                                   select mem;

            var meta = this._meta.HierarchyMetadata[dim.UniqueName];

            return memberSelections.Any(s => predicate(s, meta));
        }

        /// <summary>
        /// True only for an All-type selection that expands to the All level's unique name.
        /// </summary>
        private bool AllMember(MemberSelection sel, DataAccessor.HierarchyMetadata meta)
        {
            if (sel.SelectionType == MemberSelectionType.All)
            {
                foreach (var s in this.GetMembers(sel, meta))
                {
                    if (s == meta.AllLevelUniqueName)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// For Descendants, true when the selection starts from a level other than level 0, or from
        /// a member other than the All member. For Aggregate, Member, Ascendants and
        /// SelfAndChildren, true when the All member is among the expanded names. Any other
        /// selection type gives false.
        /// </summary>
        private bool AllMembers(MemberSelection mem, DataAccessor.HierarchyMetadata meta)
        {
            foreach (var uniqueMem in GetMembers(mem, meta))
            {
                switch (mem.SelectionType)
                {
                    case MemberSelectionType.Descendants:
                        bool isAll = mem.Item is ReportDefinition.Level level ? level.Number == 0 : uniqueMem == meta.AllMemberUniqueName;
                        if (!isAll)
                        {
                            return true;
                        }

                        break;
                    case MemberSelectionType.Aggregate:
                    case MemberSelectionType.Member:
                    case MemberSelectionType.Ascendants:
                    case MemberSelectionType.SelfAndChildren:
                        if (uniqueMem == meta.AllMemberUniqueName)
                        {
                            return true;
                        }
                        break;
                }
            }

            return false;
        }

        /// <summary>
        /// Lazy iterator: nothing is resolved until a caller enumerates it.
        /// </summary>
        private IEnumerable<string> GetMembers(MemberSelection sel, DataAccessor.HierarchyMetadata meta)
        {
            if (sel.IsCustom)
            {
                var lvlUn = PivotDefinition.Metadata.GetMembersLevelUniqueName(meta.UniqueName);
                // Custom items are resolved by unique name or caption; items that do not resolve
                // yield nothing, and the empty key stands for the All member.
                foreach (var d in ((CustomSelectionItem)sel.Item).GetMembers())
                {
                    if (this._accessor.TryGetObjectFromUniqueNameOrCaption(this._report.Connection, meta, d, out object o))
                    {
                        if (o == NReco.PivotData.Key.Empty)
                        {
                            yield return meta.AllMemberUniqueName;
                        }
                        else
                        {
                            var un = meta.ToUn(o);

                            // Measures-hierarchy members are formatted as measure names, other
                            // members as members of the hierarchy's members level.
                            yield return meta.UniqueName == "[Measures]"
                                ? PivotDefinition.Metadata.GetMeasuresMemberUniqueName(un)
                                : PivotDefinition.Metadata.GetMemberUniqueName(lvlUn, un);

                        }
                    }
                }
            }
            else if (sel.Item is DefaultMember)
            {
                // The default member comes from the hierarchy's DEFAULT_MEMBER property.
                yield return this._accessor.GetHierProp(this._report.Connection, meta.UniqueName, "DEFAULT_MEMBER");
            }
            else if (sel.Item is ReportDefinition.Level && sel.Item.UniqueName == meta.AllLevelUniqueName)
            {
                // Selecting the All level counts as selecting the All member.
                yield return meta.AllMemberUniqueName;
            }
            else
            {
                yield return sel.Item.UniqueName;
            }
        }
    }
}
