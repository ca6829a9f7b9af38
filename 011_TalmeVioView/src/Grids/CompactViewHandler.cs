/*
 * Turns a multidimensional query result into a compact layout, where each header line shows one
 * hierarchy member. For each axis it records on the grid's CompactLayoutInfo which hierarchy each
 * output tuple shows and the deepest level reached per hierarchy. For Qlik connections a
 * pass-through handler forwards every reader callback unchanged and only derives that layout
 * information as axis tuples stream by. For other connections a Cellset subclass stores the whole
 * result; on OnEnd it flattens it, plans the reduced axes from drill state and All members, and
 * replays it through a wrapper that rewrites header tuples and cell ordinals for the downstream
 * handler. Grand total lines move from the front to the end of their axis, and their cell values
 * are held back until all other cells are written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.Resources;

namespace TalmeVio.View.Grids
{
    /// <summary>
    /// This class reads a cellset returned by the backend so that we can apply Compact View
    /// and write the compact view values to the output handler.
    /// </summary>
    /// <remarks>Compact view here is more complex than in Essbase, as all backends do not support it we need to implement it as a client side transformation.</remarks>
    static class CompactViewHandler
    {
        /// <summary>
        /// Create a CompactViewHandler to do the writing.
        /// For the Xmla case, the level information is fetched first.
        /// </summary>
        public static QueryReaderHandler CreateAndInit(DataEngine de, QueryReaderHandler handler, IMultidimensionalLayoutObject grid, int langID)
        {
            // Qlik results are only observed: the returned handler passes the stream through
            // unchanged while it fills CompactLayoutInfo.
            if (grid.Report.Connection.Type.IsQlik())
            {
                // A simple Qlik version - no writing
                return new QlikCompactViewHandler(handler, grid);
            }

            // Two-pass approach with an Xmla cellset.
            var xmlahandler = new XmlaCompactViewHandler(handler, grid, langID);
            // Levels must be loaded before the stored result is replayed, because SetupFlatView,
            // run from OnEnd, looks up each hierarchy's level 0 in them.
            xmlahandler.Init(de);
            return xmlahandler;
        }

        /// <summary>
        /// Class to calculate CVA modifications for a Qlik backend.
        /// </summary>
        private class QlikCompactViewHandler : QueryReaderHandler
        {
            /// <summary>
            /// Every callback is forwarded to this handler before any layout bookkeeping runs, so
            /// the downstream output is the same as without compact view.
            /// </summary>
            private QueryReaderHandler _handler;
            private IMultidimensionalLayoutObject _grid; // .CompactAxes

            // Axis -> Hier count
            Dictionary<Axes, int> _axHierCount;

            /// <summary>
            /// Replaces the grid's CompactLayoutInfo with one entry per compact axis, each with an
            /// empty tuple list; LowestLevelByHierarchy stays unset until OnAfterAxesInfo sizes it
            /// from the hierarchy counts.
            /// </summary>
            internal QlikCompactViewHandler(QueryReaderHandler handler, IMultidimensionalLayoutObject grid)
            {
                _handler = handler;
                _grid = grid;
                _grid.CompactLayoutInfo = new Dictionary<Axes, CompactLayoutInformation>();
                foreach (Axes ax in _grid.CompactAxes)
                {
                    _grid.CompactLayoutInfo[ax] = new CompactLayoutInformation { MemberToWriteByTuple = new List<int>() };
                }
            }

            /// <summary>
            /// Reading options mirror the downstream handler, so this handler receives exactly the
            /// sections that handler asked for.
            /// </summary>
            public override bool ReadAxes { get { return _handler.ReadAxes; } }
            public override bool ReadAxesInfo { get { return _handler.ReadAxesInfo; } }
            public override bool ReadAxesFilters { get { return _handler.ReadAxesFilters; } }
            public override bool ReadCellData { get { return _handler.ReadCellData; } }

            public override void OnBegin()
            {
                _handler.OnBegin();
            }

            public override void OnBeforeAxesInfo()
            {
                _handler.OnBeforeAxesInfo();
                // Counts are rebuilt for every result read; each OnAxesInfo call adds one
                // hierarchy to its axis.
                _axHierCount = new Dictionary<Axes, int>();
            }

            public override void OnAxesInfo(int Axis, string UniqueName, List<string> Properties)
            {
                _handler.OnAxesInfo(Axis, UniqueName, Properties);
                Axes ax = TalmeVio.Data.ReportDefinition.Axis.GetAxisEnum(Axis);
                int hierCount;
                // TryGetValue leaves hierCount at 0 for an axis seen the first time, so the first
                // call on an axis stores 1, the second 2.
                _axHierCount.TryGetValue(ax, out hierCount);
                _axHierCount[ax] = hierCount + 1;
            }

            public override void OnAfterAxesInfo()
            {
                _handler.OnAfterAxesInfo();
                // Only compact axes get an array; hierarchy counts gathered for other axes are
                // ignored. Entries start at 0 and OnAxes raises them.
                foreach (var ax in _grid.CompactLayoutInfo)
                {
                    // A compact axis that received no axes info gets an empty array.
                    _axHierCount.TryGetValue(ax.Key, out int hierCount);
                    ax.Value.LowestLevelByHierarchy = new int[hierCount];
                }
            }

            public override void OnBeforeAxes()
            {
                _handler.OnBeforeAxes();
            }

            public override void OnAxes(int Axis, int DimensionIndex, string UniqueName, string Caption, string LevelName, int LevelNumber,
                                        MemberDisplayInfo DisplayInfo, PropertyCollection Properties)
            {
                _handler.OnAxes(Axis, DimensionIndex, UniqueName, Caption, LevelName, LevelNumber, DisplayInfo, Properties);
                Axes ax = TalmeVio.Data.ReportDefinition.Axis.GetAxisEnum(Axis);
                // Only compact axes are tracked; members on any other axis are just forwarded.
                if (_grid.CompactLayoutInfo.TryGetValue(ax, out CompactLayoutInformation info))
                {
                    // DimensionIndex is the hierarchy position within the tuple, so this keeps the
                    // highest LevelNumber seen per hierarchy: a member at level 2 after one at
                    // level 1 raises the entry from 1 to 2.
                    if (LevelNumber > info.LowestLevelByHierarchy[DimensionIndex])
                    {
                        info.LowestLevelByHierarchy[DimensionIndex] = LevelNumber;
                    }

                    // Member 0 starts a new tuple, so a new entry defaulting to hierarchy 0 is
                    // appended; later members of the same tuple update that last entry.
                    if (DimensionIndex == 0)
                    {
                        info.MemberToWriteByTuple.Add(0);
                    }

                    // Members carrying the total or empty cell markers don't move the entry, so it
                    // ends at the last hierarchy with a real member: real, real, total records 1,
                    // and a tuple whose later members are all markers records 0.
                    if (!UniqueName.Contains("XL3_CELLTYPE_NX_DIM_CELL_TOTAL") && !UniqueName.Contains("XL3_CELLTYPE_NX_DIM_CELL_EMPTY"))
                    {
                        info.MemberToWriteByTuple[info.MemberToWriteByTuple.Count - 1] = DimensionIndex;
                    }
                }
            }

            public override void OnFilterAxes(int DimensionIndex, string UniqueName)
            {
                _handler.OnFilterAxes(DimensionIndex, UniqueName);
            }

            public override void OnAfterAxes()
            {
                _handler.OnAfterAxes();
            }

            public override void OnBeforeCells()
            {
                _handler.OnBeforeCells();
            }

            public override void OnCell(int CellIndex, double? Value, string FormatString, OrderedDictionary<string, string> Properties)
            {
                _handler.OnCell(CellIndex, Value, FormatString, Properties);
            }

            public override void OnCell(int CellIndex, bool? Value, OrderedDictionary<string, string> Properties)
            {
                _handler.OnCell(CellIndex, Value, Properties);
            }

            public override void OnCell(int CellIndex, long ErrorNumber, string ErrorDescription, OrderedDictionary<string, string> Properties)
            {
                _handler.OnCell(CellIndex, ErrorNumber, ErrorDescription, Properties);
            }

            public override void OnCell(int CellIndex, string Text, OrderedDictionary<string, string> Properties)
            {
                _handler.OnCell(CellIndex, Text, Properties);
            }

            public override void OnAfterCells()
            {
                _handler.OnAfterCells();
            }

            public override void OnFormatInfo(string defaultFormat, Dictionary<string, string> measureFormats)
            {
                _handler.OnFormatInfo(defaultFormat, measureFormats);
            }

            public override void Cancel()
            {
                _handler.Cancel();
            }

            public override void OnEnd()
            {
                _handler.OnEnd();
            }
        }

        /// <summary>
        /// Class to calculate CVA modifications for an Xmla backend.
        /// </summary>
        /// <remarks>
        /// The current algorithm is:
        ///   First pass,  identify which members of each axis tuple will be written and create a mapping
        ///                between the source tuples and target tuples. How many dims to print is derived
        ///                from the parent hierarchy relationships.
        ///   Second pass, print out the reduced axes. Keep track of the written tuples and the  
        ///                max depth for each dim per tuple.
        ///                Map the cellset coordinates to the reduced axes and write to the handler output.
        /// Currently, the memory consumption is high. There are choices that can be made to reduce this 
        /// with corresponding loss in performance.
        /// </remarks>
        private class XmlaCompactViewHandler : Cellset
        {
            /// <summary>
            /// The downstream handler is reached only through XmlaCompactHandlerWrapper, when the
            /// stored cellset is replayed in OnEnd.
            /// </summary>
            private QueryReaderHandler _handler;
            private IMultidimensionalLayoutObject _grid; // .CompactAxes
            /// <summary>
            /// Language used to localise the caption written on grand total members.
            /// </summary>
            private int _langID;
            /// <summary>
            /// Flattened view of the stored cellset, built in SetupFlatView after all backend
            /// callbacks have arrived; every planning method reads tuples through it.
            /// </summary>
            private FlattenedCellset _flatview;

            /// <summary>
            /// Indexed by axis position, then hierarchy position; true when the hierarchy's level 0
            /// is an All level, which lets MemberIsAll treat a level 0 member as a total.
            /// </summary>
            internal bool[][] _allLevels;

            /// <summary>
            /// Level metadata rows from DataEngine.GetLevels, each keyed by column name; filled by
            /// Init.
            /// </summary>
            private List<Dictionary<string, string>> _levels;

            /// <summary>
            /// Creates empty layout information for each compact axis, and a calculation slot at
            /// each compact axis position with null at the other positions. With only position 1
            /// compact, _compactCalcInfos becomes [null, info], and later loops use the null to
            /// tell non-compact axes apart.
            /// </summary>
            internal XmlaCompactViewHandler(QueryReaderHandler handler, IMultidimensionalLayoutObject grid, int langID)
            {
                _handler = handler;
                _grid = grid;
                _langID = langID;

                _grid.CompactLayoutInfo = new Dictionary<Axes, CompactLayoutInformation>();

                // Set up axis specific calculation information
                List<CompactAxisCalcInfo> infos = new List<CompactAxisCalcInfo>();
                foreach (Axes ax in _grid.CompactAxes)
                {
                    _grid.CompactLayoutInfo[ax] = new CompactLayoutInformation();
                    int pos = Axis.GetAxisPosition(ax);
                    while (infos.Count <= pos)
                        infos.Add(null);

                    infos[pos] = new CompactAxisCalcInfo();
                }
                _compactCalcInfos = infos.ToArray();
            }

            /// <summary>
            /// Read the level information of the connection.
            /// </summary>
            public void Init(DataEngine de)
            {
                Connection con = _grid.Report.Connection;
                
                // The whole level list of the connection is kept; SetupFlatView later selects the
                // level 0 row of each hierarchy from it.
                _levels = de.GetLevels(con);
            }

            /// <summary>
            /// Per-axis plan built by FindTuplesToWrite and used by the wrapper during replay;
            /// arrays indexed by tuple follow the original axis order.
            /// </summary>
            private class CompactAxisCalcInfo
            {
                internal int rowsToOutput;       // number of rows written for this axis
                /// <summary>
                /// Original index of the grand total tuple, or -1 when the axis has none; when
                /// present it is 0, since only the first tuple is checked.
                /// </summary>
                internal int grandTotalTupleIndex;
                internal int[] rowMembersToWrite;   // Which tuple members to write for a row
                /// <summary>
                /// A tuple gets an output row only when all its members right of the written
                /// hierarchy are All members; otherwise it stays -1 and its cells are not written
                /// in place.
                /// </summary>
                internal int[] rowMapping;       // Each index is the row to write - this maps to the output row.
                /// <summary>
                /// Depths at which a tuple is written as extra partial header lines before its own
                /// line; null when there are none.
                /// </summary>
                internal List<int>[] rowRepeats; // For each tuple, a list of "_" to write
                /// <summary>
                /// Hierarchy shown on each output header line, filled by WriteTuple in output order
                /// and copied to the grid by UpdateGrid.
                /// </summary>
                internal int[] MemberToWriteByTuple;

                /// <summary>
                /// Highest level number seen per hierarchy across all written header lines.
                /// </summary>
                internal int[] LowestLevelByHierarchy;

                /// <summary>
                /// Unique names of every member flagged as drilled anywhere on the axis.
                /// </summary>
                internal HashSet<string> _drilledMembers;
                /// <summary>
                /// Per hierarchy, true when it has an All level and every tuple on the axis sits at
                /// level 0 of it.
                /// </summary>
                internal bool[] _allHierMemsAreAll;

                /// <summary>
                /// Number of header lines the axis has in the reduced cellset, partial lines and
                /// grand total included.
                /// </summary>
                internal int tupleCount;
            }
            private CompactAxisCalcInfo[] _compactCalcInfos; // Array of each axis calc info

            /// <summary>
            /// Find tuples to write to the output.
            /// </summary>
            /// <returns>True if the axis has anything to output, false if all of them are null.</returns>
            private bool FindTuplesToWrite(Axes ax)
            {
                // Axis positions beyond the flattened cellset have nothing to plan and report
                // false; any other axis reports true once planned.
                int axisPos = Axis.GetAxisPosition(ax);
                if (axisPos >= _flatview.AxisCount)
                {
                    return false; // axis missing
                }
                
                // The drilled set must exist before the recursion below asks IsDrilled.
                FindDrilledMembers(axisPos);

                {
                    CompactAxisCalcInfo calcInfo = _compactCalcInfos[axisPos];
                    calcInfo.rowsToOutput = 0;
                    calcInfo.grandTotalTupleIndex = -1;

                    // Every per-tuple entry starts at -1, meaning no line and no output row, so
                    // tuples the recursion never reaches are dropped during replay.
                    calcInfo.rowMembersToWrite = new int[_flatview.AxisTupleCount(axisPos)];
                    calcInfo.rowMapping = new int[calcInfo.rowMembersToWrite.Length];
                    calcInfo.rowRepeats = new List<int>[calcInfo.rowMembersToWrite.Length];
                    for (int i = 0; i < calcInfo.rowMembersToWrite.Length; i++)
                    {
                        calcInfo.rowMembersToWrite[i] = -1;
                        calcInfo.rowMapping[i] = -1;
                    }

                    int tup = 0;
                    int hierCount = _flatview.AxisHierarchyCount(axisPos);
                    // A grand total exists only when the axis has tuples and its first tuple is an
                    // All member in every hierarchy.
                    bool hasGrandTotal = _flatview.AxisTupleCount(axisPos) > 0;
                    if (hasGrandTotal)
                    {
                        for (int i = 0; i < hierCount; i++)
                        {
                            if (!MemberIsAll(axisPos, i, tup))
                            {
                                hasGrandTotal = false;
                                break; // not the very first tuple
                            }
                        }
                    }
                    // The grand total tuple is kept out of the recursion so it isn't written in
                    // place; it is appended as the last line below.
                    if (hasGrandTotal) tup++; // Ignore the top row if we are showing the grand total
                    // At hierarchy 0 LeftMemsChanged has nothing to compare, so the top call runs
                    // over all remaining tuples of the axis.
                    FindRowsToWriteRec(axisPos, 0, ref tup, new string[hierCount]);

                    var grandTotalRowMember = 0;
                    var grandTotalIndex = 0;
                    // The grand total takes the last output row: after five other lines
                    // rowsToOutput becomes 6 and rowMapping[0] becomes 5.
                    if (hasGrandTotal && calcInfo.rowMembersToWrite.Length > 0)
                    {
                        calcInfo.rowsToOutput++;
                        calcInfo.grandTotalTupleIndex = grandTotalIndex;
                        calcInfo.rowMembersToWrite[calcInfo.grandTotalTupleIndex] = grandTotalRowMember;
                        calcInfo.rowMapping[calcInfo.grandTotalTupleIndex] = calcInfo.rowsToOutput - 1;
                    }
                    // tupleCount counts every header line written, full or partial. That count is
                    // the size of this axis in the reduced cellset.
                    calcInfo.tupleCount = calcInfo.rowsToOutput;
                }

                return true;
            }

            /// <summary>
            /// Recursive method to read through the axis.
            /// </summary>
            /// <param name="axis">Axis to read from</param>
            /// <param name="hier">Hierarchy to examine</param>
            /// <param name="tup">Current tuple to examine</param>
            /// <param name="leftMembers">members to the left of 'hier' (since the last time a member was written at a higher level)</param>
            private void FindRowsToWriteRec(int axis, int hier, ref int tup, string[] leftMembers)
            {
                CompactAxisCalcInfo calcInfo = _compactCalcInfos[axis];

                int maxHiers = _flatview.AxisHierarchyCount(axis);
                int maxTups = _flatview.AxisTupleCount(axis);
                // tup is shared by reference with the caller, so a nested call advances the
                // position the outer loop resumes from.
                while (tup < maxTups)
                {
                    /**
                     * 1. If any left members are not the same, we have finished.
                     * 2. If member is on the Total member, move on.
                     * 3. If all members to the right are the Total member, print it only.
                     * 4. If member is drilled, jump past its children.
                     * 5. Otherwise, print this member only.
                     */
                    if (LeftMemsChanged(axis, hier, tup, leftMembers))
                        return; // finished this recursion

                    // A tuple whose member here is an All member gets no line from this call and
                    // is passed over.
                    if (MemberIsAll(axis, hier, tup))
                    {
                        tup++;
                        continue; // move on to the next tuple
                    }
                    bool printMembers = true;
                    // A line is full only when every hierarchy to its right is at its All member;
                    // only full lines carry cells.
                    for (int h = hier + 1; h < maxHiers; h++)
                    {
                        if (!MemberIsAll(axis, h, tup))
                        {
                            printMembers = false;
                            break;
                        }
                    }

                    // If a deeper call writes the same tuple again this is overwritten, and the
                    // shallower depth survives in rowRepeats instead.
                    calcInfo.rowMembersToWrite[tup] = hier;

                    bool fullRow = false;
                    if (printMembers)
                    {
                        fullRow = true;
                        calcInfo.rowMapping[tup] = calcInfo.rowsToOutput;
                    }
                    // Every line counts toward the axis size, full or partial, so a partial line
                    // takes an output row that receives no cells.
                    calcInfo.rowsToOutput++;

                    // At the last hierarchy the tuple is finished; at any other the next step
                    // depends on whether this member is drilled.
                    if (hier == maxHiers - 1)
                        tup++;
                    else
                    {
                        // Need to read down inside the tuple
                        if (IsDrilled(axis, hier, tup))
                        {
                            // Skip children
                            TalmeVio.Data.MemberInfo mi = _flatview.GetMemberInfo(axis, hier, tup);
                            // The following tuples with the same member at this hierarchy are
                            // passed over without lines, so a drilled member is shown only by its
                            // first tuple at this depth.
                            tup++;
                            TalmeVio.Data.MemberInfo nextMi = _flatview.GetMemberInfo(axis, hier, tup);
                            while (nextMi.UniqueName == mi.UniqueName)
                            {
                                tup++;
                                nextMi = _flatview.GetMemberInfo(axis, hier, tup);
                            }
                        }
                        else
                        {
                            // jump to the next member - same axis, same tuple
                            leftMembers[hier] = _flatview.GetMemberInfo(axis, hier, tup).UniqueName;
                            // Recording this member makes the nested call stop at the first tuple
                            // whose member here differs. A full row is finished, so the nested
                            // call starts on the next tuple; a partial row stays on the same tuple
                            // so its deeper members get their own line.
                            if (fullRow)
                                tup++;
                            else
                            {
                                // Write _ for the member (needed after outputting a row starting with a non-_ value)
                                if (calcInfo.rowRepeats[tup] == null)
                                    calcInfo.rowRepeats[tup] = new List<int>();
                                // Replay writes this tuple once for each recorded depth before its
                                // final line, e.g. West at depth 0 before West with Bike at depth
                                // 1.
                                calcInfo.rowRepeats[tup].Add(hier);
                            }

                            // Recurse
                            FindRowsToWriteRec(axis, hier + 1, ref tup, leftMembers);
                        }
                    }
                }
            }

            /// <summary>
            /// Builds the axis's drilled-member set and its per-hierarchy all-level-0 flags in a
            /// single scan over every member of every tuple.
            /// </summary>
            private void FindDrilledMembers(int axis)
            {
                CompactAxisCalcInfo calcInfo = _compactCalcInfos[axis];
                int hierCount = _flatview.AxisHierarchyCount(axis);
                int maxTups = _flatview.AxisTupleCount(axis);
                HashSet<string> _drilled = calcInfo._drilledMembers = new HashSet<string>();

                bool[] _allHierMemsAreAll = calcInfo._allHierMemsAreAll = new bool[hierCount];
                for (int i = 0; i < _allHierMemsAreAll.Length; i++)
                {
                    // Only hierarchies with an All level can start true; the scan below can only
                    // turn a flag off.
                    _allHierMemsAreAll[i] = _allLevels[axis][i];
                }

                for (int tup = 0; tup < maxTups; tup++)
                {
                    for (int hier = 0; hier < hierCount; hier++)
                    {
                        var mi = _flatview.GetMemberInfo(axis, hier, tup);
                        if (mi.IsDrilled)
                        {
                            _drilled.Add(mi.UniqueName);
                        }
                        if (_allHierMemsAreAll[hier])
                        {
                            // Once false a flag stays false, so one member above level 0 settles
                            // it for the hierarchy.
                            _allHierMemsAreAll[hier] = mi.LevelNumber == 0;
                        }
                    }
                }
            }

            // Members like XL3_CELLTYPE_DIMENSIONLESS_MEASURES are not children
            private bool IsDrilled(int axis, int hier, int tup)
            {
                string un = _flatview.GetMemberInfo(axis, hier, tup).UniqueName;
                return IsDrilled(axis, un);
            }

            /// <summary>
            /// Looks the name up in the set from FindDrilledMembers, so every tuple repeating a
            /// drilled member counts as drilled, not only the one carrying the flag.
            /// </summary>
            private bool IsDrilled(int axis, string un)
            {
                return _compactCalcInfos[axis]._drilledMembers.Contains(un);
            }

            /// <summary>
            /// Compares each hierarchy left of hier with the members recorded on the way down; any
            /// difference means the tuple belongs to another parent and the current recursion level
            /// ends.
            /// </summary>
            private bool LeftMemsChanged(int axis, int hier, int tup, string[] leftMembers)
            {
                for (int h = hier - 1; h >= 0; h--)
                {
                    if (_flatview.GetMemberInfo(axis, h, tup).UniqueName != leftMembers[h])
                    {
                        return true;
                    }
                }
                return false;
            }

            /// <summary>
            /// A member is All only when its hierarchy has an All level and the member is at level
            /// 0; hierarchies without an All level never report All, so their level 0 members are
            /// written.
            /// </summary>
            private bool MemberIsAll(int axis, int hier, int tup)
            {
                if (_allLevels[axis][hier])
                {
                    return _flatview.GetMemberInfo(axis, hier, tup).LevelNumber == 0;
                }
                return false;
            }

            /// <summary>
            /// Read over the cellset once, but output compact view
            /// </summary>
            public void ReadCompactView()
            {
                // ToDictionary calls FindTuplesToWrite for each compact axis right away, so all
                // plans are complete before the replay starts.
                Dictionary<Axes, bool> hasTuples = _grid.CompactAxes.ToDictionary(ax => ax, ax => FindTuplesToWrite(ax));
                var wrapper = new XmlaCompactHandlerWrapper(_handler, this, hasTuples);
                // Replays the stored cellset through the wrapper; this second pass is all the
                // downstream handler receives.
                base.ReadAll(wrapper);
            }

            /// <summary>
            /// Forwards reader callbacks downstream, buffering compact-axis tuples so each can be
            /// written zero or more times, remapping cell ordinals to the reduced axes, and holding
            /// grand total headers and values until their section ends.
            /// </summary>
            private class XmlaCompactHandlerWrapper : QueryReaderHandler
            {
                /// <summary>
                /// Size table of the stored cellset, used to split an incoming cell ordinal into
                /// axis coordinates.
                /// </summary>
                internal int[] _originalCellsetAxisTotalSizes;

                /// <summary>
                /// Size table of the reduced cellset, used to build output ordinals.
                /// </summary>
                internal int[] _outputCellsetAxisTotalSizes;
                private OutputInfo[] _outputInfos;

                /// <summary>
                /// Setup output based on the axes that have tuples to write.
                /// </summary>
                internal XmlaCompactHandlerWrapper(QueryReaderHandler handler, XmlaCompactViewHandler view, Dictionary<Axes, bool> hasTuples)
                {
                    _handler = handler;
                    _compactview = view;

                    _originalCellsetAxisTotalSizes = _compactview._flatview.TotalSizes;
                    var outputCellSizes = new int[_originalCellsetAxisTotalSizes.Length];
                    // Each axis starts at its original tuple count; only compact axes with rows
                    // are replaced below.
                    for (int i = 0; i < _compactview._flatview.AxisCount; i++)
                    {
                        outputCellSizes[i] = _compactview._flatview.AxisTupleCount(i);
                    }

                    List<OutputInfo> outputInfos = new List<OutputInfo>();
                    foreach (KeyValuePair<Axes, bool> ax in hasTuples)
                    {
                        int pos = Axis.GetAxisPosition(ax.Key);
                        // Same position-indexed layout as _compactCalcInfos, with null at
                        // positions that are not compact.
                        while (outputInfos.Count <= pos)
                            outputInfos.Add(null);
                        OutputInfo oi = outputInfos[pos] = new OutputInfo();
                        oi._hasRows = ax.Value;

                        CompactAxisCalcInfo calcInfo = _compactview._compactCalcInfos[pos];

                        if (oi._hasRows)
                        {
                            // Sized by rowsToOutput, which includes the grand total line, so
                            // OutputGrandTotalTuple has a slot after the last WriteTuple.
                            calcInfo.MemberToWriteByTuple = new int[calcInfo.rowsToOutput];
                            calcInfo.LowestLevelByHierarchy = new int[_compactview._flatview.AxisHierarchyCount(pos)];
                            oi._rowTuple = new MemberInfo[_compactview._flatview.AxisHierarchyCount(pos)];

                            // outputInfos already holds this axis's entry with _hasRows set, which
                            // HasGrandTotal checks together with grandTotalTupleIndex.
                            if (HasGrandTotal(pos, outputInfos))
                            {
                                // A grand total on axis 1 holds one value per tuple of axis 0;
                                // every other position pairs with axis 1.
                                int otherAxis = (pos == 1) ? 0 : 1;
                                oi.grandTotalTuple = new MemberInfo[_compactview._flatview.AxisHierarchyCount(pos)];
                                oi.grandTotalValues = new CellInfo[_compactview._flatview.AxisTupleCount(otherAxis)];
                            }
                            // The reduced size is the planned line count, so partial lines and the
                            // moved grand total are counted.
                            outputCellSizes[pos] = calcInfo.tupleCount;
                        }
                    }
                    _outputInfos = outputInfos.ToArray();

                    // Built from the reduced counts so GetCellOrdinalFromTotalSizes yields
                    // ordinals in the compact layout.
                    _outputCellsetAxisTotalSizes = GetTotalSizes(outputCellSizes);
                }

                private XmlaCompactViewHandler _compactview;

                private QueryReaderHandler _handler;

                /// <summary>
                /// Replay state of one compact axis.
                /// </summary>
                private class OutputInfo
                {
                    internal bool _hasRows;
                    /// <summary>
                    /// Original index of the tuple now held in _rowTuple; -1 before any tuple has
                    /// begun.
                    /// </summary>
                    internal int inputTuple = -1;
                    /// <summary>
                    /// Index of the next output line, used as the slot in MemberToWriteByTuple.
                    /// </summary>
                    internal int outputTuple;
                    /// <summary>
                    /// Buffer for the members of the tuple being read, reused for every tuple.
                    /// </summary>
                    internal MemberInfo[] _rowTuple;
                    internal MemberInfo[] grandTotalTuple;
                    /// <summary>
                    /// Grand total cells indexed by their original coordinate on the other axis.
                    /// </summary>
                    internal CellInfo[] grandTotalValues;
                }

                private bool HasGrandTotal(int axis)
                {
                    return HasGrandTotal(axis, _outputInfos);
                }

                private bool HasGrandTotal(int axis, IList<OutputInfo> outputInfos)
                {
                    OutputInfo oi = outputInfos[axis];
                    CompactAxisCalcInfo calcInfo = _compactview._compactCalcInfos[axis];
                    // True only for a compact axis that has rows and whose plan found a grand
                    // total tuple.
                    return (oi != null) && oi._hasRows && (calcInfo.grandTotalTupleIndex != -1);
                }

                public override bool ReadAxes
                {
                    get { return _handler.ReadAxes; }
                }

                public override bool ReadAxesFilters
                {
                    get { return _handler.ReadAxesFilters; }
                }

                public override bool ReadAxesInfo
                {
                    get { return _handler.ReadAxesInfo; }
                }

                public override bool ReadCellData
                {
                    get { return _handler.ReadCellData; }
                }

                public override void OnBegin()
                {
                    _handler.OnBegin();
                }

                public override void OnBeforeAxesInfo()
                {
                    _handler.OnBeforeAxesInfo();
                }

                public override void OnFilterAxes(int DimensionIndex, string UniqueName)
                {
                    _handler.OnFilterAxes(DimensionIndex, UniqueName);
                }

                public override void OnAxesInfo(int Axis, string UniqueName, List<string> Properties)
                {
                    _handler.OnAxesInfo(Axis, UniqueName, Properties);
                }

                public override void OnAfterAxesInfo()
                {
                    _handler.OnAfterAxesInfo();
                }

                public override void OnBeforeAxes()
                {
                    _handler.OnBeforeAxes();
                }

                public override void OnAxes(int Axis, int DimensionIndex, string UniqueName, string Caption, string LevelName, int LevelNumber,
                                            MemberDisplayInfo DisplayInfo, PropertyCollection Properties)
                {
                    // Axes without an output entry are not compact and pass straight through.
                    if (Axis < 0 || Axis >= _outputInfos.Length || _outputInfos[Axis] == null)
                    {
                        _handler.OnAxes(Axis, DimensionIndex, UniqueName, Caption, LevelName, LevelNumber, DisplayInfo, Properties);
                    }
                    else
                    {
                        // Member 0 marks a new tuple, so the tuple buffered so far is complete and
                        // is flushed first; the last tuple is flushed in OnAfterAxes.
                        if (DimensionIndex == 0)
                        {
                            OnAfterTuple(Axis);
                        }

                        // Set "showing children" flag if we are drilled
                        if (!MemberDisplay.IsFlagSet(DisplayInfo, MemberDisplayInfo.IsDrilled))
                        {
                            // The flag is added for every name in the drilled set, so repeats of a
                            // drilled member also show as drilled.
                            if (_compactview.IsDrilled(Axis, UniqueName))
                            {
                                DisplayInfo |= MemberDisplayInfo.IsDrilled;
                            }
                        }
                        // Stored, not forwarded: what reaches the handler is decided when the
                        // tuple is flushed.
                        _outputInfos[Axis]._rowTuple[DimensionIndex] = new MemberInfo(Axis, DimensionIndex, UniqueName, Caption, LevelName, LevelNumber, DisplayInfo, Properties);
                    }
                }

                /// <summary>
                /// Flushes each compact axis's last tuple, then appends its grand total as the
                /// final line; UpdateGrid runs before the downstream OnAfterAxes, so the layout
                /// info is set when that handler ends its axes.
                /// </summary>
                public override void OnAfterAxes()
                {
                    // Don't forget the last tuple
                    for (int i = 0; i < _outputInfos.Length; i++)
                    {
                        if (_outputInfos[i] != null)
                        {
                            OnAfterTuple(i);
                            OutputGrandTotalTuple(i);
                        }
                    }
                    UpdateGrid();

                    _handler.OnAfterAxes();
                }

                /// <summary>
                /// Writes the buffered tuple as planned, then advances inputTuple; the first call,
                /// at the start of tuple 0, only moves inputTuple from -1 to 0.
                /// </summary>
                private void OnAfterTuple(int Axis)
                {
                    OutputInfo oi = _outputInfos[Axis];
                    if (oi.inputTuple != -1)
                    {
                        CompactAxisCalcInfo calcInfo = _compactview._compactCalcInfos[Axis];
                        int memberNeeded = calcInfo.rowMembersToWrite[oi.inputTuple];
                        // Tuples planned at -1 are dropped here.
                        if (memberNeeded != -1 && oi.inputTuple != calcInfo.grandTotalTupleIndex)
                        {
                            List<int> rr = calcInfo.rowRepeats[oi.inputTuple];
                            if (rr != null)
                            {
                                // Repeat uninteresting prior hiers
                                for (int i = 0; i < rr.Count; i++)
                                {
                                    // Partial lines come first, in increasing depth, then the
                                    // tuple's final line.
                                    WriteTuple(Axis, rr[i]);
                                }
                            }

                            WriteTuple(Axis, memberNeeded);
                        }
                        else if (oi.inputTuple == calcInfo.grandTotalTupleIndex)
                        {
                            // The grand total's members are kept for OutputGrandTotalTuple, since
                            // the next tuple overwrites the buffer.
                            for (int i = 0; i < oi._rowTuple.Length; i++)
                            {
                                oi.grandTotalTuple[i] = oi._rowTuple[i];
                            }
                        }
                    }

                    oi.inputTuple++;
                }

                /// <summary>
                /// Emits every member of the buffered tuple as one output line; the grid reads
                /// MemberToWriteByTuple to know which hierarchy to show on it.
                /// </summary>
                private void WriteTuple(int axis, int memToWrite)
                {
                    OutputInfo oi = _outputInfos[axis];
                    CompactAxisCalcInfo calcInfo = _compactview._compactCalcInfos[axis];
                    // Record the depth of this member
                    calcInfo.MemberToWriteByTuple[oi.outputTuple] = memToWrite;

                    for (int i = 0; i < oi._rowTuple.Length; i++)
                    {
                        MemberInfo mi = oi._rowTuple[i];
                        _handler.OnAxes(mi.Axis, mi.DimensionIndex, mi.UniqueName, mi.Caption, mi.LevelName, mi.LevelNumber, mi.DisplayInfo, mi.Properties);

                        // Levels come from all members written, including hierarchies not shown on
                        // this line.
                        calcInfo.LowestLevelByHierarchy[i] = Math.Max(calcInfo.LowestLevelByHierarchy[i], mi.LevelNumber);
                    }
                    oi.outputTuple++;
                }

                /// <summary>
                /// Update the grid compact axes info
                /// </summary>
                private void UpdateGrid()
                {
                    // Publishes the plan of each compact axis with rows; it runs after the grand
                    // total line so that slot is filled too.
                    for (int i = 0; i < _outputInfos.Length; i++)
                    {
                        OutputInfo oi = _outputInfos[i];
                        if (oi != null && oi._hasRows)
                        {
                            CompactAxisCalcInfo calcInfo = _compactview._compactCalcInfos[i];
                            if (calcInfo != null)
                            {
                                Axes ax = Axis.GetAxisEnum(i);
                                CompactLayoutInformation info = _compactview._grid.CompactLayoutInfo[ax];

                                // Copied into a new list, so later writes to the plan array don't
                                // reach the grid.
                                info.MemberToWriteByTuple = new List<int>(calcInfo.MemberToWriteByTuple);
                                info.LowestLevelByHierarchy = calcInfo.LowestLevelByHierarchy;
                            }
                        }
                    }
                }

                public override void OnBeforeCells()
                {
                    _handler.OnBeforeCells();
                }

                /// <summary>
                /// Returns true with cellIndex rewritten when the cell belongs in the reduced
                /// cellset; otherwise the out parameters tell which grand total, if any, the cell
                /// belongs to.
                /// </summary>
                private bool WriteCell(ref int cellIndex, out int grandTotalColumnIndex, out int grandTotalRowIndex)
                {
                    /**
                     * 1. For each cellset axis, get the index and then map to the output axis index.
                     *    If it is a multi-hier axis, then a number > 0 could map to 0 - multuiple _ cells.
                     * 2. If at least one axis is all grand total, we need the output index. Note this down.
                     */
                    int[] cs = GetCoordinatesFromTotalSizes(_originalCellsetAxisTotalSizes, cellIndex);
                    int?[] positions = new int?[_compactview._compactCalcInfos.Length];
                    bool[] isGrandTotal = new bool[_compactview._compactCalcInfos.Length];
                    for (int i = 0; i < _compactview._compactCalcInfos.Length; i++)
                    {
                        CompactAxisCalcInfo calcInfo = _compactview._compactCalcInfos[i];
                        if (calcInfo != null)
                        {
                            // K is the original tuple index on this axis and newK its output row,
                            // or -1.
                            int K = cs[i];
                            int newK = calcInfo.rowMapping[K];
                            positions[i] = newK;
                            // Each flag is true when this coordinate can be written directly: not
                            // the grand total tuple and mapped to a row.
                            isGrandTotal[i] = (K != calcInfo.grandTotalTupleIndex) && newK != -1;
                        }
                        else
                        {
                            isGrandTotal[i] = true; // To account for axes that do not have a compact calc info
                        }
                    }
                    // The cell goes out now only if every axis agrees; one grand total or unmapped
                    // coordinate diverts it.
                    bool isNotGrandTotal = isGrandTotal.All(x => x);

                    grandTotalColumnIndex = grandTotalRowIndex = -1;
                    if (isNotGrandTotal)
                    {
                        for (int i = 0; i < positions.Length; i++)
                        {
                            int? x = positions[i];
                            if (x.HasValue)
                            {
                                cs[i] = x.Value;
                            }
                        }

                        // Example with the rows compact and mapped [5,0,1,2,4] and three columns:
                        // original column 2, row 3 becomes column 2, row 2 in the reduced sizes.
                        cellIndex = GetCellOrdinalFromTotalSizes(_outputCellsetAxisTotalSizes, cs);
                    }
                    else
                    {
                        // A cell with an unmapped coordinate and no grand total coordinate leaves
                        // both indices at -1, and the callers drop it.
                        for (int i = 0; i < _compactview._compactCalcInfos.Length; i++)
                        {
                            CompactAxisCalcInfo calcInfo = _compactview._compactCalcInfos[i];
                            if (calcInfo != null && cs[i] == calcInfo.grandTotalTupleIndex)
                            {
                                // A grand total on axis 1 is keyed by the axis 0 coordinate and
                                // one on axis 0 by the axis 1 coordinate; at the intersection of
                                // both grand totals both indices are set.
                                int otherAxis = (i == 1) ? 0 : 1;
                                int GT_otherIndex = cs[otherAxis];
                                if (i == 1)
                                {
                                    grandTotalColumnIndex = GT_otherIndex;
                                }
                                else if (i == 0)
                                {
                                    grandTotalRowIndex = GT_otherIndex;
                                }
                            }
                        }
                    }

                    return isNotGrandTotal;
                }

                public override void OnCell(int CellIndex, double? Value, string FormatString, OrderedDictionary<string, string> Properties)
                {
                    // Diverted grand total cells are stored per axis and written out in
                    // OnAfterCells.
                    if (WriteCell(ref CellIndex, out int GT_columnIndex, out int GT_rowIndex))
                    {
                        _handler.OnCell(CellIndex, Value, FormatString, Properties);
                    }
                    else
                    {
                        // Both checks can hold for the corner cell, which is then stored for each
                        // axis.
                        if (GT_columnIndex != -1)
                            _outputInfos[1].grandTotalValues[GT_columnIndex] = new CellInfo(CellIndex, Value, FormatString, Properties);
                        if (GT_rowIndex != -1)
                            _outputInfos[0].grandTotalValues[GT_rowIndex] = new CellInfo(CellIndex, Value, FormatString, Properties);
                    }
                }

                public override void OnCell(int CellIndex, long ErrorNumber, string ErrorDescription, OrderedDictionary<string, string> Properties)
                {
                    // Same routing as the numeric overload, with the error kept in the stored
                    // CellInfo.
                    if (WriteCell(ref CellIndex, out int GT_columnIndex, out int GT_rowIndex))
                    {
                        _handler.OnCell(CellIndex, ErrorNumber, ErrorDescription, Properties);
                    }
                    else
                    {
                        if (GT_columnIndex != -1)
                            _outputInfos[1].grandTotalValues[GT_columnIndex] = new CellInfo(CellIndex, ErrorNumber, ErrorDescription, Properties);
                        if (GT_rowIndex != -1)
                            _outputInfos[0].grandTotalValues[GT_rowIndex] = new CellInfo(CellIndex, ErrorNumber, ErrorDescription, Properties);
                    }
                }

                public override void OnCell(int CellIndex, string Text, OrderedDictionary<string, string> Properties)
                {
                    // Same routing as the numeric overload, with the text kept in the stored
                    // CellInfo.
                    if (WriteCell(ref CellIndex, out int GT_columnIndex, out int GT_rowIndex))
                    {
                        _handler.OnCell(CellIndex, Text, Properties);
                    }
                    else
                    {
                        if (GT_columnIndex != -1)
                            _outputInfos[1].grandTotalValues[GT_columnIndex] = new CellInfo(CellIndex, Text, Properties);
                        if (GT_rowIndex != -1)
                            _outputInfos[0].grandTotalValues[GT_rowIndex] = new CellInfo(CellIndex, Text, Properties);
                    }
                }

                public override void OnCell(int CellIndex, bool? Value, OrderedDictionary<string, string> Properties)
                {
                    // Same routing as the numeric overload, with the boolean kept in the stored
                    // CellInfo.
                    if (WriteCell(ref CellIndex, out int GT_columnIndex, out int GT_rowIndex))
                    {
                        _handler.OnCell(CellIndex, Value, Properties);
                    }
                    else
                    {
                        if (GT_columnIndex != -1)
                            _outputInfos[1].grandTotalValues[GT_columnIndex] = new CellInfo(CellIndex, Value, Properties);
                        if (GT_rowIndex != -1)
                            _outputInfos[0].grandTotalValues[GT_rowIndex] = new CellInfo(CellIndex, Value, Properties);
                    }
                }

                public override void OnAfterCells()
                {
                    // Held grand total values are written after all regular cells and before the
                    // downstream OnAfterCells.
                    for (int i = 0; i < _outputInfos.Length; i++)
                    {
                        if (_outputInfos[i] != null)
                        {
                            OutputGrandTotalValues(i);
                        }
                    }
                    _handler.OnAfterCells();
                }

                private void OutputGrandTotalTuple(int axis)
                {
                    if (HasGrandTotal(axis))
                    {
                        CompactAxisCalcInfo calcInfo = _compactview._compactCalcInfos[axis];
                        OutputInfo oi = _outputInfos[axis];
                        // The grand total line shows hierarchy 0 and takes the last slot, since
                        // all regular lines are already written.
                        calcInfo.MemberToWriteByTuple[oi.outputTuple] = 0;
                        for (int i = 0; i < oi.grandTotalTuple.Length; i++)
                        {
                            MemberInfo mi = oi.grandTotalTuple[i];
                            // Each member keeps its unique name and level, but its caption becomes
                            // the localised Total text; axis and position come from the loop, not
                            // from the stored member.
                            _handler.OnAxes(axis, i, mi.UniqueName,
                                                     TextResources.GetString("Total", _compactview._langID), mi.LevelName, mi.LevelNumber,
                                                     mi.DisplayInfo, mi.Properties);
                        }
                        oi.outputTuple++;
                    }
                }

                private void OutputGrandTotalValues(int axis)
                {
                    if (HasGrandTotal(axis))
                    {
                        CompactAxisCalcInfo calcInfo = _compactview._compactCalcInfos[axis];
                        OutputInfo oi = _outputInfos[axis];
                        // The grand total line is the last output row of this axis; the coordinate
                        // on the other axis is filled per value below.
                        int[] gt_ords = (axis == 1) ? new int[] { 0, calcInfo.rowsToOutput - 1 } : new int[] { calcInfo.rowsToOutput - 1, 0 };

                        // Axis of the orthogonal axis is calculated
                        int otherAxis = (axis == 1) ? 0 : 1;
                        CompactAxisCalcInfo calcInfo2 = (otherAxis < _compactview._compactCalcInfos.Length) ? _compactview._compactCalcInfos[otherAxis] : null;
                        for (int i = 0; i < oi.grandTotalValues.Length; i++)
                        {
                            // Original other-axis indices go through that axis's rowMapping when
                            // it is compact, and -1 entries are skipped. In the earlier example, a
                            // row grand total stored for column 2, with columns not compact, lands
                            // at column 2, row 5.
                            int j = (calcInfo2 == null) ? i : calcInfo2.rowMapping[i];
                            if (j != -1)
                            {
                                // This is the grand total value along the specified axis - because a compact axis for the other axis
                                // is calculated.
                                gt_ords[otherAxis] = j;
                                int ordinal = GetCellOrdinalFromTotalSizes(_outputCellsetAxisTotalSizes, gt_ords);
                                CellInfo ci = oi.grandTotalValues[i];
                                // Written through the handler's OnCell with the stored value,
                                // format string and properties.
                                _handler.OnCell(ordinal, ci.Value, ci.FormatString, ci.Properties);
                            }
                        }
                    }
                }

                public override void OnFormatInfo(string defaultFormat, Dictionary<string, string> measureFormats)
                {
                    _handler.OnFormatInfo(defaultFormat, measureFormats);
                }

                public override void OnEnd()
                {
                    _handler.OnEnd();
                }

                public override void Cancel()
                {
                    _handler.Cancel();
                }
            }

            /// <summary>
            /// Runs once the backend has delivered everything into the stored cellset: finishes
            /// base storage, flattens and replays in compact form, so the downstream handler gets
            /// the whole result only now.
            /// </summary>
            public override void OnEnd()
            {
                base.OnEnd();

                SetupFlatView();
                ReadCompactView();
            }

            private void SetupFlatView()
            {
                Connection con = _grid.Report.Connection;

                // Flattened once per result, after base.OnEnd has completed the stored cellset.
                _flatview = new FlattenedCellset(this);

                _allLevels = new bool[_flatview.AxisCount][];
                for (int j = 0; j < _flatview.AxisCount; j++)
                {
                    int cnt = _flatview.AxisHierarchyCount(j);
                    _allLevels[j] = new bool[cnt];
                    for (int i = 0; i < cnt; i++)
                    {
                        string hierUN = _flatview.GetHier(j, i);
                        // Finds the level 0 row of the hierarchy in the level metadata, where
                        // First throws if there is none; a LEVEL_TYPE of 1 marks an All level in
                        // the levels schema rowset.
                        string lvl = (_levels.First(l => l["HIERARCHY_UNIQUE_NAME"] == hierUN && int.Parse(l["LEVEL_NUMBER"]) == 0))["LEVEL_TYPE"];
                        _allLevels[j][i] = int.Parse(lvl) == 1;
                    }
                }
            }
        }
    }
}
