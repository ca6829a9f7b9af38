/*
 * Writes grid layout onto the sheet after the data values are in place: merged member labels for
 * client calculations and subtotals, checkbox formats with toggle formulas for boolean cells, and
 * micro charts drawn over data cells. SetVisualGrid is the micro-chart entry point. A filter
 * dimension whose only selection is a micro chart covers the whole data area; otherwise
 * micro-chart selections on the column and row axes are drawn, followed by linked micro-chart
 * members. Each chart path collects the data cells of its slice, splitting each cell's text on '&'
 * into parts, and writes the chart label into a header cell. It then picks a sheet drawing call by
 * chart type. All these methods share the grid and sheet fields and read values already written to
 * the sheet's data cells.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using TalmeVio.Collections;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Extensions;
using TalmeVio.Model;
using TalmeVio.View.Grids.ExternalMemberResolution;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.View
{
    public abstract partial class GridSerialiser : SerialiserBase
    {
        /// <summary>
        /// Picks the unique name for a client-calculated member at position MergeFrom + i on a
        /// dimension. When the calculation is linked to a real member on this hierarchy and that
        /// member is found nearby, its label cells are copied into the calculation's position. A
        /// calculation that shows its title on the outer dimension keeps its own name and copies
        /// nothing. The returned name can be null when the link chain does not cover this hierarchy
        /// or ends in an end or fixed position.
        /// </summary>
        private string MergeCalculation(Axes axis, List<Rectangle> properties,
            int DimIndex, MemberInfoList memsOnDim,
            MemberInfo info, Point p, int MergeOffset, int MergeFrom, int i)
        {
            var uniqueName = info.UniqueName;

            if (grid.Report.ClientCalculatedMembers[info.UniqueName] is ClientCalculatedMember clientCalculation
                && clientCalculation.TitleOnOuterDimension)
            {
                uniqueName = info.UniqueName;
            }
            else
            {
                LinkedMemberType lt;
                var insertBefore = false;
                // lt and insertBefore describe the last link followed in the chain, not
                // necessarily the first one.
                uniqueName = GetCalcRelatedUniqueName(info, memsOnDim.UniqueName, out lt, out insertBefore);
                var relatedPos = -1;

                switch (lt)
                {
                    case LinkedMemberType.Member:
                        {
                            // A calculation inserted before its related member sits ahead of it,
                            // so the search walks forward (+1); otherwise the member precedes it
                            // and the search walks backward. With MergeFrom 4, i 2 and
                            // insertBefore false, positions 5, 4, 3 down to 0 are checked until
                            // one has the related unique name.
                            var step = insertBefore ? +1 : -1;
                            var relPos = MergeFrom + i + step;

                            while (relPos >= 0 && relPos < memsOnDim.Count)
                            {
                                if (memsOnDim[relPos].UniqueName == uniqueName)
                                {
                                    relatedPos = relPos;
                                    break;
                                }

                                relPos += step;
                            }
                            break;
                        }
                    case LinkedMemberType.EndPosition:
                    case LinkedMemberType.FixedPosition:
                        break;
                    default:
                        throw new NotImplementedException();
                }

                // Only a related member actually found on this dimension is copied; end and fixed
                // positions leave the cell unchanged.
                if (relatedPos != -1)
                    CopyMember(axis, properties, DimIndex, p, MergeOffset, MergeFrom, i, relatedPos);
            }
            return uniqueName;
        }

        /// <summary>
        /// Follows the chain of linked calculations that starts at info and returns the unique name
        /// of the member the chain ends at for hierarchy hierUn. For example, if calculation A is
        /// linked on hierUn to calculation B and B is linked to member M, the result is M, and
        /// linkType and insertBefore come from B. Null is returned as soon as a link does not cover
        /// hierUn or is an end or fixed position.
        /// </summary>
        private string GetCalcRelatedUniqueName(MemberInfo info, string hierUn, out LinkedMemberType linkType, out bool insertBefore)
        {
            ILinkedCalculation cur = grid.Report.ClientCalculatedMembers[info.UniqueName];

            linkType = default;
            insertBefore = false;
            string root = null;

            while(cur != null)
            {
                // track the type we eventually use
                linkType = cur.LinkedMemberType;
                insertBefore = cur.InsertBefore;

                switch (linkType)
                {
                    case LinkedMemberType.Member:
                        // see if this calculated member links on this dimension
                        var idx = cur.LinkedDimensions.FindIndex(h => { return h == hierUn; });
                        // LinkedDimensions and LinkedMembers are read as parallel lists: the index
                        // of hierUn in the first picks the linked member in the second.
                        if (idx == -1)
                            return null;
                        // and figure out what we need off the end of that
                        // and see if it points to another member that needs checking
                        root = cur.LinkedMembers[idx];
                        // Looking the linked name up again continues the walk when that name is
                        // itself a calculation. The loop stops when this lookup gives no
                        // calculation, which leaves root as the answer.
                        cur = grid.Report.ClientCalculatedMembers[root];
                        break;
                    case LinkedMemberType.EndPosition:
                    case LinkedMemberType.FixedPosition:
                        // these don't need replacement or extra rows in the report
                        // we've already filtered on them so know the content should be the same
                        // just show the aggregation row
                        return null;
                    default:
                        throw new NotImplementedException();
                }
            }

            return root;
        }

        /// <summary>
        /// Picks the name for a subtotal member at position MergeFrom + i. When this dimension lies
        /// before the index the subtotal was found at, the nearest preceding regular member's label
        /// is copied into the subtotal's cells and that member's name is returned. Otherwise, or
        /// when no regular member precedes it, the subtotal's own name is returned.
        /// </summary>
        private string MergeSubtotal(Axes axis, List<Rectangle> properties,
            int DimIndex, MemberInfoList memsOnDim, MemberInfo info, Point p,
            int MergeOffset, int MergeFrom, int i)
        {
            string uniqueName = null;
            var hierUn = SubtotalMemberResolver.GetHierarchyUniqueNameFromSubtotal(info.UniqueName);
            var st = grid.Report.FindDimension(hierUn).Subtotal;
            
            if (DimIndex < st.FoundAtIndex)
            {
                // The walk skips back over subtotals and calculated members. For example, at
                // position 6, with positions 5 and 4 not regular members and position 3 a member,
                // position 3 is copied.
                var relatedPos = MergeFrom + i - 1;

                while (relatedPos > -1 && memsOnDim[relatedPos].MemberType != MemberInfo.MemberTypes.Member)
                    relatedPos--;

                if (relatedPos != -1)
                {
                    CopyMember(axis, properties, DimIndex, p, MergeOffset, MergeFrom, i, relatedPos);
                    uniqueName = memsOnDim[relatedPos].UniqueName;
                }
            }

            if (uniqueName == null)
                uniqueName = info.UniqueName;

            return uniqueName;
        }

        /// <summary>
        /// Copies the text of the label at copyFromPos into the label at MergeFrom + i, together
        /// with any property cells that follow the label. Both positions are taken relative to
        /// origin p.
        /// </summary>
        private void CopyMember(Axes axis, List<Rectangle> properties,
            int DimIndex, Point p, int MergeOffset, int MergeFrom, int i, int copyFromPos)
        {
            Point copyFromPoint;
            Point newPoint;

            // On the column axis, member positions run along X and MergeOffset selects the row. On
            // the row axis, positions run along Y and MergeOffset selects the column.
            if (axis == Axes.Columns)
            {
                copyFromPoint = new Point(p.X + copyFromPos, p.Y + MergeOffset);
                newPoint = new Point(p.X + MergeFrom + i, p.Y + MergeOffset);
            }
            else
            {
                copyFromPoint = new Point(p.X + MergeOffset, p.Y + copyFromPos);
                newPoint = new Point(p.X + MergeOffset, p.Y + MergeFrom + i);
            }

            Range copyFromRange = sheet.Cells[copyFromPoint];
            Range newRange = sheet.Cells[newPoint];

            // The leading apostrophe stores the copied text as literal text, so the sheet does not
            // read it as a number or formula.
            newRange.Formula = "'" + copyFromRange.Text;

            // properties holds one rectangle per dimension, and its Width is the number of
            // property cells next to that dimension's labels. With Width 2 on the rows axis, the
            // two cells to the right of the label are copied; on the columns axis, the two cells
            // below it are copied.
            if ((properties != null) && (properties.Count > DimIndex))
            {
                if (properties[DimIndex].Width > 0)
                {
                    Directions dir = axis == Axes.Rows ? Directions.Horizontal : Directions.Vertical;
                    for (int j = 0; j < properties[DimIndex].Width; j++)
                    {
                        copyFromRange = copyFromRange.Offset(1, dir);
                        newRange = newRange.Offset(1, dir);
                        newRange.Formula = "'" + copyFromRange.Text;
                    }
                }
            }
        }

        /// <summary>
        /// Applies the checkbox number format to data cells chosen by default column formats,
        /// default row formats and single-cell formats. When writeback is allowed, it also writes
        /// toggle formulas over those cells. It runs only when booleans render as integers with a
        /// checkbox format and format information exists.
        /// </summary>
        private void SetCheckboxToggleLinks()
        {
            if (grid.BooleanRenderType != Grid.BooleanRenderTypes.IntWithCheckboxFormat || grid.FormatInfo == null)
                return;

            Rectangle dataArea = grid.GetDataArea();

            if (grid.FormatInfo.DefaultColumnNumberFormats?.Count > 0)
            {
                foreach(var fmt in grid.FormatInfo.DefaultColumnNumberFormats)
                {
                    if (fmt.Value == CheckboxNumberFormat)
                        SetRangeAsCheckbox(fmt.Key, Directions.Vertical);
                }
            }
            // When every column member has a checkbox column format, the whole data area has
            // already been formatted, so the row and cell formats below are skipped.
            if (HasSameCount(grid.FormatInfo.DefaultColumnNumberFormats, grid.MembersOnColumns.FirstOrDefault()))
            {
                if (grid.FormatInfo.DefaultColumnNumberFormats.Values.All(x => x == CheckboxNumberFormat))
                    return;
            }
            // The format key is used directly as the sheet column or row coordinate, and the
            // rectangle spans the full height or width of the data area.
            void SetRangeAsCheckbox(int index, Directions dir)
            {
                Rectangle rect = dir == Directions.Vertical ?
                    new Rectangle(index, dataArea.Top, 1, dataArea.Height) :
                    new Rectangle(dataArea.Left, index, dataArea.Width, 1);

                SetRectAsCheckbox(rect, dir);
            }

            // Sets rect to the checkbox format. If writeback is allowed, it groups consecutive
            // cells with equal values along dir into runs and writes one toggle formula per run,
            // built from that run's value.
            void SetRectAsCheckbox(Rectangle rect, Directions dir)
            {
                Range range = sheet.Cells[rect];
                range.NumberFormat = CheckboxNumberFormat;

                if (grid.WritebackOptions.AllowWriteback)
                {
                    int toggles, andChangeRow, andNext;
                    // Vertical advances the first index of the value array and horizontal advances
                    // the second.
                    if (dir == Directions.Vertical)
                    {
                        toggles = rect.Height;
                        andChangeRow = 0;
                        andNext = 1;
                    }
                    else
                    {
                        toggles = rect.Width;
                        andChangeRow = 1;
                        andNext = 0;
                    }

                    // The values are read once, and the array's lower bounds are added so indexing
                    // works whatever base the array uses.
                    object[,] vz = range.ValueArray;
                    int vzr = vz.GetLowerBound(1);
                    int vzc = vz.GetLowerBound(0);
                    // Guid.Empty acts as a sentinel that no cell value equals. It makes the first
                    // cell always open a run, and the extra pass at i == toggles closes the last
                    // run.
                    object lastVal = Guid.Empty;
                    int lastC = -1;

                    for (int i = 0; i < toggles + 1; i++)
                    {
                        object thisVal = i == toggles ? Guid.Empty : vz[vzc + i * andNext, vzr + i * andChangeRow];

                        if (!object.Equals(thisVal, lastVal))
                        {
                            // A lastC of -1 means no run is open yet, and runs of empty cells get
                            // no formula. For example, values 1, 1, 0 and null down a column give
                            // one formula over the first two cells, one over the third, and none
                            // over the fourth.
                            if (lastC != -1 && lastVal != null)
                            {
                                int Count = i - lastC;
                                string formula = LinkController.GetToggleBooleanFormula(lastVal);
                                Rectangle apply;
                                if (dir == Directions.Vertical)
                                {
                                    apply = new Rectangle(rect.Left, rect.Top + lastC, 1, Count);
                                }
                                else
                                {
                                    apply = new Rectangle(rect.Left + lastC, rect.Top, Count, 1);
                                }
                                // The same formula is written to every cell of the run at once.
                                sheet.Cells[apply].Formula = formula;
                            }

                            lastC = i;
                            lastVal = thisVal;
                        }
                    }
                }
            }


            if (grid.FormatInfo.DefaultRowNumberFormats?.Count > 0)
            {
                foreach(var fmt in grid.FormatInfo.DefaultRowNumberFormats)
                {
                    if (fmt.Value == CheckboxNumberFormat)
                        SetRangeAsCheckbox(fmt.Key, Directions.Horizontal);
                }
            }

            if (grid.FormatInfo.CellNumberFormats?.Count > 0)
            {
                foreach(var rect in GetCheckboxRectangles(grid.FormatInfo.CellNumberFormats))
                {
                    SetRectAsCheckbox(rect, Directions.Vertical);
                }
            }
        }

        /// <summary>
        /// Draws every micro chart in the report. A chart found in the filters replaces all
        /// per-axis charts; otherwise axis selections are drawn before linked members.
        /// </summary>
        private void SetVisualGrid()
        {
            SetVisualGridOnFilters(out var SetWholeGrid);

            if (!SetWholeGrid)
            {
                SetVisualGridOnAxis(Axes.Columns);
                SetVisualGridOnAxis(Axes.Rows);

                SetVisualGridLinks();
            }
        }

        /// <summary>
        /// Only the first filter dimension whose single selection is a micro chart is drawn.
        /// Finding one sets SetWholeGrid, which makes the caller skip the axis passes.
        /// </summary>
        private void SetVisualGridOnFilters(out bool SetWholeGrid)
        {
            SetWholeGrid = false;

            // only filters can set the entire grid
            DimensionCollection dims = grid.Report.Axes[Axes.Filters].Dimensions;

            for (int DimensionIndex = 0; DimensionIndex < dims.Count; DimensionIndex++)
            {
                Dimension dim = dims[DimensionIndex];

                // A filter with several selections never draws a chart here, even if one of them
                // is a micro chart.
                if ((dim.MemberSelections.Count == 1) && (dim.MemberSelections[0].IsMicroChart))
                {
                    SetVisualGrid(Axes.Filters, dim, DimensionIndex, (MicroChartMember)dim.MemberSelections[0].Item);
                    SetWholeGrid = true;
                    return;
                }
            }
        }

        /// <summary>
        /// Axes that do not use dimension selections are skipped. Otherwise every micro-chart
        /// selection on each dimension is drawn separately, in dimension order.
        /// </summary>
        private void SetVisualGridOnAxis(Axes axis)
        {
            if (!grid.Report.Axes[axis].UsingDimensionSelections)
            {
                return;
            }

            DimensionCollection dims = grid.Report.Axes[axis].Dimensions;

            for (int DimensionIndex = 0; DimensionIndex < dims.Count; DimensionIndex++)
            {
                Dimension dim = dims[DimensionIndex];

                foreach (var selection in dim.MemberSelections)
                {
                    if (selection.IsMicroChart)
                        SetVisualGrid(axis, dim, DimensionIndex, (MicroChartMember)selection.Item);
                }
            }
        }

        /// <summary>
        /// Linked micro-chart members found on the filters or any other axis are ignored; only
        /// column and row placements are drawn.
        /// </summary>
        private void SetVisualGridLinks()
        {
            foreach(var member in grid.Report.MicroChartLinkedMembers)
            {
                if (member.FoundOnAxis == Axes.Columns
                    || member.FoundOnAxis == Axes.Rows)
                {
                    SetVisualGrid(member);
                }
            }
        }

        /// <summary>
        /// Gathers the cells of one selection, including the number-to-text conversion, inside the
        /// SerialisationCulture scope. The chart is drawn after that scope is disposed.
        /// </summary>
        private void SetVisualGrid(Axes axis, Dimension dim, int DimensionIndex, MicroChartMember chartmember)
        {
            List<Point> TitleCells;
            List<VisualGridCellData> Cells;
            using (SerialisationCulture.BeginSerialisation())
            {
                GetVisualGridValues(axis, dim, DimensionIndex, chartmember, out TitleCells, out Cells);
            }

            SetVisualGrid(chartmember, Cells, TitleCells);
        }

        /// <summary>
        /// Draws a linked micro-chart member at the positions it was found at. Dimension index 0
        /// puts the chart label on the first member line of that axis.
        /// </summary>
        private void SetVisualGrid(MicroChartMemberWithLink chartmember)
        {
            List<Point> TitleCells;
            List<VisualGridCellData> Cells;
            using (SerialisationCulture.BeginSerialisation())
            {
                bool onCols = chartmember.FoundOnAxis == Axes.Columns;
                // Any axis other than columns is treated as rows; the caller only passes column
                // and row members.
                bool onRows = !onCols;

                var cols = onCols ? chartmember.FoundAtPositions : null;
                var rows = onRows ? chartmember.FoundAtPositions : null;

                GetVisualGridValues(chartmember, 0, onCols, onRows, cols, rows, out TitleCells, out Cells);
            }

            SetVisualGrid(chartmember, Cells, TitleCells);
        }

        /// <summary>
        /// Chooses the drawing call from the chart type. None and any value not listed fall back to
        /// micro lines. Only bar, bullet and lolliplot charts receive the title cells.
        /// </summary>
        private void SetVisualGrid(MicroChartMember chartmember, List<VisualGridCellData> Cells, List<Point> TitleCells)
        {
            switch ((MicroChartTypes)chartmember.ChartType)
            {
                case MicroChartTypes.None:
                default:
                    AddMicroLines(Cells, chartmember);
                    break;
                case MicroChartTypes.Compare:
                    AddCompareCharts(Cells, chartmember);
                    break;
                case MicroChartTypes.Columns:
                    AddMicroColumns(Cells, chartmember);
                    break;
                case MicroChartTypes.WinLose:
                    AddMicroWinLose(Cells, chartmember);
                    break;
                case MicroChartTypes.Bar:
                    AddMicroBar(TitleCells, Cells, chartmember);
                    break;
                case MicroChartTypes.Bullet:
                    AddMicroBullet(TitleCells, Cells, chartmember);
                    break;
                case MicroChartTypes.Icon:
                    AddMicroIcon(Cells, chartmember);
                    break;
                case MicroChartTypes.Horizon:
                    AddMicroHorizon(Cells, chartmember);
                    break;
                case MicroChartTypes.SparkBoxPlot:
                    AddSparkBoxPlot(Cells, chartmember);
                    break;
                case MicroChartTypes.SparkDotPlot:
                    AddSparkDotPlot(Cells, chartmember);
                    break;
                case MicroChartTypes.Lolliplot:
                    AddLolliplot(TitleCells, Cells, chartmember);
                    break;
                case MicroChartTypes.Heatmap:
                    AddHeatMap(Cells, chartmember);
                    break;
            }
        }

        /// <summary>
        /// Draws a lolliplot from each cell's value and optional reference parts, using the min and
        /// max parts when both are present.
        /// </summary>
        private void AddLolliplot(List<Point> TitleCells, List<VisualGridCellData> Cells, MicroChartMember chartmember)
        {
            List<double?> valueList = ConvertVisualGridCalcPartToDoubleList(chartmember, "value", Cells);
            double? min = ConvertVisualGridCalcPartToDouble(chartmember, "min", Cells);
            double? max = ConvertVisualGridCalcPartToDouble(chartmember, "max", Cells);
            List<double?> referencelist = ConvertVisualGridCalcPartToDoubleList(chartmember, "reference", Cells);

            // calculate min/max from min/max of value array if we don't have them
            if (!min.HasValue || !max.HasValue)
            {
                // Missing bounds are taken from the values, starting from 0, so the range always
                // includes zero. Values 3, 7 and null give min 0 and max 7, while -2 and 5 give
                // min -2 and max 5.
                double valueMin = 0;
                double valueMax = 0;
                foreach(var nv in valueList)
                {
                    if (nv.HasValue)
                    {
                        valueMin = Math.Min(nv.Value, valueMin);
                        valueMax = Math.Max(nv.Value, valueMax);
                    }
                }
                if (!min.HasValue)
                    min = valueMin;
                if (!max.HasValue)
                    max = valueMax;
            }

            MicroLolliplotArguments args = new MicroLolliplotArguments(TitleCells);

            for (int i = 0; i < valueList.Count; i++)
            {
                double? reference = null;
                // When the reference list is shorter than the value list, its last entry is reused
                // for the remaining cells.
                if (referencelist != null)
                    reference = i < referencelist.Count ? referencelist[i] : referencelist.Last();

                // valueList[i] is paired with Cells[i].Position, so the converted lists are
                // expected to follow the order of Cells.
                args.Add(new MicroLolliplotArgument(Cells[i].Position, valueList[i], reference, false));
            }

            sheet.AddLolliPlot(chartmember.Parameters, args, min.Value, max.Value);
        }

        /// <summary>
        /// Collects the cells and title positions for one micro-chart selection. On the filter axis
        /// the chart covers the whole data area and its label goes into the filter area. On columns
        /// or rows, the slices holding the chart member are found, marked as client-calculated
        /// members and passed to the slice overload.
        /// </summary>
        private void GetVisualGridValues(Axes axis, Dimension dim, int DimIndex, MicroChartMember chartmember,
            out List<Point> TitleCells, out List<VisualGridCellData> Cells)
        {
            if (axis == Axes.Filters)
            {
                string chartName = ReportController.GetMicrochartLabel(chartmember);
                Point DataOrigin;
                Point filtersOrigin;
                DataOrigin = grid.GetDataOrigin();
                filtersOrigin = grid.GetFiltersOrigin();
                // The label goes one column to the right of the filter origin, on the row of this
                // filter dimension.
                sheet.Cells[filtersOrigin.Y + DimIndex, filtersOrigin.X + 1].Formula = "'" + chartName;

                TitleCells = new List<Point>();
                Cells = new List<VisualGridCellData>();

                // The data area is scanned column by column, top to bottom, and no title cells are
                // recorded for a filter chart.
                for (int x = 0; x < grid.DataWidth; x++)
                {
                    for (int y = 0; y < grid.DataHeight; y++)
                    {
                        Point p = new Point(DataOrigin.X + x, DataOrigin.Y + y);
                        string[] cals = GetVisualGridCalcParts(sheet.Cells[p.Y, p.X]);
                        if (cals != null)
                            Cells.Add(new VisualGridCellData(p, cals));
                    }
                }
                return;
            }
            else
            {
                // Finds the column and row slice indexes where this dimension's member is the
                // chart member. onCols and onRows report the axis on which it was found.
                grid.GetSlicesByMember(dataEngine, new[] { dim.UniqueName },
                    new Predicate<MemberInfo>[] { gmi => gmi.UniqueName == chartmember.UniqueName },
                    out var cols, out var rows, out var onCols, out var onRows);
                
                // A member is relabelled only when the axis it was found on matches the
                // selection's axis.
                if (axis == Axes.Columns && onCols)
                {
                    UpdateMemberTypes(grid.MembersOnColumns, DimIndex, cols, MemberInfo.MemberTypes.ClientCalculatedMember);
                }
                else if(axis == Axes.Rows && onRows)
                {
                    UpdateMemberTypes(grid.MembersOnRows, DimIndex, rows, MemberInfo.MemberTypes.ClientCalculatedMember);
                }

                GetVisualGridValues(chartmember,DimIndex, onCols, onRows, cols, rows, out TitleCells, out Cells);
                return;
            }

        }

        /// <summary>
        /// Replaces each member at the given positions on dimension DimIndex with a new MemberInfo.
        /// The new one copies the name, caption, level, display info and properties but takes
        /// memberType. When row members are passed in, the cols list holds row positions.
        /// </summary>
        private static void UpdateMemberTypes(List<MemberInfoList> members, int DimIndex, List<int> cols, MemberInfo.MemberTypes memberType)
        {
            foreach (var col in cols)
            {
                var mi = members[DimIndex][col];
                members[DimIndex][col]
                    = new MemberInfo(mi.UniqueName, mi.Caption, mi.LevelNumber, mi.DisplayInfo, mi.Props, memberType);
            }
        }

        /// <summary>
        /// Writes the chart label into the header cell of each slice and collects every data cell
        /// of those slices that holds parts. When the member appears on both axes, columns take
        /// precedence; when it appears on neither, both lists stay empty. The data origin is
        /// returned in every case.
        /// </summary>
        private Point GetVisualGridValues(MicroChartMember chartmember, int DimIndex, bool onCols, bool onRows,
            List<int> cols, List<int> rows, out List<Point> TitleCells, out List<VisualGridCellData> Cells)
        {
            string chartName = ReportController.GetMicrochartLabel(chartmember);

            Point DataOrigin = grid.GetDataOrigin();

            TitleCells = new List<Point>();
            Cells = new List<VisualGridCellData>();

            if (onCols && cols != null)
            {
                Point ColMembersOrigin = grid.GetColumnsMemberOrigin();

                foreach (int col in cols)
                {
                    // Hidden column members get neither a label nor a title cell, so chart types
                    // that use title cells receive fewer entries.
                    if (grid.HideColumnMembers == false)
                    {
                        Point colLabelCell = new Point(ColMembersOrigin.X + col, ColMembersOrigin.Y + DimIndex);
                        TitleCells.Add(colLabelCell);
                        sheet.Cells[colLabelCell.Y, colLabelCell.X].Formula = "'" + chartName;
                    }

                    // Each column slice adds its data cells from top to bottom. For example, slice
                    // 3 with a data height of 4 visits data rows 0 to 3 in column DataOrigin.X +
                    // 3.
                    for (int y = 0; y < grid.DataHeight; y++)
                    {
                        Point p = new Point(DataOrigin.X + col, DataOrigin.Y + y);
                        string[] cals = GetVisualGridCalcParts(sheet.Cells[p.Y, p.X]);
                        if (cals != null)
                            Cells.Add(new VisualGridCellData(p, cals));
                    }
                }

                return DataOrigin;
            }
            else if (onRows && rows != null)
            {
                Point RowMembersOrigin = grid.GetRowsMemberOrigin();

                foreach (int row in rows)
                {
                    // Row slices mirror column slices: the label goes in the member column for
                    // DimIndex, and data cells are collected from left to right.
                    if (grid.HideRowMembers == false)
                    {
                        Point rowLabelCell = new Point(RowMembersOrigin.X + DimIndex, RowMembersOrigin.Y + row);
                        TitleCells.Add(rowLabelCell);
                        sheet.Cells[rowLabelCell.Y, rowLabelCell.X].Formula = "'" + chartName;
                    }

                    for (int x = 0; x < grid.DataWidth; x++)
                    {
                        Point p = new Point(DataOrigin.X + x, DataOrigin.Y + row);
                        string[] cals = GetVisualGridCalcParts(sheet.Cells[p.Y, p.X]);
                        if (cals != null)
                            Cells.Add(new VisualGridCellData(p, cals));
                    }
                }

                return DataOrigin;
            }
            else
            {
                return DataOrigin;
            }
        }

        /// <summary>
        /// Splits a data cell into its text parts. A number becomes a single part, and text is
        /// split on '&amp;', so "5&amp;2&amp;9" gives three parts. Empty text and any other value
        /// type give null, and such cells are left out of the chart.
        /// </summary>
        private string[] GetVisualGridCalcParts(Range cell)
        {
            switch (cell.ValueType)
            {
                case CellValueTypes.Number:
                    // This conversion uses the current culture, and in these paths it runs inside
                    // the SerialisationCulture scope opened by the callers.
                    return new[] { ((double)cell.Value).ToString() };
                case CellValueTypes.Text:
                    string makeup = (string)cell.Value;
                    if (string.IsNullOrEmpty(makeup))
                        return null;
                    return makeup.Split('&');
            }
            return null;
        }

        /// <summary>
        /// Draws one compare chart per cell from its value part and optional reference part.
        /// </summary>
        private void AddCompareCharts(List<VisualGridCellData> Cells, MicroChartMember chartmember)
        {
            List<double?> valueList = ConvertVisualGridCalcPartToDoubleList(chartmember, "value", Cells);
            List<double?> referencelist = ConvertVisualGridCalcPartToDoubleList(chartmember, "reference", Cells);
            MicroCompareChartArguments args = new MicroCompareChartArguments();
            for (int i = 0; i < valueList.Count; i++)
            {
                // When no reference part exists, every reference is passed as null.
                args.Add(new MicroCompareChartArgument(Cells[i].Position, valueList[i], referencelist == null ? null : referencelist[i]));
            }
            sheet.AddCompareChart(chartmember.Parameters, args);
        }

        /// <summary>
        /// Draws micro lines where each cell carries arrays of values, lower bounds, upper bounds
        /// and references, plus a single min and max. Any optional part that is absent is passed as
        /// null for every cell.
        /// </summary>
        private void AddMicroLines(List<VisualGridCellData> Cells, MicroChartMember chartmember)
        {
            List<double?[]> valueList = ConvertVisualGridCalcPartToDoubleArrayList(chartmember, "value", Cells);
            List<double?[]> lowerboundlist = ConvertVisualGridCalcPartToDoubleArrayList(chartmember, "lowerbound", Cells);
            List<double?[]> upperboundlist = ConvertVisualGridCalcPartToDoubleArrayList(chartmember, "upperbound", Cells);

            List<double?> minList = ConvertVisualGridCalcPartToDoubleList(chartmember, "min", Cells);
            List<double?> maxList = ConvertVisualGridCalcPartToDoubleList(chartmember, "max", Cells);
            List<double?[]> referencelist = ConvertVisualGridCalcPartToDoubleArrayList(chartmember, "reference", Cells);

            MicroLineArguments args = new MicroLineArguments();
            for (int i = 0; i < valueList.Count; i++)
            {
                args.Add(new MicroLineArgument(Cells[i].Position, valueList[i],
                    lowerboundlist == null ? null : lowerboundlist[i],
                    upperboundlist == null ? null : upperboundlist[i],
                    minList == null ? null : minList[i],
                    maxList == null ? null : maxList[i],
                    referencelist == null ? null : referencelist[i]));
            }
            sheet.AddMicroLines(chartmember.Parameters, args);
        }

        /// <summary>
        /// Draws one spark box plot per cell from that cell's array of values only.
        /// </summary>
        private void AddSparkBoxPlot(List<VisualGridCellData> Cells, MicroChartMember chartmember)
        {
            List<double?[]> valueList = ConvertVisualGridCalcPartToDoubleArrayList(chartmember, "value", Cells);

            MicroBoxArguments args = new MicroBoxArguments();
            for (int i = 0; i < valueList.Count; i++)
            {
                args.Add(new MicroBoxArgument(Cells[i].Position, valueList[i]));
            }
            sheet.AddMicroBox(chartmember.Parameters, args);
        }

        /// <summary>
        /// Draws one spark dot plot per cell from that cell's array of values only.
        /// </summary>
        private void AddSparkDotPlot(List<VisualGridCellData> Cells, MicroChartMember chartmember)
        {
            List<double?[]> valueList = ConvertVisualGridCalcPartToDoubleArrayList(chartmember, "value", Cells);

            MicroDotArguments args = new MicroDotArguments();
            for (int i = 0; i < valueList.Count; i++)
            {
                args.Add(new MicroDotArgument(Cells[i].Position, valueList[i]));
            }
            sheet.AddSparkDotPlot(chartmember.Parameters, args);
        }

        /// <summary>
        /// Reuses the line argument type for horizon charts, filling only the values, min and max
        /// and leaving bounds and reference null.
        /// </summary>
        private void AddMicroHorizon(List<VisualGridCellData> Cells, MicroChartMember chartmember)
        {
            List<double?[]> valueList = ConvertVisualGridCalcPartToDoubleArrayList(chartmember, "value", Cells);

            List<double?> minList = ConvertVisualGridCalcPartToDoubleList(chartmember, "min", Cells);
            List<double?> maxList = ConvertVisualGridCalcPartToDoubleList(chartmember, "max", Cells);

            var args = new MicroLineArguments();
            for (int i = 0; i < valueList.Count; i++)
            {
                args.Add(new MicroLineArgument(Cells[i].Position, valueList[i], null, null,
                    minList == null ? null : minList[i],
                    maxList == null ? null : maxList[i], null));
            }
            sheet.AddSparkHorizon(chartmember.Parameters, args);
        }

    

        /// <summary>True when there is a column format for each member of the column axis, so the formats cover every data column.</summary>
        private static bool HasSameCount(Dictionary<int, string> columnFormats, MemberInfoList columnMembers) =>
            columnFormats != null && columnMembers != null && columnFormats.Count == columnMembers.Count;

        /// <summary>The checkbox-formatted cells, joined into one rectangle for each run of adjacent cells down a column.</summary>
        private static IEnumerable<Rectangle> GetCheckboxRectangles(Dictionary<Point, string> cellFormats)
        {
            // Checkbox cells are grouped by column and sorted by row. A run grows while the next
            // cell starts at the run's Bottom (Y + Height). For example, cells (4,2), (4,3) and
            // (4,5) give a rectangle at 4,2 with height 2 and another at 4,5 with height 1.
            foreach (var column in cellFormats.Where(f => f.Value == CheckboxNumberFormat).Select(f => f.Key).GroupBy(p => p.X))
            {
                Rectangle? run = null;
                foreach (var p in column.OrderBy(p => p.Y))
                {
                    if (run.HasValue && run.Value.Bottom == p.Y)
                    {
                        run = new Rectangle(run.Value.X, run.Value.Y, 1, run.Value.Height + 1);
                        continue;
                    }
                    // A gap ends the current run, which is yielded before a new one starts at this
                    // cell.
                    if (run.HasValue)
                        yield return run.Value;
                    run = new Rectangle(p.X, p.Y, 1, 1);
                }
                // The last open run of each column is yielded once its cells are used up.
                if (run.HasValue)
                    yield return run.Value;
            }
        }
    }
}
