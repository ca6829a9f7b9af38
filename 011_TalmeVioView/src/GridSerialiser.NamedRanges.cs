/*
 * Resolves typed named-range descriptors for a grid into sheet ranges, and writes fixed workbook
 * names that cover the grid's placeholder, clear and data areas. Rectangles come from the grid's
 * geometry queries (reference, data and member origins, the inclusive bottom-right cell and the
 * lists filled by GetGridAreas), and sheet.Cells turns them into ranges. Tuple-based descriptors
 * first turn their options into member unique names through dataEngine and conn, then look up the
 * matching column and row slices. AddRanges collects one range per slice, and the result is the
 * union of them all. Checkbox-formatted cells are also grouped into vertical runs of adjacent
 * cells.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

using TalmeVio.Collections;
using TalmeVio.Extensions;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.Resources;

namespace TalmeVio.View
{
    /// <summary>
    /// Class responsible for writing a grid to an excel document
    /// </summary>
    public abstract partial class GridSerialiser : SerialiserBase
    {
        /// <summary>
        /// Only runs when writeback defers scanning. The data named range covers the Unmerged
        /// rectangle that GetGridAreas reports, and the other area lists are ignored.
        /// </summary>
        private void SetupGridAreasNamedRanges()
        {
            if (grid.WritebackOptions.DoDeferScan)
            {
                List<Rectangle> ColumnAreas = null, ColumnMembersMerged = null, ColumnAreasAligned = null, ColumnMembersAligned = null, RowAreas = null, RowMembersMerged = null, RowAreasAligned = null, DataAligned = null, DataAreas = null, DataAreasAligned = null;
                Rectangle Unmerged = Rectangle.Empty;
                // The outputs are assigned by position, so the variable names here need not match
                // the names used at the other GetGridAreas calls.
                grid.GetGridAreas(out ColumnAreas, out ColumnMembersMerged, out ColumnAreasAligned, out ColumnMembersAligned, out RowAreas, out RowMembersMerged, out RowAreasAligned, out DataAligned, out DataAreas, out DataAreasAligned, out Unmerged);
                // Find and create named ranges for data areas
                var dataRange = sheet.Cells[Unmerged];
                CreateOrUpdateNamedRange(sheet.Workbook.Names, grid.GridAreaName_Data, dataRange, false);
            }
        }

        /// <summary>
        /// Returns null when the descriptor currently has nothing to point at, such as an empty
        /// cellset, an unknown hierarchy or a member that cannot be resolved. Unhandled types
        /// throw.
        /// </summary>
        private Model.Range GetRange(LinkedNamedRange<Grid.NamedRangeTypes> n)
        {
            switch (n.Type)
            {
                case Grid.NamedRangeTypes.HierarchyMembers:
                    {
                        Point originPoint = grid.GetReferenceOrigin();
                        Point bottomRight = grid.GetBottomRightPosition();

                        // The bottom-right position is inclusive, hence the +1. Origin (2,3) and
                        // bottom-right (5,7) give a rectangle 4 columns wide and 5 rows tall.
                        var filterRange = new Rectangle(originPoint.X, originPoint.Y, (bottomRight.X - originPoint.X) + 1, (bottomRight.Y - originPoint.Y) + 1);

                        return sheet.Cells[filterRange];
                    }

                case Grid.NamedRangeTypes.MembersDataAndLabels:
                    {
                        // Null only when the cellset and both axes are empty, so member labels are
                        // still named when there are no data values.
                        if (grid.EmptyCellset && grid.ColumnsEmpty && grid.RowsEmpty)
                        {
                            return null;
                        }

                        List<Rectangle> ColumnAreas = null, ColumnMembersMerged = null, ColumnAreasAligned = null, ColumnMembersAligned = null, RowAreas = null, RowMembersMerged = null, RowAreasAligned = null, RowMembersAligned = null, DataAreas = null, DataAreasAligned = null;
                        Rectangle Unmerged = Rectangle.Empty;
                        grid.GetGridAreas(out ColumnAreas, out ColumnMembersMerged, out ColumnAreasAligned, out ColumnMembersAligned, out RowAreas, out RowMembersMerged, out RowAreasAligned, out RowMembersAligned, out DataAreas, out DataAreasAligned, out Unmerged);
                        // An axis with no aligned member rectangles falls back to the data origin
                        // for its coordinate.
                        Point columnOrigin = ColumnMembersAligned.Count > 0 ? ColumnMembersAligned[0].Location : grid.GetDataOrigin();
                        Point rowOrigin = RowMembersAligned.Count > 0 ? RowMembersAligned[0].Location : grid.GetDataOrigin();

                        // X comes from the row members and Y from the column members, so the
                        // top-left corner sits above the row headers and left of the column
                        // headers. With row members at (1,4) and column members at (3,2), the
                        // range starts at (1,2).
                        Point unmergedOrigin = new Point(rowOrigin.X, columnOrigin.Y);
                        Point unmergedBottomRight = grid.GetBottomRightPosition();
                        var unmergedRange = new Rectangle(unmergedOrigin.X, unmergedOrigin.Y, (unmergedBottomRight.X - unmergedOrigin.X) + 1, (unmergedBottomRight.Y - unmergedOrigin.Y) + 1);
                        return sheet.Cells[unmergedRange];
                    }

                case Grid.NamedRangeTypes.Data:
                    {
                        if (grid.EmptyCellset)
                        {
                            return null;
                        }

                        Rectangle dataArea = grid.GetDataArea();
                        return sheet.Cells[dataArea];
                    }

                case Grid.NamedRangeTypes.LastDataCell:
                    {
                        if (grid.EmptyCellset)
                        {
                            return null;
                        }

                        Point unmergedBottomRight = grid.GetBottomRightPosition();
                        return sheet.Cells[unmergedBottomRight];
                    }

                case Grid.NamedRangeTypes.AxisMembers:
                    {
                        List<Rectangle> ColumnAreas = null, ColumnMembersMerged = null, ColumnAreasAligned = null, ColumnMembersAligned = null, RowAreas = null, RowMembersMerged = null, RowAreasAligned = null, RowMembersAligned = null, DataAreas = null, DataAreasAligned = null;
                        Rectangle Unmerged = Rectangle.Empty;
                        grid.GetGridAreas(out ColumnAreas, out ColumnMembersMerged, out ColumnAreasAligned, out ColumnMembersAligned, out RowAreas, out RowMembersMerged, out RowAreasAligned, out RowMembersAligned, out DataAreas, out DataAreasAligned, out Unmerged);

                        // An "axis" option value of 1 selects the column member rectangles, and
                        // any other value selects the row members. The cast fails if the option is
                        // not an integer variable.
                        var axisMembers = ((IVariable<int>)n.Options["axis"]).Value == 1 ? ColumnMembersAligned : RowMembersAligned;
                        return sheet.Cells[axisMembers];
                    }

                case Grid.NamedRangeTypes.MembersAndData:
                    var memberName = ((IVariable<string>)n.Options["hierarchy"]).Value;
                    // Rectangle.Empty means the hierarchy has no area in the grid, and that case
                    // returns null.
                    var row = grid.GetDimensionMemberArea(memberName);

                    if (row != Rectangle.Empty)
                    {
                        return sheet.Cells[row];
                    }
                    return null;

                case Grid.NamedRangeTypes.TupleMembersAndData:
                case Grid.NamedRangeTypes.TupleMembers:
                case Grid.NamedRangeTypes.TupleData:
                    {
                        List<Rectangle> ColMerge = null, ColMembers = null, ColAreas = null, ColAlign = null, RowAreas = null, RowMergePoints = null, RowAreasAligned = null, RowMembers = null, DataAreas = null, DataAreasAligned = null;
                        Rectangle Unmerged = Rectangle.Empty;
                        grid.GetGridAreas(out ColMerge, out ColMembers, out ColAreas, out ColAlign, out RowAreas, out RowMergePoints, out RowAreasAligned, out RowMembers, out DataAreas, out DataAreasAligned, out Unmerged);

                        // These flags are passed to AddRanges as addRangeForMembers and
                        // addRangeForData. TupleMembers gives only member cells, TupleData gives
                        // only data cells, and TupleMembersAndData gives both.
                        bool hasColMem = n.Type == Grid.NamedRangeTypes.TupleMembersAndData || n.Type == Grid.NamedRangeTypes.TupleMembers;
                        bool hasRowMem = n.Type == Grid.NamedRangeTypes.TupleMembersAndData || n.Type == Grid.NamedRangeTypes.TupleData;
                        List<Range> ranges = new List<Range>();
                        // A single option named "TalmeVioCalculation" selects slices by calculation
                        // name instead of by member tuples.
                        if (n.Options.Count == 1 && n.Options[0].Name == "TalmeVioCalculation")
                        {
                            // The single option must be a StringVariable holding the calculation
                            // name.
                            var calcName = ((StringVariable)n.Options[0]).Value;
                            grid.GetSlicesByGridColRow(dataEngine, new[] { calcName }, out List<int> cols, out List<int> rows, out bool onColumns, out bool onRows);
                            AddRanges(ColAlign, RowMembers, Unmerged, hasColMem, hasRowMem, ranges, cols, rows, onColumns, onRows);
                        }
                        else
                        {
                            // Get a list of argument lists for each argument set
                            // !!!!!NOTE!!!!! We rely here on Tuple lists always being in dimension order
                            List<Tuple<string, List<string>>> argMemberLists = new List<Tuple<string, List<string>>>();
                            // Each option becomes a pair of its name (used as the dimension) and
                            // its members. An array-valued option contributes all its strings, and
                            // any other option must hold a single string.
                            foreach (var arg in n.Options)
                            {
                                var argDimPair = System.Tuple.Create(arg.Name, new List<string>());
                                if (arg is IVariable<string[]> _args)
                                    argDimPair.Item2.AddRange(_args.Value);
                                else
                                    argDimPair.Item2.Add(((IVariable<string>)arg).Value);
                                argMemberLists.Add(argDimPair);
                            }

                            // Convert full uniqueNames to all member uniquenames necessary
                            for (int dimArgLists = argMemberLists.Count - 1; dimArgLists >= 0; --dimArgLists)
                            {
                                var argMemberList = argMemberLists[dimArgLists];
                                try
                                {
                                    for (int argList = 0; argList < argMemberList.Item2.Count; argList++)
                                    {
                                        argMemberList.Item2[argList] = dataEngine.GetMemberProp(conn,
                                            dataEngine.FixMemberName(conn, argMemberList.Item2[argList], argMemberList.Item1), "MEMBER_UNIQUE_NAME");
                                    }
                                }
                                catch (Data.Access.MetadataException)
                                {
                                    // A metadata failure on any single member makes the whole
                                    // range null rather than leaving it partly resolved.
                                    return null;
                                }
                            }

                            // Each member combination produced by Combine from the per-option
                            // lists is looked up as a slice, and its ranges are added to the same
                            // list.
                            foreach (var rows in argMemberLists.Select(m => m.Item2).ToList().Combine())
                            {
                                grid.GetSlicesByMember(dataEngine, rows, out List<int> cols, out List<int> rot, out bool onColumns, out bool onRows);
                                AddRanges(ColAlign, RowMembers, Unmerged, hasColMem, hasRowMem, ranges, cols, rot, onColumns, onRows);
                            }
                        }

                        // Every slice contributes to one union, so a single descriptor can name
                        // several disjoint blocks.
                        return Range.UnionAll(ranges);
                    }

                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Appends ranges for column and row slice indices given relative to the member and data
        /// origins. If neither oncols nor onrows is set, nothing is added.
        /// </summary>
        private void AddRanges(List<Rectangle> ColumnMembers, List<Rectangle> RowMembers, Rectangle Data, bool addRangeForMembers, bool addRangeForData, List<Model.Range> ranges, List<int> cols, List<int> rows, bool oncols, bool onrows)
        {
            if (addRangeForMembers)
            {
                if (oncols)
                {
                    var columns = grid.GetColumnsMemberOrigin();

                    foreach (var c in cols)
                    {
                        // One column per column slice, as tall as the number of column member
                        // rectangles. With origin (4,1), c=2 and 3 rectangles, the rectangle is at
                        // (6,1), 1 wide and 3 tall.
                        var r = new Rectangle(columns.X + c, columns.Y, 1, ColumnMembers.Count);
                        ranges.Add(sheet.Cells[r]);
                    }
                }
                if (onrows)
                {
                    var rowsMem = grid.GetRowsMemberOrigin();

                    foreach (var _r in rows)
                    {
                        // One row per row slice, as wide as the number of row member rectangles.
                        var r = new Rectangle(rowsMem.X, rowsMem.Y + _r, RowMembers.Count, 1);
                        ranges.Add(sheet.Cells[r]);
                    }
                }
            }

            if (addRangeForData)
            {
                var dataOrigin = grid.GetDataOrigin();

                // When slices exist on both axes, only the intersecting cells are named. cols
                // {0,2} with rows {1} give points (dx+0,dy+1) and (dx+2,dy+1).
                if (oncols && onrows)
                {
                    var points = new List<Point>();

                    foreach (var c in cols)
                    {
                        foreach (var r in rows)
                        {
                            points.Add(new Point(dataOrigin.X + c, dataOrigin.Y + r));
                        }
                    }

                    ranges.Add(sheet.Cells[points]);
                }
                else if (oncols)
                {
                    var rects = new List<Rectangle>();

                    foreach (var c in cols)
                    {
                        // A column-only slice covers its whole data column, with the height taken
                        // from the Data rectangle.
                        rects.Add(new Rectangle(dataOrigin.X + c, dataOrigin.Y, 1, Data.Height));
                    }

                    ranges.Add(sheet.Cells[rects]);
                }
                else if (onrows)
                {
                    var rects = new List<Rectangle>();

                    foreach (var r in rows)
                    {
                        // A row-only slice covers its whole data row, with the width taken from
                        // the Data rectangle.
                        rects.Add(new Rectangle(dataOrigin.X, dataOrigin.Y + r, Data.Width, 1));
                    }

                    ranges.Add(sheet.Cells[rects]);
                }
            }
        }

        private void SetupV5NamedRanges()
        {
            try
            {
                // Single quotes in the sheet name are doubled inside the quoted reference, so
                // "Q'1" becomes ='Q''1'!.
                string sheetPrefix = "='" + sheet.Name.Replace("'", "''") + "'!";

                string addr;
                int rows = grid.GetFilterRows();
                if (rows == 0)
                {
                    // Forces at least one row, so rows - 1 below never places the end above the
                    // grid position.
                    rows = 1;
                }

                // Add in the placeholder (which might be being used to put a webpage in a sheet)

                addr = SpreadsheetCommon.CellAddressAbsolute(grid.Position.X, grid.Position.Y);
                // The name is suffixed with the grid id, so each grid on the workbook gets its own
                // placeholder name.
                book.Names.Add("XL3GridPlaceHolder" + grid.Id, sheetPrefix + addr, ReferenceStyles.A1);

                // Add in the Clear command range.  This will delete values just from in
                // filter area.

                addr = SpreadsheetCommon.CellAddressAbsolute(grid.Position.X, grid.Position.Y);
                addr += ":";
                // The clear range spans GetFilterColumns()*2 + 1 columns from the grid position.
                // At position (1,1) with 3 filter columns and 2 rows, it ends 6 columns right and
                // 1 row down, at (7,2).
                addr += SpreadsheetCommon.CellAddressAbsolute(grid.Position.X + grid.GetFilterColumns() * 2, grid.Position.Y + rows - 1);
                book.Names.Add("XL3GridPlaceHolderClear" + grid.Id, sheetPrefix + addr, ReferenceStyles.A1);

                // Extended Clear command range.  This will keep values alive
                // in the filter and column header  areas.  Values will only be
                // cleared in the data area.  This makes for an easy way to clear the user's
                // inputs away so they can start entering new data.

                Point refOrig = grid.GetReferenceOrigin();
                Point dataOrig = grid.GetDataOrigin();

                addr = SpreadsheetCommon.CellAddressAbsolute(refOrig.X, refOrig.Y);
                addr += ":";
                // This simplifies to the data origin plus DataWidth - 1 and DataHeight - 1. With
                // data at (3,4) and a 5x2 data area, the range ends at (7,5).
                addr += SpreadsheetCommon.CellAddressAbsolute(refOrig.X + (dataOrig.X - refOrig.X) + grid.DataWidth - 1, refOrig.Y + (dataOrig.Y - refOrig.Y) + grid.DataHeight - 1);

                book.Names.Add("XL3GridPlaceHolderClearData" + grid.Id, sheetPrefix + addr, ReferenceStyles.A1);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns false if either collection is null, even when both are null.
        /// </summary>
        internal static bool HaveSameCount<T1, T2>(ICollection<T1> c1, ICollection<T2> c2)
        {
            return c1 != null && c2 != null && c1.Count == c2.Count;
        }

        /// <summary>
        /// An immutable pair of a sheet position and the string values for that cell.
        /// </summary>
        private struct VisualGridCellData
        {
            readonly Point position;
            readonly string[] values;

            internal VisualGridCellData(Point Position, string[] Values)
            {
                this.position = Position;
                this.values = Values;
            }

            public Point Position { get { return this.position; } }
            public string[] Values { get { return this.values; } }
        }

        /// <summary>
        /// Groups cells with the checkbox number format into vertical runs. Cells are sorted by
        /// column then row. Each run starts at the first remaining cell and grows while the next
        /// cell is in the same column and exactly one row lower. The run is yielded as a rectangle
        /// one column wide and then removed from the list. For example, (2,5), (2,6) and (2,8)
        /// yield (2,5,1,2) and then (2,8,1,1).
        /// </summary>
        internal static IEnumerable<Rectangle> GetCheckboxColumnRanges(Dictionary<Point, string> cellNumberFormats)
        {
            var pointsInColumns = cellNumberFormats.Where(kvp => kvp.Value == CheckboxNumberFormat).Select(kvp => kvp.Key).OrderBy(pt => pt.X).ThenBy(pt => pt.Y).ToList();
            while (pointsInColumns.Count > 0)
            {
                Point initPt = pointsInColumns[0];
                // r runs up to Count inclusive, so reaching the end of the list also closes the
                // current run.
                for (int r = 1; r <= pointsInColumns.Count; r++)
                {
                    bool continueSearching = false;
                    if (r != pointsInColumns.Count)
                    {
                        Point refPt = pointsInColumns[r];
                        if (refPt.X == initPt.X && refPt.Y == initPt.Y + r)
                        {
                            continueSearching = true;
                            continue;
                        }
                    }
                    if (!continueSearching)
                    {
                        // r equals the number of consecutive cells matched so far, so it is both
                        // the height and the count removed below.
                        Rectangle plainTextRect = new Rectangle(initPt.X, initPt.Y, 1, r);
                        yield return plainTextRect;
                        pointsInColumns.RemoveRange(0, r);
                        break;
                    }
                }
            }
        }

    }
}
