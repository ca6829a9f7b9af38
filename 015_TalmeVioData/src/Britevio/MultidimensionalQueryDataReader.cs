/*
 * Reads a multidimensional query result, where each data row holds row-header cells, then optional
 * column-header cells, then one value per measure, and replays it to a QueryReaderHandler as axis
 * info, axis members and cells. ReadAll builds per-hierarchy layout for both axes and an index
 * from column-header tuples to blocks of output columns. It then emits the hierarchy names of each
 * axis, loads hierarchy members for member properties, and emits column members, row members and
 * finally cells. Consecutive data rows with equal row-header values collapse into one output row,
 * and row groups whose members cannot be resolved are recorded during row-axis output so that cell
 * output skips them. ReadColumnMembers reuses the row-axis path to emit members only, on axis 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Collections;
using TalmeVio.Data.Access;
using TalmeVio.Data.Alias;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.MultidimensionalQuery;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Data.Britevio;

/// <summary>
/// Per-read state (_query, _data, _handler, _resultHierarchies, _supressedRows) is overwritten at
/// the start of each public read call, so one instance serves one read at a time.
/// </summary>
internal class MultidimensionalQueryDataReader : QueryDataReader
{
    /// <summary>
    /// Layout of one hierarchy placed on an axis: the hierarchy's metadata, the consecutive query
    /// fields it consumed, and the matching slice of result headers, with their types and format
    /// strings.
    /// </summary>
    private class AxisHierInfo
    {
        internal Dimension dimension;
        internal Dictionary<string, string> hierMeta;
        /// <summary>
        /// Consecutive query fields grouped under this hierarchy; its length is also how many
        /// header cells of a data row belong to this hierarchy.
        /// </summary>
        internal SelectField[] queryFields;
        internal QueryDataSelectFieldHeader[] resultFields;
        /// <summary>
        /// Raw data-type codes of the result fields, used by ConvertObject before values are
        /// converted to hierarchy members.
        /// </summary>
        internal string[] incDataTypes;
        internal DataTypes[] dataTypes;
        internal string[] formatStrings;
        /// <summary>
        /// Level unique names in hierarchy order, indexed by the level number that member-info
        /// methods return.
        /// </summary>
        internal string[] levels;
        /// <summary>
        /// Loaded only for parent-child or user hierarchies and null for the rest; GetDisplayInfo
        /// dereferences it, so only those branches may reach it.
        /// </summary>
        internal HierarchyMembers hierMems;
        internal HashSet<string> drilledMembers;
    }

    private Report _rep;
    /// <summary>
    /// Indexed [query axis][dimension ordinal]; each entry is either a
    /// "&lt;hierarchy&gt;.[PARENT_UNIQUE_NAME]" property name or null when that property was not
    /// requested.
    /// </summary>
    private string[][] _memProps;
    /// <summary>
    /// Same shape as _resultHierarchies, filled by PopulateHierMems; an entry is non-null only
    /// where _memProps requests PARENT_UNIQUE_NAME.
    /// </summary>
    private HierarchyMembers[][] _hierMems;

    private Query _query;
    private QueryData<QueryDataCell> _data;
    private QueryReaderHandler _handler;

    /// <summary>
    /// Hierarchy unique names per output axis, in emit order, appended by OutputAxisInfo.
    /// </summary>
    private List<List<string>> _resultHierarchies;
    /// <summary>
    /// Indexes of row-header groups whose members resolved to null; these groups are counted but
    /// never emitted as cell rows.
    /// </summary>
    private HashSet<int> _supressedRows;
    /// <summary>
    /// Counts rows actually emitted, so that a suppressed group leaves no gap in the flat cell
    /// indexes.
    /// </summary>
    private int _outputRowIdx;

    public MultidimensionalQueryDataReader(BritevioDataAccessor accessor, Report rep) : base(accessor, rep.Connection)
    {
        _rep = rep;

        // Member-property names depend only on the report axes, so they are computed once here
        // rather than per read.
        InitMemberProps();
    }

    /// <summary>
    /// A null cell becomes a fixed marker string so that header comparisons treat it as a value of
    /// its own rather than matching a null entry in an array.
    /// </summary>
    private static string GetCellValue(QueryDataCell cell)
    {
        if (cell == null)
            return "XL3_NULL_CELL_VALUE";

        return cell.value;
    }

    /// <summary>
    /// Copies count consecutive cell values starting at from into a new array; the caller must
    /// ensure the row holds at least from + count cells.
    /// </summary>
    private static string[] GetCellStrings(QueryDataCell[] cell, int from, int count)
    {
        var ret = new string[count];
        for (int c = 0; c < count; c++)
            ret[c] = GetCellValue(cell[from + c]);

        return ret;
    }

    public void ReadAll(Query query, QueryData<QueryDataCell> data, QueryReaderHandler handler)
    {
        _query = query;
        _data = data;
        _handler = handler;

        _supressedRows = new HashSet<int>();
        _resultHierarchies = new List<List<string>>();

        // Measures hierarchy unique name and its first level, used for every measure member
        // emitted on the column axis.
        var measuresHierarchyUn = _accessor.GetCubeProp(_conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");
        var defaultLevelUniqueName = _accessor.GetLevelProp(_conn, measuresHierarchyUn, 0, "LEVEL_UNIQUE_NAME");
        // Measures count as part of the column axis only when the measures dimension sits on one
        // of the query axes.
        bool query_has_measures = Axis.QueryAxes.Contains(_rep.MeasuresDimension.Dimensions.Axis.ID);

        GatherQueryLayoutInfo(query, data, out var colInfos, out var rowInfos);

        // Column axis hierarchies:
        var columnHiers = colInfos.Select(r => r.hierMeta["HIERARCHY_UNIQUE_NAME"]).ToArray();

        var rowHiers = rowInfos.Select(r => r.hierMeta["HIERARCHY_UNIQUE_NAME"]).ToArray();

        // Each data row begins with this many row-header cells; column-header cells follow them.
        var memberRowKeysCount = data.rowHeaders.Length;

        // Measure values start right after all header cells; for example 2 row headers and 1
        // column header put the measures of a 5-cell row at indexes 3 and 4.
        int headerColumnCount = memberRowKeysCount + (data.colHeaders != null ? data.colHeaders.Length : 0);

        // Produces the map from column-header tuple to block index, plus any subtotal tuples found
        // only in the data, which get indexes after the header tuples.
        GetTupleIndexLookup(data, colInfos, memberRowKeysCount,
            out var tupleIndexLookup, out var columnSubtotalTuples);

        // -1 is placeholder for a missing tuple, replaced with nulls on each row, one for each measure
        int numMeasures = data.measureHeaders.Length;
        // Without pivot column headers there is a single block. Otherwise each tuple owns
        // numMeasures adjacent output columns; for example 3 tuples and 2 measures give 6 columns
        // per row.
        int numTuples = (tupleIndexLookup?.Count ?? 1);
        int outputColumnCount = data.measureHeaders.Length * numTuples;

        handler.OnBegin();
        {
            if (handler.ReadAxesInfo)
                handler.OnBeforeAxesInfo();

            // The measures hierarchy is appended last because, on the column axis, each measure
            // member is emitted after the column hierarchy members of its tuple.
            string[] allColumnHiers = columnHiers;

            if (query_has_measures)
            {
                // Extra header in the column axis for the measures
                allColumnHiers = allColumnHiers.ConcatOne(measuresHierarchyUn).ToArray();
            }

            // Axis names are recorded in _resultHierarchies even when the handler skips axes info,
            // because PopulateHierMems needs them.
            OutputAxisInfo(allColumnHiers, 0, handler.ReadAxesInfo);
            OutputAxisInfo(rowHiers, 1, handler.ReadAxesInfo);

            if (handler.ReadAxesInfo)
                handler.OnAfterAxesInfo();
        }


        // Loads the hierarchy members needed for PARENT_UNIQUE_NAME properties; it must run after
        // OutputAxisInfo filled _resultHierarchies and before any member is emitted.
        AfterAxesInfo();

        {
            if (handler.ReadAxes)
            {
                handler.OnBeforeAxes();

                var allAliases = _accessor.Aliases;
                // Member captions are aliased only when the connection has a non-empty by-level
                // alias set for the members schema; otherwise captions stay as returned.
                SchemaAliasByLevel memberAliases =
                    allAliases.TryGetAliases(_conn, Schemas.Members, out var memberSchemaAlias) &&
                        memberSchemaAlias.HasAliases
                    ? memberSchemaAlias as SchemaAliasByLevel
                    : null;

                // Without pivot column headers the column axis holds only measures, one
                // single-member tuple per measure.
                if (data.footer?.pivotColumnHeaders == null)
                {
                    if (query_has_measures)
                    {
                        for (int m = 0; m < _data.measureHeaders.Length; m++)
                        {
                            var measureHeader = _data.measureHeaders[m];
                            // An explicit measure unique name in the query wins; otherwise one is
                            // built from the result label within the measures hierarchy.
                            string un = _query.measures[m].UniqueName ?? _accessor.FixMemberName(measureHeader.label, measuresHierarchyUn);
                            string caption = measureHeader.label;
                            PropertyCollection props = GetMemberProperties(0, 0, un);

                            if (memberAliases != null)
                            {
                                caption = memberAliases.Resolve(un, caption, defaultLevelUniqueName, null);
                            }

                            _handler.OnAxes(0, 0, un, caption, defaultLevelUniqueName, 0,
                                MemberDisplayInfo.None, props);
                        }
                    }
                }
                else
                {
                    // Header tuples first, then subtotal tuples, the same order in which
                    // GetTupleIndexLookup assigned indexes, so the k-th emitted tuple lines up
                    // with output column block k.
                    var tuples = data.footer.pivotColumnHeaderTexts.Concat(columnSubtotalTuples);
                    foreach (var tuple in tuples)
                    {
                        // Tuple-major, measure-minor order matches the cell layout columns_start =
                        // tupleIdx * numMeasures + m used when filling rows.
                        for (int m = 0; m < _data.measureHeaders.Length; m++)
                        {
                            var measureHeader = _data.measureHeaders[m];
                            string un = _query.measures[m].UniqueName ?? _accessor.FixMemberName(measureHeader.label, measuresHierarchyUn);
                            // Position within the emitted tuple; it doubles as the dimension
                            // ordinal for member-property lookup, matching the order of
                            // allColumnHiers.
                            int rowIdx = 0;

                            foreach (var (uniqueName, caption, levelUniqueName, parentChildLevelNum, memberDisplayInfo) in
                                     GetMemberInfos(colInfos, tuple, memberAliases))
                            {
                                PropertyCollection props = GetMemberProperties(0, rowIdx, uniqueName);

                                _handler.OnAxes(0, rowIdx, uniqueName, caption, levelUniqueName,
                                    parentChildLevelNum, memberDisplayInfo, props);
                                rowIdx++;
                            }

                            if (query_has_measures)
                            {
                                var caption = measureHeader.label;
                                PropertyCollection props = GetMemberProperties(0, rowIdx, un);

                                if (memberAliases != null)
                                {
                                    caption = memberAliases.Resolve(un, caption, defaultLevelUniqueName, null);
                                }

                                _handler.OnAxes(0, rowIdx, un, caption, defaultLevelUniqueName, 0,
                                    MemberDisplayInfo.None, props);
                            }
                        }
                    }
                }

                /* Row axis */

                OutputRowAxisMembers(rowInfos, 1);

                handler.OnAfterAxes();
            }

            if (handler.ReadCellData)
            {
                handler.OnBeforeCells();

                // One data type per measure; OutputRow picks the type of column c by c modulo the
                // measure count.
                var outputDataTypes = data.measureHeaders.Select(m => BritevioDataAccessor.BritevioDataTypeToDataType(m.dataType)).ToArray();

                object[] outputRow = new object[outputColumnCount];
                int currRowIdx = 0;
                string[] currRow = new string[data.rowHeaders.Length];

                // Starting from the first row's header values makes that row compare equal, so no
                // empty row is emitted before it.
                if (data.data.Length > 0)
                    currRow = GetCellStrings(data.data[0], 0, currRow.Length);

                var currCol = new string[data.colHeaders?.Length ?? 0];

                // Rows are grouped only while adjacent, so the data must arrive ordered by row
                // headers; a repeated header set that is not adjacent becomes a new output row.
                foreach (var qrow in data.data)
                {
                    bool equal = true;

                    for (int i = 0; i < currRow.Length; i++)
                    {
                        if (currRow[i] != GetCellValue(qrow[i]))
                        {
                            equal = false;
                            break;
                        }
                    }

                    // A change of row headers closes the current row. currRowIdx advances for
                    // every group, suppressed or not, so it stays in step with the group numbering
                    // of OutputRowAxisMembers.
                    if (!equal)
                    {
                        OutputRow(currRowIdx, outputColumnCount, outputRow, outputDataTypes);

                        outputRow = new object[outputColumnCount];
                        currRow = GetCellStrings(qrow, 0, currRow.Length);
                        currRowIdx++;
                    }

                    currCol = GetCellStrings(qrow, memberRowKeysCount, currCol.Length);

                    int tupleIdx;

                    if (tupleIndexLookup == null)
                        tupleIdx = 0;
                    else if (tupleIndexLookup.TryGetValue(currCol, out tupleIdx) == false)
                        tupleIdx = -1;

                    if (tupleIdx != -1)
                    {
                        // For example with 2 measures, tuple index 3 writes measures into output
                        // columns 6 and 7.
                        int columns_start = tupleIdx * numMeasures;

                        for (int i = headerColumnCount; i < qrow.Length; i++)
                        {
                            int measureIdx = i - headerColumnCount;
                            var value = qrow[i];
                            var converted = ConvertObject(_data.measureHeaders[measureIdx].dataType,
                                value != null ? value.value : null);
                            outputRow[columns_start + measureIdx] = converted;
                        }
                    }
                }

                // The last group is never closed by a header change inside the loop, so it is
                // flushed here.
                OutputRow(currRowIdx, outputColumnCount, outputRow, outputDataTypes);

                handler.OnAfterCells();
            }

            handler.OnEnd();
        }
    }

    private void AfterAxesInfo()
    {
        PopulateHierMems();
    }

    /// <summary>
    /// Builds the column tuple index only when the result has pivot column headers. Tuples from the
    /// data are matched against the header tuples through ArrayEqualityComparer, so arrays rebuilt
    /// from data rows can find them.
    /// </summary>
    private static void GetTupleIndexLookup(QueryData<QueryDataCell> data, AxisHierInfo[] colInfos, int firstColKeyIndex,
        out Dictionary<string[], int> tupleIndexLookup, out List<string[]> columnSubtotalTuples)
    {
        tupleIndexLookup = data.footer?.pivotColumnHeaders == null ? null :
            data.footer?.pivotColumnHeaderTexts.Select((tup, idx) => (tup, idx))
                .ToDictionary(t => t.tup, t => t.idx, new ArrayEqualityComparer<string[], string>());

        columnSubtotalTuples = new List<string[]>();

        if (tupleIndexLookup != null)
        {
            // If there are user hierarchies with more than one field, then these can cause column or row
            // subtotal tuples.  We need to recreate and index these here.
            var hasSubTotals = colInfos.Any(ci => ci.dimension.IsUser && ci.resultFields.Length > 1);

            if (hasSubTotals)
            {
                var currCol = new string[data.colHeaders?.Length ?? 0];

                foreach (var qrow in data.data)
                {
                    currCol = GetCellStrings(qrow, firstColKeyIndex, currCol.Length);

                    if (tupleIndexLookup.ContainsKey(currCol) == false)
                    {
                        columnSubtotalTuples.Add(currCol);
                        // The count is read before the insert, so the new tuple gets the next free
                        // index; with 4 header tuples (0 to 3), the first unseen key gets 4, the
                        // next 5.
                        tupleIndexLookup[currCol] = tupleIndexLookup.Count;
                    }
                }
            }
        }
    }

    public void ReadColumnMembers(Query query, QueryData<QueryDataCell> data, QueryReaderHandler handler)
    {
        // This is used for any drilldown inside cells, so the column ordering should reflect the row
        // layout, not the column layout (we only get the tree of the rectangular area on the layout)

        _query = query;
        _data = data;
        _handler = handler;
        _supressedRows = new HashSet<int>();
        _resultHierarchies = new List<List<string>>();

        // Only rowInfos are used here; colInfos is computed and ignored.
        GatherQueryLayoutInfo(query, data, out var colInfos, out var rowInfos);

        // Column axis hierarchies:
        var rowHiers = rowInfos.Select(r => r.hierMeta["HIERARCHY_UNIQUE_NAME"]).ToArray();


        /* First we output the axis info (the hierarchy names) */

        handler.OnBegin();
        {
            if (handler.ReadAxesInfo)
            {
                handler.OnBeforeAxesInfo();

                // Row hierarchies are emitted as axis 0, so members and member properties below
                // are looked up on axis 0.
                OutputAxisInfo(rowHiers, 0, true);

                handler.OnAfterAxesInfo();
            }
        }

        /* Then the column axis members */

        /*
            The query results here contain a row for each tree, so we need to keep track of the tuples for
            each row header index that we have already seen, so only when a new tuple is found do we 
            output it.

            For row header 0 that tuple is just ["Everything"], for row-header 1 it might be
            ["Russia"], or ["San Francisco"], but for row-header 2 there could be tuples like:
            ["Russia","December"] and also ["Russia","Subtotal"].  When we start getting results for
            Russia we will output:
            Row-Header(0) = ["Russia"]
            Row-Header(1) = ["December"] (* inc parent_unique_name)
            Row-Header(1) = ["Subtotal"] (* inc parent_unique_name)
            
            Then for San Francisco we will output:
            Row-Header(0) = ["San Francisco"]
            But also need to ensure [Subtotal] and [December] are output again, since Russia is no longer
            the current parent.

            ** This assumes that the data can be strictly collapsed with the row header indexes.
         */

        if (handler.ReadAxes)
        {
            handler.OnBeforeAxes();

            // Emits distinct row-header tuples on axis 0 using the same grouping and suppression
            // as ReadAll.
            OutputRowAxisMembers(rowInfos, 0);

            handler.OnAfterAxes();
        }

        /* Cells aren't outputted, since we are only doing this to get column member captions */

        if (handler.ReadCellData)
        {
            handler.OnBeforeCells();
            handler.OnAfterCells();
        }

        handler.OnEnd();
    }

    /// <summary>
    /// Maps each query field on the columns and rows to its hierarchy, then slices the result
    /// headers per hierarchy.
    /// </summary>
    private void GatherQueryLayoutInfo(Query query, QueryData<QueryDataCell> data,
        out AxisHierInfo[] colInfos, out AxisHierInfo[] rowInfos)
    {
        /* Gather all the columns, also raw columns so we can look up the table and column names missing in
           the container result.  Tables and columns are grouped indexed by their query-name. */

        var allColumns = _accessor.GetTables(_conn, false)
            .SelectMany(tbl => _accessor.GetTableColumns(_conn, tbl["XL3_TABLE_NAME"], true),
                (tbl, col) => col).ToDictionary(col => col["XL3_TABLE_AND_COLUMN_QUERY_NAME"], col => col);

        // All hierarchies indexed by table and column name
        var hiersByTableAndColumn = _accessor.GetHierarchies(_conn);

        // Get axis hiers as pairs of hierarchy and fields in the query
        var colHiers = GetAxisHiers(query.columns, allColumns, hiersByTableAndColumn);
        var rowHiers = GetAxisHiers(query.rows, allColumns, hiersByTableAndColumn);

        colInfos = GetAxisInfo(Axes.Columns, colHiers, data.colHeaders);
        rowInfos = GetAxisInfo(Axes.Rows, rowHiers, data.rowHeaders);
    }

    /// <summary>
    /// Groups consecutive query fields that belong to one hierarchy and pairs each group with that
    /// hierarchy's metadata. The index i is advanced inside the loop to consume the grouped fields,
    /// so every field lands in exactly one group.
    /// </summary>
    private (Dictionary<string, string>, SelectField[])[] GetAxisHiers(SelectField[] axisFields,
        Dictionary<string, Dictionary<string, string>> allColumns,
        List<Dictionary<string, string>> hiers)
    {
        var ret = new List<(Dictionary<string, string>, SelectField[])>();

        for (int i = 0; i < axisFields.Length; i++)
        {
            var col = axisFields[i];

            Dictionary<string, string> hier;
            SelectField[] fields;

            if (col.hierarchyUniqueName != null)
            {
                // Is hierarchy type.  Look up hierarchy and its alias in the list of hields.  
                // Origin attribute hierarchies take two fields (aliasname, columnname), but user hierarchies
                // can take any number.
                hier = _accessor.GetHierProps(_conn, col.hierarchyUniqueName);
                var origin = _accessor.GetHierOrigin(hier);

                var thisAxisFields = new List<SelectField>();

                thisAxisFields.Add(col);

                var prevAxField = col;

                // A parent-child group extends only when it starts at level 0 and each following
                // field of the same hierarchy is exactly one level deeper; for example levels 0,
                // 1, 2 group together, while 0, 2 stop after 0.
                if (origin.IsParentChild)
                {
                    if(prevAxField != null)
                        if(prevAxField.hierarchy?.level==0)
                        // Parent child, can have just a single field, but can be followed by fields of the next levels
                            while (i + 1 < axisFields.Length
                                 && axisFields[i + 1].hierarchyUniqueName == prevAxField.hierarchyUniqueName
                                 && axisFields[i + 1].hierarchy.level == prevAxField.hierarchy.level + 1)
                            {
                                thisAxisFields.Add(axisFields[i + 1]);
                                ++i;
                                prevAxField = axisFields[i];
                            }
                }
                else if (origin.IsUser)
                {
                    // More than one field can follow
                    while (i + 1 < axisFields.Length
                        && axisFields[i + 1].hierarchyUniqueName == prevAxField.hierarchyUniqueName)
                    {
                        thisAxisFields.Add(axisFields[i + 1]);
                        ++i;
                        prevAxField = axisFields[i];
                    }
                }

                fields = thisAxisFields.ToArray();
            }
            else if (col.field != null)
            {
                // The dictionary indexer throws if the field's query name is unknown; a
                // field-based hierarchy is then found by its table and column name.
                var colMd = allColumns[col.field];
                var tblName = colMd["XL3_TABLE_NAME"];
                var colName = colMd["XL3_COLUMN_NAME"];

                hier = hiers.FirstOrDefault(h =>
                    h["INC_TABLENAME"] == tblName && h["INC_COLUMNNAME"] == colName);

                // Fields for this hier are just this one field
                fields = new[] { col };

                if (hier == null)
                    throw new TalmeVio.Data.Access.DataException("Could not find hierarchy for " + col.field);
            }
            else
            {
                // A formula field is matched to the hierarchy whose INC_EXPRESSION equals the
                // formula text exactly.
                hier = hiers.FirstOrDefault(h =>
                    h["INC_EXPRESSION"] == col.formula);

                // Fields for this hier are just this one field
                fields = new[] { col };

                if (hier == null)
                    throw new TalmeVio.Data.Access.DataException("Could not find hierarchy for " + col.formula);
            }

            ret.Add((hier, fields));
        }

        return ret.ToArray();
    }

    /// <summary>
    /// Walks hierarchies in axis order and hands each one the next run of result headers, as many
    /// as its query fields. For example groups of 1, 3 and 1 fields take headers [0], [1..3] and
    /// [4].
    /// </summary>
    private AxisHierInfo[]
        GetAxisInfo(Axes axis, (Dictionary<string, string>, SelectField[])[] hierFields,
            QueryDataSelectFieldHeader[] fields)
    {
        if (hierFields.Length == 0)
            return Array.Empty<AxisHierInfo>();

        int xhrFieldIdx = 0;
        var ret = new List<AxisHierInfo>();
        // For a TupleQuery, drill state is read from its original query rather than from the tuple
        // query itself.
        var originalQuery = (_rep as TupleQuery<string>)?.OriginalQuery ?? _rep;
        var hierarchyMembers = originalQuery.Axes[axis];

        foreach (var axField in hierFields)
        {
            var hier = axField.Item1;
            var axisFields = axField.Item2;

            var hierUn = hier["HIERARCHY_UNIQUE_NAME"];

            var levels = _accessor.GetHierLevelsOrdered(_conn, hierUn).Select(lvl => lvl["LEVEL_UNIQUE_NAME"]).ToArray();

            var resultFields = fields.Skip(xhrFieldIdx).Take(axisFields.Length).ToArray();

            var dataTypes = resultFields.Select(x => BritevioDataAccessor.BritevioDataTypeToDataType(x.dataType)).ToArray();

            var formatStrings = resultFields.Select(x => BritevioDataAccessor.GetMemberNameFormatString(x.dataType)).ToArray();

            var hierOrigin = _accessor.GetHierOrigin(hier);

            // Member trees are loaded only for parent-child or user hierarchies, the two kinds
            // whose member info goes through GetDisplayInfo.
            var hierMems = hierOrigin.IsParentChild | hierOrigin.IsUser
                ? _accessor.GetHierarchyMembers(_conn, hierUn, true)
                : null;

            var drilledMembers = hierMems != null
                ? originalQuery.FindDimension(hierUn).GetDistinctDrilledMembers(originalQuery.DrillMode).Select(dm => dm.UniqueName).ToHashSet()
                : null;

            Dimension dim = null;

            var hasDim = _rep.TryFindDimension(hier["HIERARCHY_UNIQUE_NAME"], out dim);

            var ai = new AxisHierInfo
            {
                dimension = dim,
                hierMeta = hier,
                queryFields = axisFields,
                resultFields = resultFields,
                incDataTypes = resultFields.Select(rf => rf.dataType).ToArray(),
                dataTypes = dataTypes,
                formatStrings = formatStrings,
                levels = levels,
                hierMems = hierMems,
                drilledMembers = drilledMembers
            };

            ret.Add(ai);

            xhrFieldIdx += resultFields.Length;
        }

        return ret.ToArray();
    }

    /// <summary>
    /// Emits one row-axis tuple per group of adjacent data rows with equal row-header values, and
    /// records in _supressedRows the groups whose members cannot be resolved.
    /// </summary>
    private void OutputRowAxisMembers(AxisHierInfo[] rowInfos, int outputAxisNumber)
    {
        var allAliases = _accessor.Aliases;
        SchemaAliasByLevel memberAliases =
            allAliases.TryGetAliases(_conn, Schemas.Members, out var memberSchemaAlias) &&
                memberSchemaAlias.HasAliases
            ? memberSchemaAlias as SchemaAliasByLevel
            : null;

        // A placeholder that no cell is expected to equal, so the first data row always starts a
        // new group.
        string[] prev = Enumerable.Repeat("__xl3_dummy__", _data.rowHeaders.Length).ToArray();
        int rowIdx = 0;

        foreach (var qrow in _data.data)
        {
            bool equal = true;

            for (int i = 0; i < prev.Length; i++)
            {
                if (prev[i] != GetCellValue(qrow[i]))
                {
                    equal = false;
                    break;
                }
            }

            if (!equal)
            {
                prev = GetCellStrings(qrow, 0, prev.Length);

                var infos = GetMemberInfos(rowInfos, prev, memberAliases).ToArray();

                // One unresolved hierarchy suppresses the whole tuple, so the axis and the cell
                // rows both skip this group while rowIdx still advances.
                if (infos.Any(m => m.uniqueName == null))
                {
                    /* A null is output if the hierarchy being replaced is not at the level of the subtotal,
                       so that the subtotal does not appear in the hierarchy. Ignore these rows here. */

                    _supressedRows.Add(rowIdx);
                }
                else
                {
                    int i = 0;

                    foreach (var (uniqueName, caption, levelUniqueName, parentChildLevelNum, memberDisplayInfo) in
                             infos)
                    {
                        PropertyCollection props = GetMemberProperties(outputAxisNumber, i, uniqueName);

                        _handler.OnAxes(outputAxisNumber, i, uniqueName, caption, levelUniqueName,
                            parentChildLevelNum, memberDisplayInfo, props);

                        i++;
                    }
                }

                rowIdx++;
            }
        }
    }

    /// <summary>
    /// Lazily yields one member per hierarchy, reading header values from members in the same order
    /// that GetAxisInfo sliced them; memberPos advances by each hierarchy's query-field count.
    /// </summary>
    private IEnumerable<(string uniqueName, string caption, string levelUniqueName, int parentChildLevelNum,
        MemberDisplayInfo memberDisplayInfo)> GetMemberInfos(AxisHierInfo[] axInfos, string[] members,
            SchemaAliasByLevel aliases)
    {
        int memberPos = 0;

        for (int i = 0; i < axInfos.Length; i++)
        {
            var info = axInfos[i];

            string un, cap;
            int pcl;
            MemberDisplayInfo mdi;

            if (info.dimension.IsParentChild)
            {
                (un, cap, pcl, mdi) = GetParentChildHierMemberInfo(info, members, memberPos, info.queryFields.Length);
            }
            else if (!info.dimension.IsUser)
            {
                // Attribute hierarchies only ever output a value at their level
                (un, cap, pcl, mdi) = GetAttrHierMemberInfo(info, members[memberPos]);

            }
            else
            {
                // Get the members for each part of the user hierarchy - we just join them up with _
                (un, cap, pcl, mdi) = GetUserHierMemberInfo(info, members, memberPos, info.queryFields.Length);
            }

            // A level number of -1 signals an unresolved member and gets no level name.
            string levelUn = pcl == -1 ? null : info.levels[pcl];

            if (aliases != null)
            {
                cap = aliases.Resolve(un, cap, levelUn, null);
            }

            yield return (un, cap, levelUn, pcl, mdi);

            memberPos += info.queryFields.Length;
        }
    }

    /// <summary>
    /// Counts the leading header values usable as level keys, then builds the member. A null
    /// followed by any later value returns an unresolved member; trailing nulls mark a subtotal.
    /// For example ["A","B",null] gives two keys and a subtotal, ["A",null,"C"] is unresolved, and
    /// ["A",NullCell,"X"] stops at one key.
    /// </summary>
    private (string, string, int, MemberDisplayInfo) GetParentChildHierMemberInfo(AxisHierInfo info, string[] members, int startIdx, int lvlCount)
    {
        int digitCount = 0;
        bool isSubTotal = false;

        for (int l = 0; l < lvlCount; l++)
        {
            int idx = startIdx + l;

            if (members[idx] == null)
            {
                // move on until we find a non-null
                for (l++; l < lvlCount; l++)
                {
                    idx = startIdx + l;

                    if (members[idx] != null)
                    {
                        return (null, null, -1, MemberDisplayInfo.None);
                    }
                }

                isSubTotal = true;
                break;
            }

            // No point expanding further if we find a xl3_null_cell_value
            if (members[idx] == (BritevioDataAccessor.NullCell))
            {
                break;
            }

            digitCount++;
        }

        // Create attribute member
        string dimUn = info.dimension.UniqueName;

        // Keys are converted with the raw types of their positions, so key i uses incDataTypes[i].
        var objValues = members.Skip(startIdx).Take(digitCount)
            .Select((str, i) => ConvertObject(info.incDataTypes[i], str)).ToArray();

        if (objValues.Length == 0)
        {
            return (null, null, -1, MemberDisplayInfo.None);
        }

        (var un, var cap, var levelUn, var lvl, var key) =
            _accessor.CreateHierarchyMember(dimUn, info.incDataTypes, info.dataTypes,
                objValues, null);

        if (isSubTotal)
        {
            // A subtotal maps to the parent's data member; if the hierarchy has no such member,
            // the row is treated as unresolved and suppressed.
            un = un + ".DataMember";

            if (!info.hierMems.memberLookupByKey.ContainsKey(un))
            {
                return (null, null, -1, MemberDisplayInfo.None);
            }
        }

        // Determine display flags based on whether this member has children (look them up in HierarchyMembers,
        // and whether this member is flagged as drilled in the report.
        var mdi = GetDisplayInfo(info, un);

        return (un, cap, lvl, mdi);
    }

    /// <summary>
    /// Uses the header values up to the first null-cell marker as keys of a user-hierarchy member;
    /// for example ["X","Y",NullCell] yields a member from two keys. With no usable key the member
    /// is unresolved.
    /// </summary>
    private (string, string, int, MemberDisplayInfo) GetUserHierMemberInfo(AxisHierInfo info, string[] members, int startIdx, int lvlCount)
    {
        string dimUn = info.dimension.UniqueName;

        var objValues = members.Skip(startIdx).Take(lvlCount).TakeWhile(str => str != (BritevioDataAccessor.NullCell))
            .Select((str, i) => ConvertObject(info.incDataTypes[i], str)).ToArray();

        if (objValues.Length == 0)
        {
            return (null, null, -1, MemberDisplayInfo.None);
        }

        string endOfRowIndicator = BritevioDataAccessor.GetEndOfRowIndicator(info.dimension.IsUser);

        (var un, var cap, var _, var lvl, var key) = _accessor.CreateHierarchyMember(dimUn, info.incDataTypes,
            info.dataTypes, objValues, endOfRowIndicator);

        var mdi = GetDisplayInfo(info, un);

        return (un, cap, lvl, mdi);
    }

    /// <summary>
    /// Throws when the member is not in the loaded tree. IsDrilled is set only together with
    /// HasChildren, and only for members that the report lists as drilled.
    /// </summary>
    private static MemberDisplayInfo GetDisplayInfo(AxisHierInfo info, string un)
    {
        if (!info.hierMems.memberLookupByKey.TryGetValue(un, out var member))
            throw new ArgumentException($"Could not find {un} in {info.dimension.UniqueName}.");

        var mdi = (member.children?.Count ?? 0) > 0 ? MemberDisplayInfo.HasChildren : MemberDisplayInfo.None;

        if (mdi.HasFlag(MemberDisplayInfo.HasChildren))
        {
            if (info.drilledMembers.Contains(un))
                mdi |= MemberDisplayInfo.IsDrilled;
        }

        return mdi;
    }

    /// <summary>
    /// An attribute hierarchy reads exactly one header value; the null-cell marker maps to the
    /// dimension's total member captioned "Subtotal" at level 0.
    /// </summary>
    private (string, string, int, MemberDisplayInfo) GetAttrHierMemberInfo(AxisHierInfo info, string str)
    {
        string dimUn = info.dimension.UniqueName;

        if (str == (BritevioDataAccessor.NullCell))
        {
            return (BritevioDataAccessor.GetTotalMemberUniqueName(dimUn), "Subtotal", 0,
                MemberDisplayInfo.None);
        }
        else
        {
            // Attribute hierarchies always have a single field:

            var val = ConvertObject(info.incDataTypes[0], str);
            string un = BritevioDataAccessor.GetMemberUniqueNamePart(info.dataTypes[0], val, info.formatStrings[0]);
            string uniqueName = BritevioDataAccessor.GetMemberUniqueName(dimUn, un);
            string caption = _accessor.GetMemberCaptionPart(info.dataTypes[0], val);
            int parentChildLevelNum = 0;
            MemberDisplayInfo memberDisplayInfo = MemberDisplayInfo.None;

            return (uniqueName, caption, parentChildLevelNum, memberDisplayInfo);
        }
    }

    /// <summary>
    /// Records each hierarchy name under its axis, growing the outer list as needed so axis 1 can
    /// be written before axis 0 exists. The handler is told only when it reads axes info.
    /// </summary>
    private void OutputAxisInfo(string[] hiers, int axis, bool readAxesInfo)
    {
        for (int dimOrd = 0; dimOrd < hiers.Length; dimOrd++)
        {
            string un = hiers[dimOrd];

            while (_resultHierarchies.Count <= axis)
            {
                _resultHierarchies.Add(new List<string>());
            }

            _resultHierarchies[axis].Add(un);

            if (readAxesInfo)
            {
                // Member properties for this axis dimension - included if there are attributes
                // with a parent-unique name.  Otherwise null (which is the empty props list)
                var memberPropCols = GetMemberProps(axis, dimOrd);

                _handler.OnAxesInfo(axis, un, memberPropCols);
            }
        }
    }

    /// <summary>
    /// Emits one collapsed row as flat cells numbered row by row: for example with 6 columns, the
    /// third emitted row's column 4 is cell 16. Suppressed groups return early without advancing
    /// _outputRowIdx.
    /// </summary>
    private void OutputRow(int currRowIdx, int columnCount, object[] rowData, DataTypes[] types)
    {
        if (_supressedRows.Contains(currRowIdx))
            return;

        int row_start = _outputRowIdx * columnCount;

        for (int c = 0; c < rowData.Length; c++)
        {
            // Columns repeat the measure pattern per tuple block, so column 4 with 2 measures uses
            // measure 0's type.
            var dataType = types[c % types.Length];

            switch (dataType)
            {
                case DataTypes.Numeric:
                    _handler.OnCell(row_start + c, (double?)rowData[c], null, null);
                    break;
                case DataTypes.DateTime:
                    // Dates are passed as OLE Automation date numbers.
                    _handler.OnCell(row_start + c, ((DateTime?)rowData[c])?.ToOADate(), null, null);
                    break;
                case DataTypes.Boolean:
                    _handler.OnCell(row_start + c, (bool?)rowData[c], null);
                    break;
                default:
                    _handler.OnCell(row_start + c, rowData[c] != null ? rowData[c].ToString() : null, null);
                    break;
            }
        }

        _outputRowIdx++;
    }

    /// <summary>
    /// For each query axis builds one PARENT_UNIQUE_NAME property name per dimension position, or
    /// null. With dimension selections and no axis-level properties each dimension decides for
    /// itself; otherwise an axis-level PARENT_UNIQUE_NAME applies to every dimension on that axis.
    /// </summary>
    private void InitMemberProps()
    {
        _memProps = Axis.QueryAxes.Select(ax => _rep.Axes[ax]).Select(ax =>
        {
            // The member properties on the axis are the same for all dimensions in the axis: 
            // This loops around the axis, but is otherwise the same as below

            if (ax.UsingDimensionSelections)
            {
                if (ax.MemberProperties.Count == 0)
                {
                    // There are no properties on the axis, so use the properties of each dim in the axis
                    return ax.Dimensions
                        .Select(dim => !dim.MemberProperties.Any(mp => mp.Name == "PARENT_UNIQUE_NAME") ? null :
                            $"{dim.UniqueName}.[PARENT_UNIQUE_NAME]")
                        .ToArray();
                }
                else
                {
                    // The axis defines a list of props to include - some might not be for this
                    // dimension - that's for the user to worry about.
                    bool hasParentUn = ax.MemberProperties.Any(mp => mp.Name == "PARENT_UNIQUE_NAME");

                    return ax.Dimensions
                        .Select(dim => !hasParentUn ? null :
                            $"{dim.UniqueName}.[PARENT_UNIQUE_NAME]")
                        .ToArray();
                }
            }
            else
            {
                // No selections on the axis, so use all available hierarchies.  But we need to detect
                // the ones that have parent_unique_name in the users list
                var axisDims = AnalysisServices.QueryGenerator.GetAxisSetsDimensionality(_accessor, _rep.Connection, ax);

                bool hasParentUn = ax.MemberProperties.Any(mp => mp.Name == "PARENT_UNIQUE_NAME");

                return axisDims.Select(dim => !hasParentUn ? null : $"{dim}.[PARENT_UNIQUE_NAME]").ToArray();
            }
        }).ToArray();
    }

    /// <summary>
    /// Loads a hierarchy's members only at positions that request PARENT_UNIQUE_NAME and leaves
    /// null elsewhere; _hierMems mirrors the shape of _resultHierarchies.
    /// </summary>
    private void PopulateHierMems()
    {
        if (_resultHierarchies == null)
            return;

        _hierMems = _resultHierarchies.Select((ax, axIdx) => ax.Select((dim, dimIdx) =>
        {
            var hier = _resultHierarchies[axIdx][dimIdx];

            return GetMemberPropsHasParentUniqueName(axIdx, dimIdx) 
                ? _accessor.GetHierarchyMembers(_rep.Connection, hier, false)
                : null;

        }).ToArray()).ToArray();
    }

    /// <summary>
    /// Wraps the position's property name in a one-item list, or returns null when nothing is
    /// requested there or the position is out of range.
    /// </summary>
    private List<string> GetMemberProps(int axis, int dimIdx)
    {
        if (_memProps == null || axis >= _memProps.Length)
            return null;

        string[] ax = _memProps[axis];

        if (ax == null || dimIdx >= ax.Length)
            return null;

        var pun = ax[dimIdx];

        if (pun == null)
            return null;

        return new List<string> {pun};
    }

    private bool GetMemberPropsHasParentUniqueName(int axis, int dimIdx)
    {
        if (_memProps == null || axis >= _memProps.Length)
            return false;

        string[] ax = _memProps[axis];

        if (ax == null || dimIdx >= ax.Length)
            return false;

        var pun = ax[dimIdx];

        if (pun == null)
            return false;

        return true;
    }

    /// <summary>
    /// Builds a single-property collection mapping the PARENT_UNIQUE_NAME property name to the
    /// parent's unique name. It returns null if the property is not requested, the members are not
    /// loaded, the member is unknown, or it is a root.
    /// </summary>
    private PropertyCollection GetMemberProperties(int axis, int dimIdx, string un)
    {
        if (!GetMemberPropsHasParentUniqueName(axis, dimIdx))
            return null;

        if (_hierMems == null || axis >= _hierMems.Length)
            return null;

        HierarchyMembers[] ax = _hierMems[axis];

        if (ax == null || dimIdx >= ax.Length)
            return null;

        var hm = ax[dimIdx];

        if (hm == null || !hm.memberLookupByKey.TryGetValue(un, out var m) || m.parentMember == null)
            return null;

        var ret = new PropertyCollection();

        ret[_memProps[axis][dimIdx]] = m.parentMember.un;

        return ret;
    }
}
