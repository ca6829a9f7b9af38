/*
 * Answers a lookup query with one report and reads its cell set back. ExecuteReader puts the
 * measures hierarchy on columns, the hierarchies not marked common on rows, and the common ones
 * into filters set from the first tuple. It then selects each member the tuples use and maps every
 * distinct tuple to the cell refs that asked for it. The class passes itself to ExecuteQueryReader
 * as the handler. The axes callbacks record the row dimension count, the column members and the
 * row tuples, and each cell callback rebuilds the same tuple key to write its value into
 * NumericResults or TextResults.
 */
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.SpreadsheetFunctions.Queries;
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Collections;

namespace TalmeVio.SpreadsheetFunctions.TupleSetQueries.Common.QueryExecutors
{
    internal class LookupQueryExecutorByCrossjoin : QueryReaderHandler
    {
        /// <summary>
        /// The lookup being answered: element i of each tuple belongs to hierarchy i, and CellRefs
        /// holds one cell ref per tuple at the same index.
        /// </summary>
        protected LookupQuery query;
        protected IHierarchyNameFixer hierarchyNameFixer;

        #region Results - can be either numerical or textual

        /// <summary>
        /// Written by the numeric cell callback, keyed by cell ref; it must be assigned before
        /// ExecuteReader runs, because nothing here creates it and OnAfterCells also writes into
        /// it.
        /// </summary>
        public Dictionary<string, double?> NumericResults { get; internal set; }

        /// <summary>
        /// Written by the text overload of OnCell; like NumericResults it must already exist when
        /// cells are read.
        /// </summary>
        public Dictionary<string, string> TextResults { get; internal set; }

        #endregion

        #region Query execution

        public LookupQueryExecutorByCrossjoin(LookupQuery query, IHierarchyNameFixer hierarchyNameFixer)
        {
            this.query = query;
            this.hierarchyNameFixer = hierarchyNameFixer;
        }

