/*
 * Rewrites calculation formulas and maps grid selections sent from the browser onto members and
 * sheet cells. The ResolveFormula overloads replace placeholders in braces with member unique
 * names, with resolver output, or with table field names, scanning the formula right to left.
 * GridUiViewDecoder reads the parallel axis, dimension and member index lists from the request
 * parameters and looks them up in the grid's member axes. If the grid has no member axes or needs
 * rendering, it rebuilds them first and puts the original lists back on Dispose, so it is meant to
 * be used in a using block. GridUiMultiViewDecoder does the same for several grids at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using TalmeVio.Collections;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Model;
using TalmeVio.View;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Web.Mvc.Controller;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Mvc.View;
using TalmeVio.Web.Mvc.View.GridSerialising;
using TalmeVio.Web.Repository;
using TalmeVio.Web.Security;
using TalmeVio.Model.Charting;

namespace TalmeVio.Web.Site.MvcShim.Controller
{
    static class DispatcherBase
    {
        #region Resolve Formula
        /// <summary>
        /// Replaces each {n} whose contents parse as an integer with a comma-separated tuple of the
        /// unique names at index n of the axis members. Only dimensions of the axis that belong to
        /// the hierarchy of one of LinkedMembers are used, and other braced text is left alone.
        /// </summary>
        internal static string ResolveFormula(DataEngine de, string Formula, Grid grd, TalmeVio.Data.ReportDefinition.Axes axis, string[] LinkedMembers)
        {
            string ResolvedFormula = Formula;

            //prepare data
            var ax = grd.Report.Axes[axis];
            var MembersOnAxis = axis == TalmeVio.Data.ReportDefinition.Axes.Columns ? grd.MembersOnColumns : grd.MembersOnRows;

            // Hierarchy unique names of the linked members, compared below against the axis
            // dimension names.
            var LinkedDimensions = LinkedMembers.Select(mem => de.GetMemberProp(grd.Report.Connection, mem, "HIERARCHY_UNIQUE_NAME"));

            IEnumerable<string> SelectedDimensions;
            // Without dimension selections, the dimensions come from the dimensionality of the
            // first selection of the first member set. The null-conditional chain passes null when
            // the axis has no sets or selections.
            if (!ax.UsingDimensionSelections)
            {
                SelectedDimensions = de.GetSetDimensionality(grd.Report.Connection, ax.MemberSets.FirstOrDefault()?.MemberSelections?.FirstOrDefault()?.Item);
            }
            else
            {
                SelectedDimensions = ax.Dimensions.Select(d => d.UniqueName);
            }

            // An empty sequence makes DimIsLinked empty, so every numeric placeholder becomes an
            // empty pair of braces.
            if (SelectedDimensions == null)
                SelectedDimensions = Enumerable.Empty<string>();

            // Position i here must line up with MembersOnAxis[i], the grid's member list for the
            // i-th dimension of the axis.
            bool[] DimIsLinked = SelectedDimensions.Select(un => LinkedDimensions.Contains(un)).ToArray();

            //resolve formula
            int n = ResolvedFormula.LastIndexOf('}');
            // Working from the last '}' backwards means each replacement only shifts text to its
            // right, so m and the indexes still to be searched stay valid.
            while (n > -1)
            {
                int m = ResolvedFormula.LastIndexOf('{', n);
                // A '}' with no '{' before it ends the scan, and nothing to its left is resolved.
                if (m == -1)
                    break;

                int placeholderIndex;
                if (!int.TryParse(ResolvedFormula.Substring(m + 1, n - m - 1), out placeholderIndex))
                {
                    //ignore variables at this point
                }
                else
                {
                    string NewTupleString = "";
                    string comma = "";
                    // Example: with three dimensions where the first and third are linked, {2}
                    // becomes {[A].[x],[C].[z]}, using the members at index 2 of the first and
                    // third dimension lists.
                    for (int i = 0; i < DimIsLinked.Length; ++i)
                    {
                        if (DimIsLinked[i])
                        {
                            NewTupleString += comma + MembersOnAxis[i][placeholderIndex].UniqueName;
                            comma = ",";
                        }
                    }
                    // The braces themselves are kept; only the text between them is replaced.
                    ResolvedFormula = ResolvedFormula.Substring(0, m + 1) + NewTupleString + ResolvedFormula.Substring(n);
                }

                // Searching back from the '{' finds the next placeholder to the left.
                n = ResolvedFormula.LastIndexOf('}', m);
            }
            return ResolvedFormula;
        }


        /// <summary>
        /// Hands the work to CalculationResolver with the given tuple delimiters and flag, feeding
        /// it the formula and grid cells taken from the request parameters.
        /// </summary>
        internal static string ResolveFormula(IDispatcherParameters param, Grid grd, TalmeVio.Data.ReportDefinition.Axes axis, string TupOpen, string TupClose, bool ReqEquals)
        {
            var Resolver = new CalculationResolver(TupOpen, TupClose, ReqEquals);
            if (!string.IsNullOrEmpty(param.phGridCells))
            {
                // phGridCells holds ';'-separated cell descriptions, each parsed by the GridCell
                // constructor; a null or empty value adds none.
                var items = param.phGridCells.Split(Convert.ToChar(";"));
                for (int i = 0; i < items.Length; ++i)
                    Resolver.GridCells.Add(new CalculationResolver.GridCell(items[i]));
            }

            Resolver.EnteredFormula = param.phFormula;
            Resolver.ResolveFormula(grd, axis);
            return Resolver.ResolvedFormula;
        }


        /// <summary>
        /// Uses the same right-to-left scan as the axis overload, but {n} becomes the field name of
        /// spreadsheet column n of the table, with the braces kept. Non-integer contents are
        /// skipped.
        /// </summary>
        static internal string ResolveFormula(DataEngine de, string Formula, Table tbl)
        {
            string ResolvedFormula = Formula;

            //resolve formula
            int n = ResolvedFormula.LastIndexOf('}');
            while (n > -1)
            {
                int m = ResolvedFormula.LastIndexOf('{', n);
                if (m == -1)
                    break;

                int ColumnIndex;
                if (int.TryParse(ResolvedFormula.Substring(m + 1, n - m - 1), out ColumnIndex))
                {
                    string fieldName = tbl.SpreadsheetColumns[ColumnIndex].FieldName;
                    ResolvedFormula = ResolvedFormula.Substring(0, m + 1) + fieldName + ResolvedFormula.Substring(n);
                }

                n = ResolvedFormula.LastIndexOf('}', m);
            }
            return ResolvedFormula;
        }
        #endregion

        #region GridUiViewDecoder
        /// <summary>
        /// Wraps one grid for reading selections. GetSelectedMembers and GetSelectedCells read
        /// m_param, which only the two-argument constructor sets.
        /// </summary>
        internal class GridUiViewDecoder : IDisposable
        {
            IDispatcherParameters m_param;
            Grid m_grid;
            private bool m_RestoreOriginalMembers;
            private List<MemberInfoList> m_OriginalMemsOnColumns;
            private List<MemberInfoList> m_OriginalMemsOnRows;

            public GridUiViewDecoder(Grid grd)
            {
                m_grid = grd;
            }

            /// <summary>
            /// A null MembersOnColumns, or a book that reports the grid needs rendering, triggers a
            /// full ReplaceAll rebuild through WebGridSerialiser so the member axes exist. The
            /// previous lists, possibly null, are kept for Dispose.
            /// </summary>
            public GridUiViewDecoder(IDispatcherParameters param, Grid grd)
                : this(grd)
            {
                m_param = param;
                if (m_grid.MembersOnColumns == null || param.Controller.Book.GridRequiresRendering(m_grid))
                {
                    // Not visible, so grid members axes not set. Need to rebuild
                    m_RestoreOriginalMembers = true;
                    m_OriginalMemsOnColumns = m_grid.MembersOnColumns;
                    m_OriginalMemsOnRows = m_grid.MembersOnRows;

                    WebSheet ws = (WebSheet)param.Controller.Book.GetSheetForGrid(grd);
                    WebGridSerialiser serialiser = new WebGridSerialiser(param.DataEngine, param.Controller.Book, ws, m_grid, Grid.RefreshMode.ReplaceAll);
                    serialiser.RebuildGrid();
                }
                else
                {
                    m_RestoreOriginalMembers = false;
                }
            }

            /// <summary>
            /// Puts back the member lists saved by the constructor, undoing the rebuild; it does
            /// nothing when no rebuild happened.
            /// </summary>
            public void Dispose()
            {
                if (m_RestoreOriginalMembers)
                {
                    m_grid.MembersOnColumns = m_OriginalMemsOnColumns;
                    m_grid.MembersOnRows = m_OriginalMemsOnRows;
                }
            }


            public bool IsEmpty
            {
                get { return m_grid.DataWidth == 0; }
            }

            /// <summary>
            /// In a tabular layout with this axis compacted, the dimension index is looked up per
            /// cell from MemberToWriteByTuple and written back through the ref parameter, so the
            /// caller sees the dimension actually used.
            /// </summary>
            public MemberInfo GetMember(TalmeVio.Data.ReportDefinition.Axes Axis, ref int DimensionIndex, int CellIndex)
            {
                if (m_grid.Layout == MultidimensionalLayouts.Tabular && m_grid.CompactAxes.Contains(Axis))
                    DimensionIndex = m_grid.CompactLayoutInfo[Axis].MemberToWriteByTuple[CellIndex];

                var gridAxis = m_grid.MembersOnAxis(Axis);
                MemberInfoList gridDim = gridAxis[DimensionIndex];
                return gridDim[CellIndex];
            }

            public List<GridMemberCell> GetSelectedMembers()
            {
                return GetSelectedMembers(true);
            }
            /// <summary>
            /// The request's axis, dimension and member lists are parallel arrays read by position,
            /// and the length of the axis list sets how many are read. With distinct, a cell whose
            /// unique name was already collected is dropped and the first one kept, so the result
            /// stays in request order.
            /// </summary>
            public List<GridMemberCell> GetSelectedMembers(bool distinct)
            {
                List<GridMemberCell> result = new List<GridMemberCell>();
                int[] _DimensionList = m_param.DimensionList;
                int[] _MemberList = m_param.MemberList;
                int[] _AxisList = m_param.AxisList;

                for (int i = 0; i < _AxisList.Length; ++i)
                {
                    int AxisINT = _AxisList[i];
                    int DimensionIndex = _DimensionList[i];
                    int CellIndex = _MemberList[i];

                    // Axis code 1 means columns; every other value is treated as rows.
                    TalmeVio.Data.ReportDefinition.Axes axis = AxisINT == 1 ? TalmeVio.Data.ReportDefinition.Axes.Columns : TalmeVio.Data.ReportDefinition.Axes.Rows;

                    var mem = GetMember(axis, ref DimensionIndex, CellIndex);
                    GridMemberCell cell = new GridMemberCell(axis, DimensionIndex, CellIndex, mem.UniqueName, mem.MemberType);

                    bool found = false;
                    if (distinct)
                    {
                        foreach (GridMemberCell foundCell in result)
                        {
                            if (cell.UniqueName == foundCell.UniqueName)
                            {
                                found = true;
                                break;
                            }
                        }
                    }
                    if (!found)
                        result.Add(cell);
                }
                return result;
            }
            /// <summary>
            /// Turns each selected header cell into a sheet position from the axis member origin.
            /// On columns the cell index moves along X and the dimension index along Y; on rows it
            /// is the reverse. Example: columns origin (3,1), dimension 1, cell 4 gives (7,2).
            /// </summary>
            public List<System.Drawing.Point> GetSelectedCells()
            {
                List<System.Drawing.Point> result = new List<System.Drawing.Point>();
                int[] _DimensionList = m_param.DimensionList;
                int[] _MemberList = m_param.MemberList;
                int[] _AxisList = m_param.AxisList;
                var ColumnsDataOrigin = m_grid.GetColumnsMemberOrigin();
                var RowsDataOrigin = m_grid.GetRowsMemberOrigin();

                for (int i = 0; i < _AxisList.Length; ++i)
                {
                    int AxisINT = _AxisList[i];
                    int DimensionIndex = _DimensionList[i];
                    int CellIndex = _MemberList[i];
                    if (AxisINT == 1)
                        result.Add(new System.Drawing.Point(ColumnsDataOrigin.X + CellIndex, ColumnsDataOrigin.Y + DimensionIndex));
                    else
                        result.Add(new System.Drawing.Point(RowsDataOrigin.X + DimensionIndex, RowsDataOrigin.Y + CellIndex));
                }
                return result;
            }
        }

        /// <summary>
        /// Builds one GridUiViewDecoder per distinct grid and disposes them all together.
        /// </summary>
        internal class GridUiMultiViewDecoder : IDisposable
        {
            private List<GridUiViewDecoder> m_Views;

            public GridUiMultiViewDecoder(IDispatcherParameters param, List<Grid> Grids)
            {
                //must not check the same grid more than once
                m_Views = new List<GridUiViewDecoder>();

                // If a grid appeared twice, the second decoder could save the already rebuilt
                // lists as its originals. Since Dispose runs in list order, that restore would
                // come last and leave the rebuilt lists in place.
                var grids = new List<TalmeVio.Model.Grid>();
                foreach (var g in Grids)
                {
                    if (!grids.Contains(g))
                        grids.Add(g);
                }

                foreach (var g in grids)
                {
                    m_Views.Add(new GridUiViewDecoder(param, g));
                }
            }

            /// <summary>
            /// Restores each grid in the order the decoders were created.
            /// </summary>
            public void Dispose()
            {
                foreach (var view in m_Views)
                {
                    view.Dispose();
                }
            }

        }
        #endregion
    }
} 
