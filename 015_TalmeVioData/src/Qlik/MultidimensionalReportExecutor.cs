/*
 * Builds a Qlik pivot-table session object from a report's row, column and filter axes, measures
 * and drill state, then streams that pivot's data to a QueryReaderHandler. Execute must call
 * CreatePivotTable before ReadAll. CreatePivotTable sets _measHierIndex, _measAxis, the axis
 * overrides and the measure format map. ReadAll and the tuple writers then read that state.
 * CreatePivotTable turns dimensions into hypercube dimension defs, adds measure defs, the sort
 * order and the expansion state, creates the object, and applies member selections as
 * element-number field selections. ReadAll walks the Top and Left node trees of each page
 * depth-first to emit axis tuples, then emits every cell. Per-tuple format strings are gathered
 * while axis tuples are written, so cell formats depend on axes having been read first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Newtonsoft.Json;

using Qlik.Engine;
using Qlik.Sense.Client;
using Qlik.Sense.Client.Visualizations;

using TalmeVio.Collections;
using TalmeVio.Data.Access;
using TalmeVio.Data.Alias;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.Mdx;
using TalmeVio.Data.Qlik.QlikReportDefinition;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Data.Qlik
{
    /// <summary>
    /// Runs one multidimensional report against a Qlik app by building a pivot hypercube and
    /// translating its pages into the handler's axes, tuples and cells.
    /// </summary>
    internal class MultidimensionalReportExecutor : ReportExecutorBase
    {
        #region HyperCube dimension definition
        /// <summary>
        /// The report being executed; it also supplies the Connection used for every metadata
        /// lookup.
        /// </summary>
        private Report _report;

        /// <summary>
        /// Pivot-table view of the session object made in CreatePivotTable; it is null until then,
        /// which Dispose checks.
        /// </summary>
        protected IPivottable _tbl;

        // Counter used to name measures that have no caption of their own.
        private int _measureIdx;
        /// <summary>
        /// Axis that holds the Measures dimension; it stays Filters when neither rows nor columns
        /// contain it, and ReadAll uses it to decide which format list to create.
        /// </summary>
        private Axes _measAxis;
        /// <summary>
        /// Position of the measures pseudo-dimension, counted over rows first and then columns, or
        /// -1 when no axis holds it; used for PseudoDimPos, the sort order and the null placeholder
        /// in the result fields.
        /// </summary>
        private int _measHierIndex;
        /// <summary>
        /// Format string of the first measure that supplies one; cells fall back to it when no axis
        /// holds measures.
        /// </summary>
        private string _defFmtStr;
        /// <summary>
        /// Measure caption mapped to its format string; Dictionary.Add throws if two measures share
        /// a caption.
        /// </summary>
        private Dictionary<string, string> _measFmtStrings;
        // These can be null if these axes are not used
        private List<string> _colFmtStr;
        /// <summary>
        /// Format string per tuple index on the axis holding measures; only the list for that axis
        /// is created in ReadAll.
        /// </summary>
        private List<string> _rowFmtStr;

        /// <summary>
        /// Rows come before columns here, so positions and _measHierIndex count row dimensions
        /// first, matching the left-dimension count given to the hypercube.
        /// </summary>
        private static Axes[] PivotTableAxes = new Axes[] { Axes.Rows, Axes.Columns };

        /// <summary>
        /// Measure metadata rows read in ReadAll, used to map a measure's caption back to its
        /// MEASURE_NAME.
        /// </summary>
        private List<Dictionary<string, string>> _measuresMetadata;

        /// <summary>
        /// Member alias resolver for the connection, or null when it has no aliases or they are not
        /// level-based.
        /// </summary>
        private SchemaAliasByLevel _aliases;
        /// <summary>
        /// Dimensions parsed from an axis MdxOverride; null when the axis has no override,
        /// otherwise they replace the report's dimension list during reading.
        /// </summary>
        private Dimension[] _colHierOverride;
        private Dimension[] _rowHierOverride;

        protected override Connection Connection => _report.Connection;

        public MultidimensionalReportExecutor(ITalmeVioLogger logger, DataAccessor accessor, Report report)
            : base(logger, accessor, report.Connection)
        {
            _report = report;
        }

        /// <summary>
        /// Timed in two phases: the session object with its selections must exist before ReadAll
        /// can fetch layout and pages.
        /// </summary>
        internal void Execute(QueryReaderHandler handler)
        {
            using (_logger.DebugTimer("MultidimensionalReportExecutor.CreatePivotTable"))
            {
                CreatePivotTable();
            }

            using (_logger.DebugTimer("MultidimensionalReportExecutor.ReadAll"))
            {
                ReadAll(handler);
            }
        }

        /// <summary>
        /// Creates the pivot table, selections included, as a side effect and returns its
        /// properties as JSON.
        /// </summary>
        internal string GetJson(bool prettyPrint = false)
        {
            CreatePivotTable();
            return DataAccessor.GetJson(_tbl.GetProperties(), prettyPrint);
        }

        /// <summary>
        /// Creates the pivot table session object and applies the report's member selections to it.
        /// </summary>
        private void CreatePivotTable()
        {
            // One id is used both for the definition's NxInfo and for _id, so the created object
            // can be matched to it.
            var id = Guid.NewGuid().ToString();
            var hierarchies = new List<Dimension>();
            var colDims = new List<Dimension>();
            // Pairs of a dimension and the captions selected for it in override JSON; they are
            // applied only after the object exists.
            var overrideSelections = new List<(Dimension,string[])>();
            var dims = new List<HyperCubeDimensionDef>();
            var meass = new List<HyperCubeMeasureDef>();
            // Running position across rows then columns; an override axis advances it by the
            // number of defs it added.
            int pos = 0;

            _measHierIndex = -1;
            _measAxis = Axes.Filters;
            foreach (var axisKey in PivotTableAxes)
            {
                var axis = _report.Axes[axisKey];
                // An override axis supplies its own dimension defs from JSON, so a measures
                // dimension listed on that axis is not tracked here.
                if (axis.MdxOverride != null)
                {
                    var dimsBefore = dims.Count;
                    AddAxisOverride(axis,  dims, overrideSelections);
                    pos += dims.Count - dimsBefore;
                }
                else
                {
                    foreach (Dimension dim in axis.Dimensions)
                    {
                        if (dim.DimensionType == DimensionTypes.Measures)
                        {
                            // Example: rows [Product, Measures] and columns [Date] give
                            // _measHierIndex 1 and _measAxis Rows.
                            _measHierIndex = pos;
                            _measAxis = axisKey;
                            colDims.Add(dim);
                        }
                        else
                        {
                            dims.Add(AddDimension(dim));
                            // Only non-override, non-measure axis dimensions are kept for the
                            // selection pass after creation.
                            hierarchies.Add(dim);
                        }
                        pos++;
                    }
                }
            }

            // The flag is true when no axis holds measures, which lets AddMeasures merge several
            // measures into one summed measure.
            AddMeasures(_report.MeasuresDimension, meass, _measHierIndex == -1);

            var intColSortOrder = GetInterColumnSortOrder(dims, _measHierIndex);
            var expansionState = GetExpansionState();

            // Missing and zero values are suppressed on the whole hypercube if either axis is
            // marked NonEmpty.
            bool hasNonEmptyAxes = _report.Axes[Axes.Columns].NonEmpty || _report.Axes[Axes.Rows].NonEmpty;
            // NoOfLeftDims uses RowHiers, so an override row axis counts its JSON dimensions;
            // totals go below rows when any row dimension has a reversed drill hierarchy.
            var def = new PivottableProperties
            {
                Info = new NxInfo { Id = id, Type = "pivot-table" },
                Visualization = "pivot-table",
                ShowTitles = false,
                HyperCubeDef = new PivotTableHyperCubeDef
                {
                    InitialDataFetch = null,
                    SuppressMissing = hasNonEmptyAxes,
                    SuppressZero = hasNonEmptyAxes,
                    Dimensions = dims,
                    Measures = meass,
                    NoOfLeftDims = RowHiers.Count,
                    PseudoDimPos = _measHierIndex,
                    InterColumnSortOrder = intColSortOrder,
                    Mode = NxHypercubeMode.DATA_MODE_PIVOT,
                    IndentMode = true,
                    ShowTotalsAbove = !_report.Axes[Axes.Rows].Dimensions.Any(d => d.DrillHierarchyReversed),
                    ExpansionState = expansionState
                }
            };


            _logger.Debug("CreateGenericSessionObject with definition {Definition}", DataAccessor.GetJson(def, false));

            // _obj and _id are kept so the session object can be reached after creation.
            _obj = _app.CreateGenericSessionObject(def);
            _id = id;
            _tbl = _obj as IPivottable;

            // Selections are applied inside SuspendedLayout so the pivot is not laid out again
            // after each one.
            using (_tbl.SuspendedLayout)
            {
                // Filter-axis dimensions come first, followed by the non-measure row and column
                // dimensions.
                IEnumerable<Dimension> dimDefDimensions = _report.Axes[Axes.Filters].Dimensions.Concat(hierarchies);
                FilterMembersByElementId(dimDefDimensions,overrideSelections);
            }
        }

        /// <summary>
        /// Parses the override JSON as dimension defs, appends them to dims and maps each one to a
        /// Dimension. Inline selections are moved into overrideSelections. An empty value produces
        /// an empty override, so the axis reads as having no dimensions.
        /// </summary>
        private void AddAxisOverride(Axis axis, List<HyperCubeDimensionDef> dims, List<(Dimension, string[]) > overrideSelections)
        {
            var json = axis.MdxOverride.Value;
            Dimension[] axisDims;
            if (!json.IsNullOrEmpty())
            {
                var jsonDims = JsonConvert.DeserializeObject<HyperCubeDimensionDefWithSelections[]>(json);
                dims.AddRange(jsonDims);
                axisDims = jsonDims.Select(x => _accessor.GetDimension(Connection, x)).ToArray();
                foreach (var jsondim in jsonDims.Zip(axisDims, (jsondim, dim) => (jsondim, dim)))
                {
                    // A def that carries selections must have at least one field def, or an
                    // exception is thrown.
                    if (jsondim.jsondim.Selections?.Length > 0)
                    {
                        var field = jsondim.jsondim.Def.FieldDefs.FirstOrDefault();
                        if (field == null)
                        {
                            throw new Exception("No field found in DimensionDef");
                        }
                        overrideSelections.Add((jsondim.dim,jsondim.jsondim.Selections));
                    }
                    // Cleared on every def, because the same objects sit in dims and would
                    // otherwise be sent as part of the hypercube definition.
                    jsondim.jsondim.Selections = null;
                }
                
            }
            else
            {
                axisDims = new Dimension[0];
            }

            // Only Columns and Rows overrides are recorded; other axis ids leave both fields
            // unchanged.
            if (axis.ID == Axes.Columns)
            {
                _colHierOverride = axisDims;
            }
            else if (axis.ID == Axes.Rows)
            {
                _rowHierOverride = axisDims;
            }
        }

        /// <summary>
        /// Gives dimensions their sort positions in order and marks the measures slot with -1.
        /// Example: two dims with measHierIdx 1 yield [0, -1, 1]; with -1 the result is simply [0,
        /// 1].
        /// </summary>
        private static int[] GetInterColumnSortOrder(List<HyperCubeDimensionDef> dims, int measHierIdx)
        {
            var intColSortOrder = new int[dims.Count + (measHierIdx == -1 ? 0 : 1)];
            var dimPos = 0;
            for (var i = 0; i < intColSortOrder.Length; i++)
            {
                if (i != measHierIdx)
                {
                    intColSortOrder[i] = dimPos++;
                }
                else
                {
                    intColSortOrder[i] = -1;
                }
            }

            return intColSortOrder;
        }

        /// <summary>
        /// Builds one expansion entry for each drilled non-measure dimension on rows and columns.
        /// It uses the report's axis dimensions, not the overrides. A hierarchy mapped to a single
        /// table column gives one entry; otherwise members are grouped by level, giving one entry
        /// per level.
        /// </summary>
        List<ExpansionData> GetExpansionState()
        {
            var expansionStates = new List<ExpansionData>();
            var conn = Connection;
            foreach (Dimension dim in PivotTableAxes.SelectMany(ax => _report.Axes[ax].Dimensions, (ax, dim) => new { ax, dim })
                .Where(a => a.dim.DimensionType != DimensionTypes.Measures)
                .Select(a => a.dim))
            {
                var members = dim.GetDistinctDrilledMembers(_report.DrillMode);
                if (members.Any())
                {
                    var column = ((DataAccessorBase) _accessor).GetTableColumnForHierarchy(conn, dim.UniqueName);
                    if (column != null)
                    {
                        // HIERARCHY_NAME becomes the dimension name of the position mark, and
                        // drilled members are resolved by MEMBER_NAME within the hierarchy's
                        // column.
                        var field = ((DataAccessorBase) _accessor).GetHierProp(conn, dim.UniqueName, "HIERARCHY_NAME");
                        var elemNumbers = members.Select(drill =>
                                                             ((DataAccessorBase) _accessor)
                                                                 .GetMemberProp(conn, drill.UniqueName, "MEMBER_NAME"));
                        var expansionState = GetExpansionState(conn, column, field, elemNumbers);
                        expansionStates.Add(expansionState);
                    }
                    else
                    {
                        // Without a hierarchy column, each drilled member is grouped by its level
                        // so that it is looked up in that level's own column.
                        var membersByLevel = members.GroupBy(drill => ((DataAccessorBase) _accessor).GetMemberProp(
                                                                 conn, drill.UniqueName,
                                                                 "LEVEL_UNIQUE_NAME"), drillByLevel => drillByLevel);
                        foreach (var drillByLevel in membersByLevel)
                        {
                            var levelColumn = _accessor.GetTableColumnForHeierarchyLevel(conn, drillByLevel.Key);
                            var levelField = levelColumn["XL3_COLUMN_NAME"];
                            var values = drillByLevel.Select(drill =>
                                                             ((DataAccessorBase) _accessor).GetMemberProp(conn,
                                                                 drill.UniqueName,
                                                                 "MEMBER_NAME"));
                            var expansionState = GetExpansionState(conn, levelColumn, levelField, values);
                            expansionStates.Add(expansionState);
                        }
                    }
                    
                    
                    
                }
            }

            return expansionStates;
        }

        /// <summary>
        /// Resolves element names to Qlik element numbers in the column's table and wraps them in a
        /// position mark named by field.
        /// </summary>
        private ExpansionData GetExpansionState(Connection conn, Dictionary<string, string> column, string field,
            IEnumerable<string> elemNames)
        {
            var elemNumbers = _accessor.GetElemNumbers(conn, column["XL3_TABLE_NAME"],
                column["XL3_COLUMN_NAME"], elemNames);

            return new ExpansionData
            {
                Pos = new PositionMark
                {
                    DimName = field,
                    ElemNo = elemNumbers.ToArray()
                }
            };
        }

        /// <summary>
        /// Starts from a copy of the dimension's Qlik function def when it has one, otherwise from
        /// an empty def. A QLIK_ID on the hierarchy makes it a library reference. Otherwise it
        /// becomes an inline def with a fresh cid, listing level origin fields in LEVEL_NUMBER
        /// order and leaving out levels whose LEVEL_TYPE parses to 1.
        /// </summary>
        private HyperCubeDimensionDef AddDimension(Dimension dim)
        {
            HyperCubeDimensionDef dimDef;

            var qlikFunction = dim.SetFunctions.OfType<QlikDimensionFunction>().FirstOrDefault();
            if (qlikFunction == null)
            {
                dimDef = new HyperCubeDimensionDef();
            }
            else
            {
                qlikFunction.UpdateDef();

                dimDef = DataAccessor.CloneUsingJson<HyperCubeDimensionDef>(qlikFunction.QlikDimensionDef);
            }
            if (_accessor.GetHierProps(Connection, dim.UniqueName).TryGetValue("QLIK_ID", out var qlikId))
            {
                dimDef.LibraryId = qlikId;
            }
            else
            {
                // The level properties must parse as invariant-culture integers, or int.Parse
                // throws.
                var levelFields = _accessor.GetHierLevels(Connection, dim.UniqueName)
                    .Where(l => int.Parse(l["LEVEL_TYPE"], CultureInfo.InvariantCulture) != 1)
                    .OrderBy(l => int.Parse(l["LEVEL_NUMBER"], CultureInfo.InvariantCulture))
                    .Select(l => l["QLIK_ORIGIN_FIELD"])
                    .ToArray();
                dimDef.Def.CId = ClientExtension.GetCid();
                dimDef.Def.FieldDefs = levelFields;
            }

            return dimDef;
        }



        /// <summary>
        /// Chooses measures from the explicit selections. With none, it uses the measures
        /// hierarchy's DEFAULT_MEMBER; if that is null, no measure is added. Defs go into meass and
        /// format strings into _measFmtStrings.
        /// </summary>
        private void AddMeasures(Dimension measuresDimension, List<HyperCubeMeasureDef> meass, bool measureOnFilters)
        {
            var conn = Connection;
            var measureItems = measuresDimension.MemberSelections.Count == 0
                                   ? (_accessor.GetHierProp(conn, _report.MeasuresHierarchyUniqueName, "DEFAULT_MEMBER") is { } def
                                       ? new[] { _accessor.InitMember(conn, def) }
                                       : new SelectionItem[] { })
                                   : measuresDimension.MemberSelections.Select(s => s.Item).ToArray();
            // Several measures with none on an axis are merged: for A = Sum(x) and B = Sum(y), one
            // measure with caption "A, B" and def "(Sum(x)) + (Sum(y))" is added instead of two.
            var useAgg = measureOnFilters && measureItems.Length > 1;
            _defFmtStr = null;
            _measFmtStrings = new Dictionary<string, string>();
            string aggDef = "";
            string aggDefSep = "";
            string aggCap = "";
            string aggCapSep = "";
            // Accumulates the caption and parenthesized def for every measure, but adds the def
            // itself only when the measures are not being merged.
            void OnMeasure(HyperCubeMeasureDef qlikMeasDef,string measCap,string measDef)                
            {
                if (!useAgg)
                    meass.Add(qlikMeasDef);
                
                aggCap += aggCapSep + measCap;
                aggDef += aggDefSep + "(" + measDef + ")";
                aggCapSep = ", ";
                aggDefSep = " + ";
            }
            foreach (var item in measureItems)
            {
                if (item is Member m)
                {
                    // The measure's properties come from its unique name, while its label is the
                    // member caption.
                    var measCap = m.UniqueName;
                    var measProps = _accessor.GetMeasureProps(conn, measCap);
                    var caption = m.Caption;
                    OnMeasure(CreateMeasure(measProps, caption, out var measDef), caption,measDef);
                }
                else if (item is TabularAggregateMeasure agg)
                {
                    // Aggregate measures get an inline def built from their column and aggregate,
                    // and their format string is recorded here because CreateMeasure is not used
                    // for them.
                    string measDef = GetDefinition(agg);
                    var caption = agg.Caption;
                    _defFmtStr = _defFmtStr ?? agg.FormatString;
                    _measFmtStrings.Add(agg.Caption, agg.FormatString);
                    OnMeasure(new HyperCubeMeasureDef { Def = CreateInlineMeasure(agg.Caption, measDef) },caption,measDef);

                }
                else if (item is CustomSelectionItem c)
                {
                    foreach (var mem in c.GetMembers())
                    {

                        // A DAX colon measure becomes an inline measure; without a name it is
                        // labelled "Measure n" from the running counter.
                        if (_accessor.IsDaxColonMeasure(mem, out var name, out var daxExpression))
                        {
                            name = name ?? GetMeasureInfo().memCap;
                            OnMeasure(new HyperCubeMeasureDef { Def = CreateInlineMeasure(name, daxExpression) },name, daxExpression);
                        }
                        else
                        {
                            var measures = _accessor.GetMeasures(conn);
                            // Lookup order is MEASURE_UNIQUE_NAME, then MEASURE_NAME, then
                            // MEASURE_CAPTION, each compared case-insensitively.
                            var measureProps = measures.FirstOrDefault(m =>
                                                               string.Equals(m["MEASURE_UNIQUE_NAME"], mem,
                                                                   StringComparison.OrdinalIgnoreCase)) ??
                                               measures.FirstOrDefault(m =>
                                                   string.Equals(m["MEASURE_NAME"], mem,
                                                       StringComparison.OrdinalIgnoreCase)) ??
                                               measures.FirstOrDefault(m =>
                                                   string.Equals(m["MEASURE_CAPTION"], mem,
                                                       StringComparison.OrdinalIgnoreCase));
                            // A missing measure only throws when invalid members should warn;
                            // otherwise the measure is skipped.
                            if (measureProps == null && _report.WarnOnInvalidMembers)
                            {
                                throw new MetadataException("Could not find the measure " + mem);
                            }
                            if (measureProps == null)
                            {
                                continue;
                            }
                            var caption = name;
                            OnMeasure(CreateMeasure(measureProps,caption, out var defn),caption, defn);
                        }
                    }
                }
                else
                {
                    // Any other selection item type throws.
                    throw new ArgumentException("Invalid measure type " + item.GetType().FullName);
                }
            }
            if (useAgg)
            {
                // The merged measure carries no format string, so its cells fall back to
                // _defFmtStr or to null.
                meass.Add(new HyperCubeMeasureDef() {Def=CreateInlineMeasure(aggCap,aggDef) });
                _measFmtStrings.Add(aggCap, null);
            }
        }

        /// <summary>
        /// Both captions are the same text; each call uses the counter and then increments it, so
        /// the first call gives "Measure 0".
        /// </summary>
        private (string colCap, string memCap) GetMeasureInfo()
        {
            var colCap = "Measure " + _measureIdx;
            var memCap = "Measure " + _measureIdx;
            _measureIdx++;
            return (colCap, memCap);
        }

        /// <summary>
        /// Reads the library id, def and format from the metadata row. The format is keyed by
        /// MEASURE_CAPTION, not by measCap. A QLIK_ID gives a library reference; otherwise an
        /// inline def labelled measCap is used.
        /// </summary>
        private HyperCubeMeasureDef CreateMeasure(Dictionary<string, string> measure, string measCap,out string measDef)
        {
            var qlikId = measure["QLIK_ID"];
             measDef = measure["QLIK_MEASURE_DEF"];
            var dName = measure["DEFAULT_FORMAT_STRING"];
            _defFmtStr = _defFmtStr ?? dName;
            _measFmtStrings.Add(measure["MEASURE_CAPTION"], measure["DEFAULT_FORMAT_STRING"]);

            // A leading '=' is stripped, so "=Sum(Sales)" becomes "Sum(Sales)", which can be
            // wrapped in parentheses when measures are merged; measDef is returned even for
            // library measures.
            measDef = measDef.TrimStart('=');

            if (qlikId != null)
            {
                return new HyperCubeMeasureDef { LibraryId = qlikId };
            }

            return new HyperCubeMeasureDef { Def = CreateInlineMeasure(measCap, measDef) };
        }

        /// <summary>
        /// Each inline measure gets a fresh cid from ClientExtension.GetCid.
        /// </summary>
        private static HyperCubeMeasureqDef CreateInlineMeasure(string measCap, string measDef)
        {
            return new HyperCubeMeasureqDef
            {
                CId = ClientExtension.GetCid(),
                Label = measCap,
                Def = measDef
            };
        }


        /// <summary>
        /// Throws when no column backs the aggregate measure; otherwise it builds the def from the
        /// table, the column and the aggregate.
        /// </summary>
        string GetDefinition(TabularAggregateMeasure agg)
        {
            var measureColumn = _accessor.GetColumnForTabularAggregateMeasure(Connection, agg);
            if (measureColumn == null)
            {
                throw new Exception("Could not find column for TabularAggregateMeasure");
            }

            return GetDefinition(measureColumn["XL3_TABLE_NAME"], measureColumn["XL3_COLUMN_NAME"], agg.Aggregate);
        }

        /// <summary>
        /// Turns the report's member selections and the override selections into one FieldSelection
        /// per resolved column and applies them all with a single LowLevelSelect.
        /// </summary>
        private void FilterMembersByElementId(IEnumerable<Dimension> dimDefDimensions, List<(Dimension,string[]) > overrideSelections)
        {
            var selections = new List<FieldSelection>();
            FilterMembersByElementId(dimDefDimensions, (dim, col, elems) =>
            {
                var elemNumbers = elems.ToArray();
                // Columns whose members resolve to no elements add no selection, so no empty
                // selection is sent.
                if (elemNumbers.Length != 0)
                {
                    selections.Add(new FieldSelection(col["XL3_COLUMN_NAME"], elemNumbers));
                }
            });
            foreach (var overrideSelection in overrideSelections)
            {
                // Override captions are matched in the column behind the first ordered level,
                // after being converted to that column's data type.
                var level = _accessor.GetHierLevelsOrdered(Connection, overrideSelection.Item1.UniqueName)[0];
                var column = _accessor.GetTableColumn(Connection, level["QLIK_ORIGIN_TABLE"],level["QLIK_ORIGIN_FIELD"]);
                var colDt = Properties.Column.GetDataType(column);
                var caps = overrideSelection.Item2.Select(cap => _accessor.MemberCaptionToObject(cap, colDt));
                var elemNumbers = _accessor.GetElemNumbers(Connection, column["XL3_TABLE_NAME"],
                    column["XL3_COLUMN_NAME"],caps).ToArray();
                if (elemNumbers.Length != 0)
                {
                    selections.Add(new FieldSelection(column["XL3_COLUMN_NAME"], elemNumbers));
                }
            }
            LowLevelSelect(selections);                        
        }

        /// <summary>
        /// Pairs dimensions with their defs by position; a def gets a total labelled "All" when the
        /// dimension's member sets include its default member.
        /// </summary>
        private void FilterAllMembers(List<Dimension> dimDefDimensions, List<HyperCubeDimensionDef> dimCubeDefs)
        {
            foreach (var pair in dimDefDimensions.Zip(dimCubeDefs, (dim, dimDef) => (dim, dimDef)))
            {
                if (pair.dim.MemberSets.SelectMany(set => set.MemberSelections, 
                    (set, mem) => mem.Item).ToList().FindIndex(
                    selItem => selItem is Member { UniqueName: var un } && un == pair.dim.DefaultMember) != -1)
                {
                    pair.dimDef.ShowTotal = true;
                    pair.dimDef.TotalLabel = "All";
                }
            }
        }

        /// <summary>
        /// For each non-measure dimension, collects the selected member names. Selections that are
        /// levels, the default member or DefaultMember are skipped, and custom strings are split
        /// into unique names and plain captions. Names are resolved to element numbers, then
        /// doFilter runs once per column, or once per level for multi-level hierarchies.
        /// </summary>
        private void FilterMembersByElementId(IEnumerable<Dimension> dims, 
        Action<Dimension,Dictionary<string, string>, IEnumerable<int>> doFilter)
        {
            var conn = Connection;
            foreach (var dim in dims.Where(dim => dim.DimensionType != DimensionTypes.Measures))
            {
                var items = new List<string>();
                var extraItems = new List<string>();
                foreach (var memSel in dim.MemberSelections)
                {
                    if (memSel.Item is CustomSelectionItem csItem)
                    {
                        foreach (var f in csItem.GetMembers())
                        {
                            if (_accessor.IsMemberUniqueName(f))
                            {
                                items.Add(f);
                            }
                            else
                            {
                                extraItems.Add(f);
                            }
                        }

                        continue;
                    }

                    if (memSel.Item is Level)
                        continue;

                    if (memSel.Item is Member mem && mem.UniqueName == dim.DefaultMember)
                        continue;

                    if (memSel.Item is DefaultMember)
                        continue;

                    items.Add(memSel.Item.UniqueName);
                }

                var column = _accessor.GetTableColumnForHierarchy(conn, dim.UniqueName);
                var levels = _accessor.GetHierLevelsOrdered(conn, dim.UniqueName);
                // A hierarchy with no column of its own but exactly one level uses that level's
                // origin field as its column.
                if (column == null && levels.Count == 1)
                {
                    var tableName = levels[0]["QLIK_ORIGIN_TABLE"];
                    var fieldName = levels[0]["QLIK_ORIGIN_FIELD"];
                    column = ((DataAccessorBase)_accessor).GetTableColumn(conn, tableName, fieldName);
                }

                if (column != null)
                {
                    var attrDt = Properties.Column.GetDataType(column);

                    // Unique names keep only their last parsed part as a caption, and names that
                    // fail to parse are dropped; plain captions are added and everything is
                    // converted to the column's data type.
                    var attrs = items
                        .Select(un =>
                        {
                            if (!MdxParser.TryParseUniqueNameParts(un, out string[] parts, true))
                            {
                                return null;
                            } 
                            
                            return parts[parts.Length - 1];
                        })
                        .Where(name => name != null)
                        .Concat(extraItems)
                        .Select(cap => (object)_accessor.MemberCaptionToObject(cap, attrDt));
                    var elemNumbers = _accessor.GetElemNumbers(conn, column["XL3_TABLE_NAME"],
                        column["XL3_COLUMN_NAME"], attrs);
                    doFilter(dim, column, elemNumbers);
                }
                else
                {
                    var itemsByLevel = items
                        .GroupBy(un => ((DataAccessorBase) _accessor).GetMemberProp(conn, un, "LEVEL_UNIQUE_NAME"), unByLevel => unByLevel)
                        .Select(x => new
                        {
                            x.Key,
                            Value = x.Select(un =>
                            {
                                if (!MdxParser.TryParseUniqueNameParts(un, out string[] parts, true))
                                {
                                    return null;
                                }

                                return parts[parts.Length - 1];
                            }).Where(name => name != null).ToList()
                        })
                        .ToDictionary(x => x.Key, x => x.Value);
                    // Each plain caption is tried against the levels in order and goes to the
                    // first level where it resolves to at least one element.
                    if (extraItems.Count > 0)
                    {
                        var colDts = levels
                            .Select(lvl =>
                            {
                                var levelUniqueName = lvl["LEVEL_UNIQUE_NAME"];
                                var tableName = lvl["QLIK_ORIGIN_TABLE"];
                                var fieldName = lvl["QLIK_ORIGIN_FIELD"];
                                var col = ((DataAccessorBase)_accessor).GetTableColumn(conn, tableName, fieldName);
                                return (levelUniqueName, tableName, fieldName, colDt: Properties.Column.GetDataType(col));
                            }).ToArray();
                        foreach (var cap in extraItems)
                        {
                            foreach (var (levelUniqueName, tableName, fieldName, colDt) in colDts)
                            {
                                try
                                {
                                    var values = new object[] { _accessor.MemberCaptionToObject(cap, colDt) };
                                    if (_accessor.GetElemNumbers(conn, tableName, fieldName, values).ToArray().Length != 0)
                                    {
                                        if (!itemsByLevel.TryGetValue(levelUniqueName, out var capByLevel))
                                        {
                                            capByLevel = new List<string>();
                                            itemsByLevel.Add(levelUniqueName, capByLevel);
                                        }

                                        capByLevel.Add(cap);
                                        // Stops at the first matching level so a caption is
                                        // assigned to only one level.
                                        break;
                                    }
                                }
                                catch
                                {

                                }
                            }
                        }
                    }

                    {
                        // Levels are filtered from the top down, ordered by LEVEL_NUMBER parsed as
                        // an invariant integer.
                        foreach (var itemByLevel in itemsByLevel.OrderBy(pair =>
                            int.Parse(((DataAccessorBase) _accessor).GetLevelProp(conn, pair.Key, "LEVEL_NUMBER"),
                                CultureInfo.InvariantCulture)))
                        {
                            var levelCol = _accessor.GetTableColumnForHeierarchyLevel(
                                conn, itemByLevel.Key);
                            var colDt = Properties.Column.GetDataType(levelCol);
                            var attrs = itemByLevel.Value
                                .Select(cap => _accessor.MemberCaptionToObject(cap, colDt));
                            var elemNumbers = _accessor.GetElemNumbers(conn,
                                levelCol["XL3_TABLE_NAME"],
                                levelCol["XL3_COLUMN_NAME"], attrs);
                            try
                            {
                                doFilter(dim, levelCol, elemNumbers);
                            }
                            catch
                            {
                                // this can happen and it's not a big deal
                            }
                        }
                    }
                }
            }
        }
        #endregion

        #region Reading
        /// <summary>
        /// Clears the pivot table's selections, if it was created, before base disposal.
        /// </summary>
        public override void Dispose()
        {
            if (_tbl != null)
                _tbl.ClearSelections();
            base.Dispose();
        }

        /// <summary>
        /// An override axis replaces the report's dimensions; an empty override gives an axis with
        /// no dimensions.
        /// </summary>
        IList<Dimension> ColHiers => (IList<Dimension>)_colHierOverride ?? _report.Axes[Axes.Columns].Dimensions;
        IList<Dimension> RowHiers=> (IList<Dimension>)_rowHierOverride ?? _report.Axes[Axes.Rows].Dimensions;

        /// <summary>
        /// Only Columns and Rows are valid; any other axis throws ArgumentOutOfRangeException.
        /// </summary>
        IList<Dimension> GetDimensions(Axes axis) => axis == Axes.Columns
                ? ColHiers
                : (axis == Axes.Rows ? RowHiers:throw new ArgumentOutOfRangeException());

        /// <summary>
        /// Reads fields and all pages, works out tuple depth and level numbers, then calls the
        /// handler in order: begin, axes info, axis tuples, cells, end. Which parts run depends on
        /// ReadAxesInfo and ReadCellData.
        /// </summary>
        private void ReadAll(QueryReaderHandler handler)
        {
            // Look at the results in the hypercube.
            List<string> fields = GetResultFields();

            // Look at the data.
            var pages = GetData();

            // Tuple depth is found by following the first subnode from the first top and left
            // nodes; a Year→Quarter column tree gives colDimCount 2.
            var firstAx01 = pages
                .FirstOrDefault()
                ?.Top?.FirstOrDefault();
            var firstAx00 = pages
                .FirstOrDefault()
                ?.Left?.FirstOrDefault();


            // Get the no of cells spanned by the first tuple in each axis,
            int colDimCount = 0, rowDimCount = 0;
            for (var c = firstAx01; c != null; c = c.SubNodes.FirstOrDefault())
                colDimCount++;
            for (var c = firstAx00; c != null; c = c.SubNodes.FirstOrDefault())
                rowDimCount++;

            // count the number of real dimensions and full groups of repeatd dimensions.
            int colRealDimCount = ColHiers.Count;
            int rowRealDimCount = RowHiers.Count;

            // start of fields that refer to columns.
            var colFields = fields.Skip(rowRealDimCount);
            // start of fields that refer to rows.
            var rowFields = fields.Take(rowRealDimCount);

            // Find the level numbers.
            var axis0LevelNumbers = FieldsToLevelNumbers(ColHiers, colFields).ToArray();
            var axis1LevelNumbers = FieldsToLevelNumbers(RowHiers, rowFields).ToArray();

            _measuresMetadata = _accessor.GetMeasures(Connection);
            // look at the data for measure formatting if either axis contains measures
            // in order to correctly format cells.
            if (_measAxis == Axes.Columns)
            {
                _colFmtStr = new List<string>();
            }
            else if (_measAxis == Axes.Rows)
            {
                _rowFmtStr = new List<string>();
            }

            // Find if there is an alias resolver for Members
            _aliases =
                _accessor.Aliases.TryGetAliases(Connection, Schemas.Members, out var aliases) && aliases.HasAliases
                    ? aliases as SchemaAliasByLevel
                    : null;


            handler.OnBegin();

            // Handle axes info
            if (handler.ReadAxesInfo)
            {
                handler.OnBeforeAxesInfo();
                // The column
                OnAxesInfo(handler, Axes.Columns, colDimCount, colRealDimCount);
                OnAxesInfo(handler, Axes.Rows, rowDimCount, rowRealDimCount);
                handler.OnAfterAxesInfo();
            }

            if (handler.ReadAxesInfo || handler.ReadCellData)
            {

                // Handle axes data

                if (handler.ReadAxesInfo) // axis data is included in both.
                {
                    handler.OnBeforeAxes();
                    // Column tuples, to put them in order, we assign tupleIdx values recursively.
                    foreach (var d in pages)
                    {
                        if (d.Area.Top == 0)
                        {
                            int tupleIdx = d.Area.Left;
                            OnAxes(handler, ref tupleIdx, d.Top, Axes.Columns, colDimCount, colRealDimCount, axis0LevelNumbers,
                                0, Enumerable.Empty<NxPivotDimensionCell>());
                        }
                    }

                    // Row tuples.
                    foreach (var d in pages)
                    {
                        // Likewise, only pages in the left band give row tuples, starting at their
                        // Area.Top.
                        if (d.Area.Left == 0)
                        {
                            int tupleIdx = d.Area.Top;
                            OnAxes(handler, ref tupleIdx, d.Left, Axes.Rows, rowDimCount, rowRealDimCount, axis1LevelNumbers,
                                0, Enumerable.Empty<NxPivotDimensionCell>());
                        }
                    }

                    handler.OnAfterAxes();
                }

                if (handler.ReadCellData)
                {
                    // Cells (measures) are read in a straightforward way.
                    handler.OnBeforeCells();
                    // cellNo runs across all pages in page order and row by row within each page,
                    // while colIdx and rowIdx stay absolute positions for the format lookup.
                    int cellNo = 0;
                    foreach (var nxPage in pages)
                    {
                        int rowIdx = nxPage.Area.Top;
                        foreach (var row in nxPage.Data)
                        {
                            int colIdx = nxPage.Area.Left;
                            foreach (var cellVal in row.ToList())
                            {
                                // A cell with a NaN number is passed on as text only.
                                if (double.IsNaN(cellVal.Num))
                                {
                                    handler.OnCell(cellNo, cellVal.Text, null);
                                }
                                else
                                {
                                    // Column format by colIdx when measures are on columns, row
                                    // format by rowIdx when they are on rows, otherwise the
                                    // default; an index past the list gives null.
                                    string formatString = _colFmtStr != null ? (colIdx < _colFmtStr.Count ? _colFmtStr[colIdx] : null) : (_rowFmtStr != null ? (rowIdx < _rowFmtStr.Count ? _rowFmtStr[rowIdx] : null) : _defFmtStr);
                                    handler.OnCell(cellNo, cellVal.Num, formatString, null);
                                }

                                cellNo++;
                                colIdx++;
                            }

                            rowIdx++;
                        }
                    }

                    handler.OnAfterCells();
                }
            }

            handler.OnEnd();
        }

        private IEnumerable<int> FieldsToLevelNumbers(IEnumerable<Dimension> dims, IEnumerable<string> fields)
        {
            return dims.Zip(fields, (dim, fld) => (dim, fld))
                .Select(pair => FieldToLevelNumber(pair.dim, pair.fld));
        }

        /// <summary>
        /// Returns the LEVEL_NUMBER of the hierarchy level whose origin field equals field, or -1
        /// for a null field or when no level matches.
        /// </summary>
        int FieldToLevelNumber(Dimension dim, string field)
        {
            if (field == null)
            {
                return -1;
            }

            var foundLevel = _accessor.GetHierLevels(Connection, dim.UniqueName)
                .FirstOrDefault(l => l["QLIK_ORIGIN_FIELD"] == field);
            if (foundLevel != null)
            {
                return int.Parse(foundLevel["LEVEL_NUMBER"], CultureInfo.InvariantCulture);
            }

            return -1;
        }

        /// <summary>
        /// This is a depth first search through the axes using a NxPivotDimensionCell
        /// hierarchy holding all the axes data.
        /// </summary>
        private void OnAxes(QueryReaderHandler handler, ref int tupleIdx, IEnumerable<NxPivotDimensionCell> cells, Axes axis, int dimCount,
                            int repCount, int[] axisLevels, int depth, IEnumerable<NxPivotDimensionCell> outerCells)
        {
            // tupleIdx is passed by reference, so numbering continues across siblings and
            // recursion levels.
            foreach (var cell in cells)
            {
                var cells2 = outerCells.ConcatOne(cell);

                if (depth == dimCount - 1)
                {
                    // Padding is only added when the tuple has reached the last data depth.
                    if (repCount > dimCount)
                    {
                        // Pad the tuple with empty cells up to the number of dimensions on the axis.
                        cells2 = cells2.Concat(Enumerable.Repeat(new NxPivotDimensionCell() { Type = NxDimCellType.NX_DIM_CELL_EMPTY }, repCount - dimCount));
                    }

                    OnAxesTuple(handler, cells2, axis, axisLevels, tupleIdx);
                    tupleIdx += 1;
                }
                else if (cell.SubNodes.Any())
                {
                    OnAxes(handler, ref tupleIdx, cell.SubNodes, axis, dimCount, repCount, axisLevels, depth + 1, cells2);
                }
                else
                {
                    // A node that ends before the last depth is padded with default cells; with
                    // dimCount 2, a Year node with no subnodes at depth 0 gets one default cell
                    // appended.
                    cells2 = cells2.Concat(Enumerable.Repeat(new NxPivotDimensionCell(), dimCount - depth - 1));
                    OnAxesTuple(handler, cells2, axis, axisLevels, tupleIdx);
                    tupleIdx += 1;
                }
            }
        }


        /// <summary>
        /// Emits each member of one tuple in position order against the axis's dimension list. It
        /// reports special cells to the accessor, resolves level info, name, caption and alias, and
        /// records a measure's format string at tupleIdx.
        /// </summary>
        private void OnAxesTuple(QueryReaderHandler handler, IEnumerable<NxPivotDimensionCell> tuple, Axes axis, int[] axisLevels, int tupleIdx)
        {
            // output a single tuple
            var axInt = Axis.GetAxisPosition(axis);
            var dims = GetDimensions(axis);
            var tupleNo = 0;
            var fmtStrings = _colFmtStr ?? _rowFmtStr;
            foreach (var mem in tuple)
            {
                var dim = dims[tupleNo];

                var isSpecialCell = mem.Type == NxDimCellType.NX_DIM_CELL_EMPTY
                                    || mem.Type == NxDimCellType.NX_DIM_CELL_TOTAL
                                    || mem.Type == NxDimCellType.NX_DIM_CELL_NULL;

                if (isSpecialCell)
                {
                    _accessor.FoundSpecialCell(Connection, dim.UniqueName, mem.Type, mem.ElemNo);
                }

                var isMeasureDimension = dim.DimensionType == DimensionTypes.Measures;
                // Special cells and measures use level 0, as do positions whose level number is -1
                // or missing.
                var levelInt = isSpecialCell || isMeasureDimension ? 0 : (tupleNo < axisLevels.Length ? (axisLevels[tupleNo] > -1 ? axisLevels[tupleNo] : 0) : 0);
                var levelInfo = _accessor.GetLevelProps(Connection, dim.UniqueName, levelInt);
                var levelUn = levelInfo["LEVEL_UNIQUE_NAME"];
                var attrDt = isMeasureDimension ? (DataTypes)999 : Properties.Column.GetDataType(levelInfo["QLIK_LEVEL_DATATYPE"]);
                var hierUn = isMeasureDimension ? "[Measures]" : levelUn;
                var (memName, memCap) = GetMemberInfo(dim, mem, isSpecialCell, attrDt);

                memName = _accessor.FixMemberName(memName, hierUn);
                if (_aliases != null)
                {
                    memCap = _aliases.Resolve(memName, memCap, levelUn, null);
                }

                if (fmtStrings != null)
                {
                    if (_measFmtStrings.TryGetValue(memCap, out var fmtStr) && !fmtStr.IsNullOrEmpty())
                    {
                        // The list grows with nulls up to tupleIdx; for tupleIdx 3 and a list of
                        // one entry, nulls are added at 1 to 3 before index 3 is set.
                        while (tupleIdx >= fmtStrings.Count)
                        {
                            fmtStrings.Add(null);
                        }

                        fmtStrings[tupleIdx] = fmtStr;
                    }
                }

                handler.OnAxes(axInt, tupleNo, memName, memCap, levelUn, levelInt, GetDisplayInfo(mem), null);
                tupleNo++;
            }
        }

        (string memName, string memCap) GetMemberInfo(Dimension dim, NxPivotDimensionCell mem, bool isCustomCellTypeAll, DataTypes dt)
        {
            if (isCustomCellTypeAll)
            {
                var type = mem.Type;
                var name = mem.Text ?? DataAccessor.GetCellTypeCaption(type);
                return ($"XL3_CELLTYPE_{type}", name);
            }
            else
            {
                string memCap;
                string memName;
                switch (dt)
                {
                    case DataTypes.Numeric:
                        double val = mem.Value;
                        if (!double.IsNaN(val))
                        {
                            memName = DataTypeConversion.ToString(CultureInfo.InvariantCulture, val);
                            memCap = DataTypeConversion.ToString(_accessor.CurrentCulture, val);
                            break;
                        }
                        goto default;
                    case DataTypes.DateTime:
                        val = mem.Value;
                        if (!double.IsNaN(val))
                        {
                            // Date values are OLE Automation dates and are converted with
                            // DateTime.FromOADate.
                            var dat = DateTime.FromOADate(val);
                            memName = DataTypeConversion.ToString(CultureInfo.InvariantCulture, dat);
                            memCap = DataTypeConversion.ToString(_accessor.CurrentCulture, dat);
                            break;
                        }
                        goto default;
                    default:
                        var cap = mem.Text;
                        var nameProper = cap;
                        if (dim.DimensionType == DimensionTypes.Measures)
                        {
                            var metadata = _measuresMetadata.FirstOrDefault(m => m["MEASURE_CAPTION"] == cap);
                            if (metadata != null)
                                nameProper = metadata["MEASURE_NAME"];

                        }
                        memName = nameProper;
                        memCap = cap;
                        break;
                }
                _accessor.CheckNameAndCaption(ref memName, ref memCap);
                return (memName, memCap);
            }
        }

        /// <summary>
        /// A collapsible member counts as drilled and having children; one that is only expandable
        /// just has children.
        /// </summary>
        private MemberDisplayInfo GetDisplayInfo(NxPivotDimensionCell mem)
        {
            var info = MemberDisplayInfo.None;
            if (mem.CanCollapse)
                info |= MemberDisplayInfo.IsDrilled | MemberDisplayInfo.HasChildren;
            else if (mem.CanExpand)
                info |= MemberDisplayInfo.HasChildren;
            return info;
        }

        /// <summary>
        /// When repCount equals the axis dimension count, as ReadAll passes it, the two loops
        /// together emit every axis dimension once in order.
        /// </summary>
        private void OnAxesInfo(QueryReaderHandler handler, Axes axis, int maxCount, int repCount)
        {
            int axInt = Axis.GetAxisPosition(axis);
            var dims = GetDimensions(axis);
            for (int i = 0; i < dims.Count && i < maxCount; i++)
                handler.OnAxesInfo(axInt, dims[i].UniqueName, null);
            for (int i = maxCount; i < repCount; i++)
                handler.OnAxesInfo(axInt, dims[i].UniqueName, null);
        }

        /// <summary>
        /// The null placeholder keeps fields aligned with dimension positions: fields [Product,
        /// Date] with measures at 1 become [Product, null, Date].
        /// </summary>
        private List<string> GetResultFields()
        {
            var fields = DataAccessor.GetResultFields(_tbl.Layout.HyperCube);

            if (_measHierIndex > -1)
                fields.Insert(_measHierIndex, null);

            return fields;
        }

        /// <summary>
        /// Requests pages covering the whole hypercube size from the "/qHyperCubeDef" path of the
        /// pivot.
        /// </summary>
        private IEnumerable<NxPivotPage> GetData()
        {
            // Get the entire data set in pages.
            var pages = DataAccessor.GetPages(_tbl.Layout.HyperCube.Size);

            return _tbl.GetHyperCubePivotData("/qHyperCubeDef", pages);
        }
        #endregion
    }
}