        /// <summary>
        /// Reads the cube property naming the measures hierarchy, which becomes the columns axis.
        /// </summary>
        protected virtual string GetColumnsHierarchy(DataEngine dataEngine, Connection conn)
        {
            return dataEngine.GetCubeProp(conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");
        }

        /// <summary>
        /// Starts from the query's own flags, where true sends a hierarchy to the filters. If every
        /// flag is true, no hierarchy would reach the rows axis, so the first index other than
        /// colsIdx is switched to false. Example: three hierarchies, colsIdx 0, flags [true, true,
        /// true] become [true, false, true]; with colsIdx -1, index 0 is switched instead.
        /// </summary>
        protected virtual bool[] IdentifyCommonMembers(DataEngine dataEngine, Connection conn, int colsIdx)
        {
            bool[] isCommonMember = query.IdentifyCommonMembers();

            //ensure at least one non-measures dimension behaves like a crossjoin dimension
            if (isCommonMember.All(x => x))
            {
                for (int i = 0; i < isCommonMember.Length; i++)
                {
                    if (i != colsIdx)
                    {
                        isCommonMember[i] = false;
                        break;
                    }
                }
            }

            return isCommonMember;
        }

        /// <summary>
        /// Resolves the query's hierarchy names through the name fixer, in the same order as each
        /// tuple's members.
        /// </summary>
        protected virtual string[] GetHierarchyUniqueNames(Connection conn)
        {
            return hierarchyNameFixer.GetHierarchyUniqueNames(conn, query.Hierarchies);
        }

        /// <summary>
        /// Requires at least one tuple, since the first tuple sizes the index map and supplies the
        /// filter members. _tupleLocations is built here and the reader callbacks below depend on
        /// it.
        /// </summary>
        internal void ExecuteReader(DataEngine dataEngine, Connection conn, IDictionary<string, List<WithMember>> withMembers, IDictionary<string, CalcMemberFunctionBase> calculatedMembers)
        {
            var hierarchyUniqueNames = GetHierarchyUniqueNames(conn);

            Report rep = dataEngine.BuildReport(conn, true);
            // Any cell ref whose tuple yields no cell is given null later by OnAfterCells.
            rep.Axes[Axes.Columns].NonEmpty = rep.Axes[Axes.Rows].NonEmpty = true;

            string colsUn = GetColumnsHierarchy(dataEngine, conn);
            var colsDim = rep.FindDimension(colsUn);
            colsDim.Move(Axes.Columns);
            // -1 when the measures hierarchy is not among the query's hierarchies, so no tuple
            // element belongs to the columns axis.
            int colsIdx = Array.IndexOf(hierarchyUniqueNames, colsDim.UniqueName);
            if (colsIdx == -1)
            {
                // In that case the columns axis selects only the default member, whose unique name
                // becomes element 0 of every key.
                colsDim.MemberSelections.Add(new MemberSelection(new DefaultMember { }, MemberSelectionType.AsFilter, 0));
            }

            var isCommonMember = IdentifyCommonMembers(dataEngine, conn, colsIdx);

            // Row dimensions are moved in hierarchy order and kept in that order here. Keys only
            // match cells if the engine reports row members in this same dimension order.
            var rowDims = new List<Dimension>();
            for (int i = 0; i < hierarchyUniqueNames.Length; i++)
            {
                if (i != colsIdx && !isCommonMember[i])
                {
                    var hierarchy = hierarchyUniqueNames[i];
                    var dim = rep.FindDimension(hierarchy);
                    dim.Move(Axes.Rows);
                    rowDims.Add(dim);
                }
            }

            #region Add members and record which rows/cols belong to specific tuples

            // Slot 0 tracks members already selected on the columns dimension and slot k+1 those
            // on rowDims[k], so each member is added once however many tuples use it.
            var selectedMembersByDim = Enumerable.Range(0, rowDims.Count + 1).Select(_ => new HashSet<string>()).ToArray();

            // Array keys are compared by contents, so equal tuples from different cell refs share
            // one entry.
            _tupleLocations = new Dictionary<string[], List<string>>(query.Tuples.Count, new ArrayEqualityComparer<string[], string>());

            #region Build a mapping from table.TupleSet.value cell to hierarchies/indexes in query.Tuples

            // Maps a tuple position to its index in rowDims, or -1 for the columns hierarchy and
            // common hierarchies. Example: hierarchies [Measures, Product, Region] with colsIdx 0
            // and only Product common give [-1, -1, 0].
            var dimIdxMap = new int[query.Tuples[0].Length];
            int ct = 0;
            for (int i = 0; i < query.Tuples[0].Length; i++)
            {
                if (i == colsIdx || isCommonMember[i])
                {
                    dimIdxMap[i] = -1;
                }
                else
                {
                    dimIdxMap[i] = ct++;
                }
            }

            #endregion

            for (int tupIdx = 0; tupIdx < query.Tuples.Count; tupIdx++)
            {
                string[] tup = query.Tuples[tupIdx];

                // With no columns hierarchy in the tuple, the default member name is used as
                // element 0 so keys agree with what the columns axis returns.
                string colsMem = colsIdx == -1 ? colsDim.DefaultMember : tup[colsIdx];
                if (colsIdx != -1)
                {
                    AddMemberIfNotPresent(colsMem, colsDim, selectedMembersByDim[0], ref dataEngine, ref conn, withMembers, rep);
                }

                #region Key is array of all uniquenames of row members of current tuple

                // Key layout: column member, then the member for rowDims[0], rowDims[1] and so on.
                string[] tupAr = new string[rowDims.Count + 1];
                tupAr[0] = colsMem;

                for (int j = 0; j < tup.Length; j++)
                {
                    int dimIdx = dimIdxMap[j];
                    if (dimIdx != -1) // ignore membes of col. axis dim or of crossjoined dims
                    {
                        AddMemberIfNotPresent(tup[j], rowDims[dimIdx], selectedMembersByDim[dimIdx + 1], ref dataEngine, ref conn, withMembers, rep);
                        tupAr[dimIdx + 1] = tup[j];
                    }
                }

                #endregion

                #region Associate map key with the cell ref at the tuple index

                // A duplicate tuple appends to the existing list, so every cell ref asking for the
                // same tuple receives the same value.
                if (!_tupleLocations.TryGetValue(tupAr, out var rowTupResults))
                {
                    rowTupResults = new List<string>();
                    _tupleLocations.Add(tupAr, rowTupResults);
                }
                rowTupResults.Add(query.CellRefs[tupIdx]);

                #endregion
            }

            #region Add crossjoined members

            // Each common hierarchy is filtered on the first tuple's member, so every tuple is
            // evaluated under that one member whatever its own element at that position holds.
            var firstTuple = query.Tuples[0];

            for (int i = 0; i < hierarchyUniqueNames.Length; i++)
            {
                if (i != colsIdx && isCommonMember[i])
                {
                    var hierarchy = hierarchyUniqueNames[i];
                    var dim = rep.FindDimension(hierarchy);

                    SelectionItem mem = GetSelectionItemFromUniqueName(firstTuple[i], dim, ref dataEngine, ref conn, withMembers, rep);
                    dim.MemberSelections.Add(new MemberSelection(mem, MemberSelectionType.AsFilter, 0));
                    dim.Move(Axes.Filters);
                }
            }

            #endregion

            #endregion

            // Hook for subclasses to inspect the finished report before it runs; it does nothing
            // here.
            CheckReport(rep);

            // Execute the query
            dataEngine.ExecuteQueryReader(rep, this);
        }

        protected virtual void CheckReport(Report rep)
        {
        }

        #endregion

        #region ResultReader methods

        #region OnAxes Methods

        /// <summary>
        /// Gets whether this handler wants to read OnAxesInfo
        /// </summary>
        public override bool ReadAxesInfo
        {
            get { return true; }
        }
        /// <summary>
        /// Number of dimensions on the rows axis (axis 1), counted in OnAxesInfo. It sizes each row
        /// tuple and each cell key, so axes info must arrive before the axes.
        /// </summary>
        int _rowDimCount;
        /// <summary>
        /// Called before OnAxesInfo is called.
        /// </summary>
        public override void OnBeforeAxesInfo()
        {
            _rowDimCount = 0;
        }
        /// <summary>
        /// Called for each level on each axis in the query.
        /// </summary>
        /// <param name="Axis">The index of the axis</param>
        /// <param name="UniqueName">The unique name for the dimension.</param>
        /// <param name="Properties">The hierarchy nodes which were requested to be retrieved.</param>
        public override void OnAxesInfo(int Axis, string UniqueName, List<string> Properties)
        {
            if (Axis == 1)
            {
                _rowDimCount++;
            }
        }

        #endregion

        #region OnAxes Methods

        /// <summary>
        /// Positions per axis, index 0 for columns and 1 for rows. _axisTotalSizes is derived from
        /// them after the axes are read and turns a flat cell index back into those positions.
        /// </summary>
        int[] _axisSizes;
        int[] _axisTotalSizes;

        /// <summary>
        /// One member per column position, and one array of member names per row position in
        /// row-dimension order.
        /// </summary>
        List<string> _colsMembers;
        List<string[]> _rowTuples;

        /// <summary>
        /// Gets whether this handler wants to read OnAxes
        /// </summary>
        public override bool ReadAxes
        {
            get { return true; }
        }
        /// <summary>
        /// Called before OnAxes is called
        /// </summary>
        public override void OnBeforeAxes()
        {
            _axisSizes = new int[2];
            _colsMembers = new List<string>();
            _rowTuples = new List<string[]>();
        }
        /// <summary>
        /// Called for each member on every axes.
        /// </summary>
        /// <param name="Axis">The index of the axis.</param>
        /// <param name="DimensionIndex">The index of the dimension within the axis.</param>
        /// <param name="UniqueName">The unique name of the member.</param>
        /// <param name="Caption">The caption of the member.</param>
        /// <param name="LevelName">The name of the level of the member.</param>
        /// <param name="LevelNumber">The level number of the member. 0 for all members.</param>
        /// <param name="DisplayInfo">The display info of the member</param>
        /// <param name="Properties">The member properties requested. These will be null if no additional properties were requested.</param>
        public override void OnAxes(int Axis, int DimensionIndex, string UniqueName, string Caption, string LevelName, int LevelNumber, MemberDisplayInfo DisplayInfo, PropertyCollection Properties)
        {
            // A member with dimension index 0 starts a new position on its axis, so counting those
            // gives the axis length.
            if (DimensionIndex == 0)
            {
                _axisSizes[Axis]++;
            }

            if (Axis == 0)
            {
                _colsMembers.Add(UniqueName);
            }
            else // ROWS
            {
                if (DimensionIndex == 0)
                {
                    // A new row position gets its array here, and this and later calls for the
                    // same position fill slots by dimension index.
                    _rowTuples.Add(new string[_rowDimCount]);
                }
                _rowTuples[_rowTuples.Count - 1][DimensionIndex] = UniqueName;
            }
        }
        /// <summary>
        /// Called when the axes have completed
        /// </summary>
        public override void OnAfterAxes()
        {
            _axisTotalSizes = GetTotalSizes(_axisSizes);
        }

        #endregion

        #region OnCell methods

        /// <summary>
        /// Cell refs that received at least one cell, so OnAfterCells can find the rest.
        /// </summary>
        HashSet<string> _cellRefsWithData;

        /// <summary>
        /// Gets whether the reader wants to read the cell data
        /// </summary>
        public override bool ReadCellData
        {
            get { return true; }
        }
        /// <summary>
        /// Called before OnCell is called
        /// </summary>
        public override void OnBeforeCells()
        {
            _cellRefsWithData = new HashSet<string>();
        }
        /// <summary>
        /// Called for each cell in the result 
        /// </summary>
        /// <param name="CellIndex">The index in the cellset of this cell</param>
        /// <param name="Value">The value of the cell</param>
        /// <param name="FormatString">The format string</param>
        /// <param name="Properties">The cell properties requested. These will be null if no additional properties were requested.</param>
        public override void OnCell(int CellIndex, double? Value, string FormatString, OrderedDictionary<string, string> Properties)
        {
            this.OnCell<double?>(CellIndex, Value, NumericResults);
        }
        public override void OnCell(int CellIndex, string Text, OrderedDictionary<string, string> Properties)
        {
            this.OnCell<string>(CellIndex, Text, TextResults);
        }
        /// <summary>
        /// Turns the flat index into column and row positions, builds the key exactly as
        /// ExecuteReader did, and writes the value to every cell ref mapped to it. Cells with an
        /// unknown key are skipped, and with no row dimensions the key holds only the column
        /// member.
        /// </summary>
        private void OnCell<T>(int CellIndex, T value, Dictionary<string, T> results)
        {
            int[] idx = GetCoordinatesFromTotalSizes(_axisTotalSizes, CellIndex);

            string[] key = new string[_rowDimCount + 1];

            key[0] = _colsMembers[idx[0]];
            if (_rowDimCount > 0)
            {
                Array.Copy(_rowTuples[idx[1]], 0, key, 1, _rowDimCount);
            }

            if (_tupleLocations.TryGetValue(key, out var cellRefs))
            {
                foreach (var cellRef in cellRefs)
                {
                    results[cellRef] = value;
                    _cellRefsWithData.Add(cellRef);
                }
            }
        }

        /// <summary>
        /// Called when the cell data has been completed read from the result.
        /// </summary>
        public override void OnAfterCells()
        {
            // Every cell ref never reached by a cell gets an explicit null in NumericResults.
            foreach (var cellRef in query.CellRefs)
            {
                if (!_cellRefsWithData.Contains(cellRef))
                {
                    NumericResults[cellRef] = null;
                }
            }
        }

        #endregion

        #region Helper methods

        #region Map between tuple table cells and row/column combos

        private Dictionary<string[], List<string>> _tupleLocations;

        #endregion

        /// <summary>
        /// Selects un on dim only once; the set records what has already been added for that
        /// dimension.
        /// </summary>
        private static void AddMemberIfNotPresent(string un, Dimension dim, HashSet<string> dimSelectedMembers, ref DataEngine dataEngine, ref Connection conn, IDictionary<string, List<WithMember>> withMembers, Report rep)
        {
            if (dimSelectedMembers.Contains(un))
            {
                return;
            }
            var sel = GetSelectionItemFromUniqueName(un, dim, ref dataEngine, ref conn, withMembers, rep);
            dim.MemberSelections.Add(new MemberSelection(sel, MemberSelectionType.AsFilter, 0));
            dimSelectedMembers.Add(un);
        }

        /// <summary>
        /// Resolves a unique name through InitMember. On MetadataException it searches the
        /// with-members listed under the dimension's unique name and reuses or creates a matching
        /// ServerCalculatedMember, marked DAX or MDX by IsDax. Reusing by unique name keeps the
        /// report from holding the same calculated member twice when several tuples use it.
        /// </summary>
        private static SelectionItem GetSelectionItemFromUniqueName(string un, Dimension dim, ref DataEngine dataEngine, ref Connection conn, IDictionary<string, List<WithMember>> withMembers, Report rep)
        {
            SelectionItem sel;
            try
            {
                sel = dataEngine.InitMember(conn, un);
            }
            catch (MetadataException)
            {
                // could be a WithMember
                sel = null;

                if (withMembers != null && withMembers.TryGetValue(dim.UniqueName, out var wMemsForDim))
                {
                    var wMem = wMemsForDim.FirstOrDefault(wm => wm.UniqueName == un);
                    if (wMem.UniqueName != null)
                    {
                        var scm = rep.ServerCalculatedMembers.FirstOrDefault(c => c.UniqueName == wMem.UniqueName);
                        if (scm == null)
                        {
                            scm = new ServerCalculatedMember()
                            {
                                QueryType = wMem.IsDax ? QueryTypes.Dax : QueryTypes.Mdx,
                                UniqueName = wMem.UniqueName,
                                Caption = wMem.Caption,
                                Mdx = wMem.Mdx
                            };
                            rep.ServerCalculatedMembers.Add(scm);
                        }

                        sel = scm;
                    }
                }

                if (sel == null)
                {
                    // No with-member matched, so the original MetadataException is rethrown with
                    // its stack trace.
                    throw;
                }
            }
            return sel;
        }

        #endregion

        #endregion
    }
}
