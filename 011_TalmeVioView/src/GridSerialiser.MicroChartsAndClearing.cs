/*
 * Turns each cell's packed micro-chart text into numbers or strings and hands them to the sheet's
 * micro-chart calls, and clears, unmerges and re-formats a grid's areas on its worksheet. For
 * micro charts, each cell's Values array is read at the index of a part name in the member's Parts
 * list, and the entry there must look like "name=text" or "name=a|b|c". List converters return one
 * entry per cell, so entry i always belongs to Cells[i]; single-value converters take the first
 * usable cell. ClearGridArea gets the grid's areas, can shift them, unmerges the label areas first
 * and then clears each area in a fixed order, checking for cancellation between groups.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Logging;
using TalmeVio.Model;
using TalmeVio.View.Grids;
using Axes = TalmeVio.Data.ReportDefinition.Axes;
using TalmeVio.Extensions;
using System.Globalization;
using TalmeVio.Resources;
using static TalmeVio.View.SerialiserBase;

namespace TalmeVio.View
{
    public abstract partial class GridSerialiser : SerialiserBase
    {
        /// <summary>
        /// Each per-cell list has one entry for every cell, so index i matches Cells[i].Position.
        /// When the chart member has no min, max or reference part, that list is null and the ?[i]
        /// access passes null for that argument of every column.
        /// </summary>
        void AddMicroColumns(List<VisualGridCellData> Cells, MicroChartMember chartmember)
        {
            List<double?[]> valuearray = ConvertVisualGridCalcPartToDoubleArrayList(chartmember, "value", Cells);
            List<double?> minvalue = ConvertVisualGridCalcPartToDoubleList(chartmember, "min", Cells);
            List<double?> maxvalue = ConvertVisualGridCalcPartToDoubleList(chartmember, "max", Cells);
            List<double?[]> referencevaluearray = ConvertVisualGridCalcPartToDoubleArrayList(chartmember, "reference", Cells);

            MicroColumnArguments args = new MicroColumnArguments();
            for (int i = 0; i < valuearray.Count; i++)
            {
                args.Add(new MicroColumnArgument(Cells[i].Position, valuearray[i], minvalue?[i], maxvalue?[i], referencevaluearray?[i]));
            }

            sheet.AddMicroColumns(chartmember.Parameters, args);
        }

        /// <summary>
        /// Only the value part is read, and each cell's '|'-separated numbers become one win/lose
        /// argument at that cell's position.
        /// </summary>
        void AddMicroWinLose(List<VisualGridCellData> Cells, MicroChartMember chartmember)
        {
            List<double?[]> valuearray = ConvertVisualGridCalcPartToDoubleArrayList(chartmember, "value", Cells);

            MicroWinLoseArguments args = new MicroWinLoseArguments();
            for (int i = 0; i < valuearray.Count; i++)
            {
                args.Add(new MicroWinLoseArgument(Cells[i].Position,  valuearray[i]));
            }

            sheet.AddMicroWinLose(chartmember.Parameters, args);
        }

        /// <summary>
        /// Min, max and unit are single values taken from the first cell that carries a parseable
        /// entry, so the whole bar chart shares one scale. Only the values vary per cell, and the
        /// title cells go to the shared arguments object.
        /// </summary>
        void AddMicroBar(List<Point> TitleCells, List<VisualGridCellData> Cells, MicroChartMember chartmember)
        {
            List<double?[]> valuearray = ConvertVisualGridCalcPartToDoubleArrayList(chartmember, "value", Cells);
            double? minvalue = ConvertVisualGridCalcPartToDouble(chartmember, "min", Cells);
            double? maxvalue = ConvertVisualGridCalcPartToDouble(chartmember, "max", Cells);
            double? unitsize = ConvertVisualGridCalcPartToDouble(chartmember, "unit", Cells);

            MicroBarArguments args = new MicroBarArguments(minvalue, maxvalue, unitsize, TitleCells);
            for (int i = 0; i < valuearray.Count; i++)
            {
                args.Add(new MicroBarArgument(Cells[i].Position, valuearray[i], false));
            }

            sheet.AddMicroBar(chartmember.Parameters, args);
        }

        /// <summary>
        /// The value, reverse, reference, reference2 and projection parts give one number per cell
        /// and range gives an array per cell. Any part the member lacks becomes a null list, so its
        /// argument is null for every cell, while min, max and unit are shared across the chart
        /// like in AddMicroBar.
        /// </summary>
        void AddMicroBullet(List<Point> TitleCells, List<VisualGridCellData> Cells, MicroChartMember chartmember)
        {
            List<double?> valuearray = ConvertVisualGridCalcPartToDoubleList(chartmember, "value", Cells);
            List<double?[]> rangevaluearray = ConvertVisualGridCalcPartToDoubleArrayList(chartmember, "range", Cells);
            List<double?> reversevaluearray = ConvertVisualGridCalcPartToDoubleList(chartmember, "reverse", Cells);
            List<double?> referencevaluearray = ConvertVisualGridCalcPartToDoubleList(chartmember, "reference", Cells);
            List<double?> reference2valuearray = ConvertVisualGridCalcPartToDoubleList(chartmember, "reference2", Cells);
            List<double?> projectionvaluearray = ConvertVisualGridCalcPartToDoubleList(chartmember, "projection", Cells);

            double? minvalue = ConvertVisualGridCalcPartToDouble(chartmember, "min", Cells);
            double? maxvalue = ConvertVisualGridCalcPartToDouble(chartmember, "max", Cells);
            double? unitsize = ConvertVisualGridCalcPartToDouble(chartmember, "unit", Cells);

            MicroBulletArguments args = new MicroBulletArguments(minvalue, maxvalue, unitsize, TitleCells);
            for (int i = 0; i < valuearray.Count; i++)
            {
                args.Add(new MicroBulletArgument(Cells[i].Position, valuearray[i], rangevaluearray?[i], reversevaluearray?[i], referencevaluearray?[i], reference2valuearray?[i], projectionvaluearray?[i]));
            }

            sheet.AddMicroBullet(chartmember.Parameters, args);
        }


        void AddHeatMap(List<VisualGridCellData> Cells, MicroChartMember chartmember)
        {
            List<double?> valuearray = ConvertVisualGridCalcPartToDoubleList(chartmember, "value", Cells);
            double? minvalue = ConvertVisualGridCalcPartToDouble(chartmember, "min", Cells);
            double? maxvalue = ConvertVisualGridCalcPartToDouble(chartmember, "max", Cells);
            // Enumerable.Min and Max over double? skip null entries and return null when no value
            // is present. For example, values {3, null, 7} with no min or max part give a scale of
            // 3 to 7.
            if (!minvalue.HasValue)
                minvalue = valuearray.Min();
            if (!maxvalue.HasValue)
                maxvalue = valuearray.Max();



            MicroHeatmapArguments args = new MicroHeatmapArguments("square",1,2, -1, 20, minvalue, maxvalue);
            for (int i = 0; i < valuearray.Count; i++)
            {
                args.Add(new MicroHeatmapArgument(Cells[i].Position, valuearray[i]));
            }

            sheet.AddHeatMap(chartmember.Parameters, args);
        }


        /// <summary>
        /// Shape is read as raw strings, so it skips the decimal-separator rewrite used for
        /// numbers. Colour is read as a numeric array per cell, and colourvalue as one number per
        /// cell.
        /// </summary>
        void AddMicroIcon(List<VisualGridCellData> Cells, MicroChartMember chartmember)
        {
            List<double?> valuearray = ConvertVisualGridCalcPartToDoubleList(chartmember, "value", Cells);
            List<double?[]> rangevaluearray = ConvertVisualGridCalcPartToDoubleArrayList(chartmember, "range", Cells);
            List<double?> reversevaluearray = ConvertVisualGridCalcPartToDoubleList(chartmember, "reverse", Cells);
            List<string[]> shapearray = ConvertVisualGridCalcPartToStringArrayList(chartmember, "shape", Cells);
            List<double?[]> colourarray = ConvertVisualGridCalcPartToDoubleArrayList(chartmember, "colour", Cells);
            List<double?> colourvaluearray = ConvertVisualGridCalcPartToDoubleList(chartmember, "colourvalue", Cells);

            MicroIconArguments args = new MicroIconArguments();
            for (int i = 0; i < valuearray.Count; i++)
            {
                args.Add(new MicroIconArgument(Cells[i].Position, valuearray[i], rangevaluearray?[i], reversevaluearray?[i], shapearray?[i], colourarray?[i], colourvaluearray?[i]));
            }

            sheet.AddMicroIcon(chartmember.Parameters, args);
        }

        /// <summary>
        /// Rewrites decimal commas as dots so the invariant-culture parse that follows can read
        /// them. "1,5" becomes "1.5" and "1 234,5" becomes "1234.5". "1,234.5" has both separators
        /// and is returned unchanged, and "1 234" has no comma so it is also unchanged. The check
        /// runs over the whole part text before it is split on '|', so one decision covers every
        /// piece of a list.
        /// </summary>
        string CheckStringLocaleForDoubles(string s)
        {
            bool hascomma = s.Contains(',');
            bool hasdot = s.Contains('.');
            bool hasspace = s.Contains(' ');
            if (hascomma && hasdot)
                return s;

            if (hascomma && hasspace) 
                return s.Replace(',', '.').Replace(" ", "");

            if (hascomma)
                return s.Replace(',', '.');

            return s;
        }

        // returns null if the chart member has no such part
        List<double?[]> ConvertVisualGridCalcPartToDoubleArrayList(MicroChartMember chartmember, string PartName, List<VisualGridCellData> Cells)
        {
            // Builds one double?[] per cell, with a null entry for any cell that lacks the part,
            // keeping the list aligned with Cells.
            List<double?[]> retVal = new List<double?[]>();

            // The part's position in Parts is the index used into every cell's Values. The entry
            // at that index must also start with "name=" to count.
            int idx = chartmember.Parts.IndexOf(PartName);
            if (idx == -1) 
                return null;

            for (int cellIndex = 0; cellIndex < Cells.Count; cellIndex++)
            {
                double?[] value = null;

                string[] vals = Cells[cellIndex].Values;

                // A cell with fewer values than the index, or whose entry has another prefix, adds
                // a null array instead of throwing.
                if (idx < vals.Length)
                {
                    string part = vals[idx];

                    if (part.StartsWith(PartName + "="))
                    {
                        string vpart = part.Substring(PartName.Length + 1);

                        vpart = CheckStringLocaleForDoubles(vpart);

                        string[] valuestring = vpart.Split('|');

                        // Pieces that are empty or fail to parse stay null inside the array, so
                        // "1.5||x" gives [1.5, null, null] and keeps each piece at its position.
                        value = new double?[valuestring.Length];

                        for (int i = 0; i < valuestring.Length; i++)
                        {
                            string s = valuestring[i];
                            double newval;

                            // NumberStyles.Any with the invariant culture accepts surrounding
                            // whitespace, a sign, an exponent and comma group separators, so the
                            // earlier comma rewrite decides whether a comma is read as a decimal
                            // point.
                            if (!string.IsNullOrEmpty(s) && double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out newval))
                            {
                                value[i] = newval;
                            }
                        }
                    }

                }

                retVal.Add(value);
            }

            return retVal;
        }


        /// <summary>
        /// Gives one number per cell. The whole text is parsed first, and if that fails but the
        /// text holds '|', the first piece is used instead. "4|9" gives 4, while "|9" gives null
        /// because the first piece is empty.
        /// </summary>
        List<double?> ConvertVisualGridCalcPartToDoubleList(MicroChartMember chartmember, string PartName, List<VisualGridCellData> Cells)
        {
            List<double?> retVal = new List<double?>();

            int idx = chartmember.Parts.IndexOf(PartName);
            if (idx == -1) 
                return null;

            for (int cellIndex = 0; cellIndex < Cells.Count; cellIndex++)
            {
                double? value = null;

                string[] vals = Cells[cellIndex].Values;

                if (idx < vals.Length)
                {
                    string part = vals[idx];

                    if (part.StartsWith(PartName + "="))
                    {
                        string vpart = part.Substring(PartName.Length + 1);

                        vpart = CheckStringLocaleForDoubles(vpart);

                        if (!string.IsNullOrEmpty(vpart))
                        {
                            double newval;
                            if (double.TryParse(vpart, NumberStyles.Any, CultureInfo.InvariantCulture, out newval))
                            {
                                value = newval;
                            }
                            else if (vpart.Contains("|"))
                            {
                                string[] valuestring = vpart.Split('|');

                                if (valuestring.Length > 0 && !string.IsNullOrEmpty(valuestring[0]) && double.TryParse(valuestring[0], NumberStyles.Any, CultureInfo.InvariantCulture, out newval))
                                {
                                    value = newval;
                                }
                            }
                        }

                    }

                }

                retVal.Add(value);
            }

            return retVal;
        }

        /// <summary>
        /// Returns the array from the first cell whose entry carries the part, and ignores later
        /// cells. A matching cell whose pieces all fail to parse still ends the search with an
        /// array of nulls.
        /// </summary>
        double?[] ConvertVisualGridCalcPartToDoubleArray(MicroChartMember chartmember, string PartName, List<VisualGridCellData> Cells)
        {
            int idx = chartmember.Parts.IndexOf(PartName);
            if (idx == -1) 
                return null;

            for (int cellIndex = 0; cellIndex < Cells.Count; cellIndex++)
            {
                string[] vals = Cells[cellIndex].Values;

                if (idx < vals.Length)
                {
                    string part = vals[idx];

                    if (part.StartsWith(PartName + "="))
                    {
                        string vpart = part.Substring(PartName.Length + 1);

                        vpart = CheckStringLocaleForDoubles(vpart);

                        string[] valuestring = vpart.Split('|');

                        double?[] value = new double?[valuestring.Length];

                        for (int i = 0; i < valuestring.Length; i++)
                        {
                            string s = valuestring[i];
                            double newval;

                            if (!string.IsNullOrEmpty(s) && double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out newval))
                            {
                                value[i] = newval;
                            }
                        }

                        return value;
                    }

                }
            }

            return null;
        }

        /// <summary>
        /// Unlike the array version, this keeps looking past cells whose text is empty or
        /// unparseable. With cell 0 holding "min=" and cell 1 holding "min=5", the result is 5. It
        /// returns null when no cell yields a number.
        /// </summary>
        double? ConvertVisualGridCalcPartToDouble(MicroChartMember chartmember, string PartName, List<VisualGridCellData> Cells)
        {
            int idx = chartmember.Parts.IndexOf(PartName);
            if (idx == -1) 
                return null;

            for (int cellIndex = 0; cellIndex < Cells.Count; cellIndex++)
            {
                string[] vals = Cells[cellIndex].Values;

                if (idx < vals.Length)
                {
                    string part = vals[idx];

                    if (part.StartsWith(PartName + "="))
                    {
                        string vpart = part.Substring(PartName.Length + 1);

                        vpart = CheckStringLocaleForDoubles(vpart);

                        double value;

                        if (!string.IsNullOrEmpty(vpart) && double.TryParse(vpart, NumberStyles.Any, CultureInfo.InvariantCulture, out value))
                            return value;
                    }

                }
            }

            return null;
        }

        /// <summary>
        /// The text after "name=" is split on '|' without the decimal rewrite, and empty pieces are
        /// kept as empty strings.
        /// </summary>
        List<string[]> ConvertVisualGridCalcPartToStringArrayList(MicroChartMember chartmember, string PartName, List<VisualGridCellData> Cells)
        {
            List<string[]> retVal = new List<string[]>();

            int idx = chartmember.Parts.IndexOf(PartName);
            if (idx == -1) 
                return null;

            for (int cellIndex = 0; cellIndex < Cells.Count; cellIndex++)
            {
                string[] value = null;

                string[] vals = Cells[cellIndex].Values;

                if (idx < vals.Length)
                {
                    string part = vals[idx];

                    if (part.StartsWith(PartName + "="))
                    {
                        string vpart = part.Substring(PartName.Length + 1);

                        value = vpart.Split('|');
                    }

                }

                retVal.Add(value);
            }

            return retVal;
        }


        /// <summary>
        /// Returns the raw text after "name=" for each cell, with null where the cell lacks the
        /// part.
        /// </summary>
        List<string> ConvertVisualGridCalcPartToStringList(MicroChartMember chartmember, string PartName, List<VisualGridCellData> Cells)
        {
            List<string> retVal = new List<string>();

            int idx = chartmember.Parts.IndexOf(PartName);
            if (idx == -1) 
                return null;

            for (int cellIndex = 0; cellIndex < Cells.Count; cellIndex++)
            {
                string value = null;

                string[] vals = Cells[cellIndex].Values;

                if (idx < vals.Length)
                {
                    string part = vals[idx];

                    if (part.StartsWith(PartName + "="))
                    {
                        string vpart = part.Substring(PartName.Length + 1);

                        value = vpart;
                    }

                }

                retVal.Add(value);
            }

            return retVal;
        }

        /// <summary>
        /// Returns the split pieces from the first matching cell only.
        /// </summary>
        string[] ConvertVisualGridCalcPartToStringArray(MicroChartMember chartmember, string PartName, List<VisualGridCellData> Cells)
        {
            int idx = chartmember.Parts.IndexOf(PartName);
            if (idx == -1) 
                return null;

            for (int cellIndex = 0; cellIndex < Cells.Count; cellIndex++)
            {
                string[] vals = Cells[cellIndex].Values;

                if (idx < vals.Length)
                {
                    string part = vals[idx];

                    if (part.StartsWith(PartName + "="))
                    {
                        string vpart = part.Substring(PartName.Length + 1);

                        return vpart.Split('|');
                    }

                }
            }

            return null;
        }

        /// <summary>
        /// Returns the raw text from the first matching cell only, or null if no cell carries the
        /// part.
        /// </summary>
        string ConvertVisualGridCalcPartToString(MicroChartMember chartmember, string PartName, List<VisualGridCellData> Cells)
        {
            int idx = chartmember.Parts.IndexOf(PartName);
            if (idx == -1) 
                return null;

            for (int cellIndex = 0; cellIndex < Cells.Count; cellIndex++)
            {
                string[] vals = Cells[cellIndex].Values;

                if (idx < vals.Length)
                {
                    string part = vals[idx];

                    if (part.StartsWith(PartName + "="))
                    {
                        string vpart = part.Substring(PartName.Length + 1);

                        return vpart;
                    }

                }
            }

            return null;
        }
        #region Public Methods
        /// <summary>
        /// The area is cleared before the data range name is deleted. The name may not exist, so
        /// Delete is called through ?. and a missing name is not an error. With removeFromGridCollection
        /// the grid is then taken off its sheet as well.
        /// </summary>
        public void ClearGrid(bool preserveIndependentCalcs = false, bool removeFromGridCollection = false)
        {
            // This local sheet is looked up from the book for this grid, and the cancellation
            // check is handed to ClearGridArea tagged with this method's name.
            var sheet = this.book.GetSheetForGrid(this.grid);

            ClearGridArea(this.grid, sheet, checkCancellation: () => CheckForCancellation($"{nameof(ClearGrid)}"), preserveIndependentCalcs: preserveIndependentCalcs);

            // remove any ranges
            this.book.Names[this.grid.GridAreaName_Data]?.Delete();

            // The written-cell record is emptied whether or not the grid is also removed from its
            // sheet.
            this.grid.WrittenCells.Clear();

            if (removeFromGridCollection)
                sheet.Grids.Remove(this.grid);
        }

        /// <summary>
        /// Shifts every grid area by pt. The title and data rectangles are moved in place through
        /// ref, and each list is replaced with a shifted copy by Offset. The filter lists are
        /// skipped when their first element is Rectangle.Empty, which is also what FirstOrDefault
        /// gives for an empty list. The other lists are always passed through, and an empty list
        /// just becomes an empty copy.
        /// </summary>
        static void OffsetGridAreas(Point pt,
                                    ref Rectangle titleArea, 
                                    ref List<Rectangle> filterLabels, 
                                    ref List<Rectangle> filterMembers, 
                                    ref List<Rectangle> columnLabels, 
                                    ref List<Rectangle> columnMembers, 
                                    ref List<Rectangle> columnPropLabels,
                                    ref List<Rectangle> columnPropMembers, 
                                    ref List<Rectangle> rowLabels, 
                                    ref List<Rectangle> rowMembers, 
                                    ref List<Rectangle> rowPropLabels, 
                                    ref List<Rectangle> rowPropMembers, 
                                    ref Rectangle data)
        {
            if (titleArea != Rectangle.Empty)
            {
                titleArea.Offset(pt);
            }
            if (filterLabels.FirstOrDefault() != Rectangle.Empty)
            {
                Offset(pt, ref filterLabels);
            }
            if (filterMembers.FirstOrDefault() != Rectangle.Empty)
            {
                Offset(pt, ref filterMembers);
            }
            Offset(pt, ref columnLabels);
            Offset(pt, ref columnMembers);
            Offset(pt, ref columnPropLabels);
            Offset(pt, ref columnPropMembers);
            Offset(pt, ref rowLabels);
            Offset(pt, ref rowMembers);
            Offset(pt, ref rowPropLabels);
            Offset(pt, ref rowPropMembers);
            if (data != Rectangle.Empty)
            {
                data.Offset(pt);
            }
        }

        /// <summary>
        /// Rectangle is a struct, so each element is read out, offset and written back, because
        /// calling Offset on rects[i] directly would move only a copy. Copying the list first
        /// leaves the list object the caller passed in unchanged, while the ref variable now points
        /// at the shifted copy.
        /// </summary>
        private static void Offset(Point pt, ref List<Rectangle> rects)
        {
            rects = new List<Rectangle>(rects);
            for (int i = 0; i < rects.Count; i++)
            {
                var rect = rects[i];
                rect.Offset(pt);
                rects[i] = rect;
            }
        }

        /// <summary>
        /// Static so it can clear any grid's areas on a given worksheet. An offset moves every area
        /// before clearing, so offset (2,3) turns a data rectangle at (5,5) into one at (7,8). The
        /// cancellation action, if given, runs between groups of steps and inside the longer
        /// clears.
        /// </summary>
        public static void ClearGridArea(Grid grid, Worksheet sheet, Point? offset = null, 
                                         bool preserveIndependentCalcs = false, Action checkCancellation = null)
        {
            Rectangle titleArea = grid.TitleArea;
            List<Rectangle> filterLabels;
            List<Rectangle> filterMembers;
            List<Rectangle> columnLabels;
            List<Rectangle> columnMembers;
            List<Rectangle> columnPropLabels;
            List<Rectangle> columnPropMembers;
            List<Rectangle> rowLabels;
            List<Rectangle> rowMembers;
            List<Rectangle> rowPropLabels;
            List<Rectangle> rowPropMembers;
            Rectangle data;

            grid.GetGridAreas(out filterLabels, out filterMembers, out columnLabels, out columnMembers, out columnPropLabels, out columnPropMembers, out rowLabels, out rowMembers, out rowPropLabels, out rowPropMembers, out data);

            if (offset != null)
            {
                OffsetGridAreas(offset.Value, ref titleArea, ref filterLabels, ref filterMembers, ref columnLabels, ref columnMembers, ref columnPropLabels, ref columnPropMembers, ref rowLabels, ref rowMembers, ref rowPropLabels, ref rowPropMembers, ref data);
            }

            // True when any client calculated member's caption or formula starts with "=xl3spark",
            // ignoring case. Only the column-label and row-label unmerges receive this flag.
            bool hasSparkLines = grid.Report.ClientCalculatedMembers.OfType<ClientCalculatedMember>()
                .Where(calc => ((!string.IsNullOrEmpty(calc.Caption) && calc.Caption.StartsWith("=xl3spark", StringComparison.InvariantCultureIgnoreCase))
                || (!string.IsNullOrEmpty(calc.Formula) && calc.Formula.StartsWith("=xl3spark", StringComparison.InvariantCultureIgnoreCase)))).Any();

            checkCancellation?.Invoke();

            // Label areas are unmerged before any clearing begins.
            UnmergeArea(sheet, columnLabels, hasSparkLines, checkCancellation);
            UnmergeArea(sheet, columnPropLabels, checkCancellation);

            checkCancellation?.Invoke();

            UnmergeArea(sheet, rowLabels, hasSparkLines, checkCancellation);
            UnmergeArea(sheet, rowPropLabels, checkCancellation);

            checkCancellation?.Invoke();
            // clear the background colour of the title area
            ClearArea(sheet, titleArea, grid.LeaveUserFormatting);

            checkCancellation?.Invoke();

            ClearArea(sheet, filterLabels, grid.LeaveUserFormatting);
            // Member areas pass a different flag set from label areas and also receive the
            // cancellation check, which ClearArea can run while it works.
            ClearArea(sheet, filterMembers, grid.LeaveUserFormatting, false, true, false, checkCancellation);
            ClearArea(sheet, columnLabels, grid.LeaveUserFormatting);
            ClearArea(sheet, columnMembers, grid.LeaveUserFormatting);

            checkCancellation?.Invoke();

            ClearArea(sheet, columnPropLabels, grid.LeaveUserFormatting);
            ClearArea(sheet, columnPropMembers, grid.LeaveUserFormatting, false, true, false, checkCancellation);
            ClearArea(sheet, rowLabels, grid.LeaveUserFormatting);
            ClearArea(sheet, rowMembers, grid.LeaveUserFormatting, false, true, false, checkCancellation);

            checkCancellation?.Invoke();

            ClearArea(sheet, rowPropLabels, grid.LeaveUserFormatting);
            ClearArea(sheet, rowPropMembers, grid.LeaveUserFormatting, false, true, false, checkCancellation);

            // The data area is left alone when it is hidden. Otherwise, with
            // preserveIndependentCalcs, the strips of independent calculations are kept, plus
            // formula cells when LeaveUserFormulae is set, and only what remains of the data
            // rectangle is cleared.
            if (!grid.HideDataArea)
            {
                var areasToClearFormatting = new List<Rectangle> { data };

                if (preserveIndependentCalcs)
                {
                    var areasToPreserveFormatting = GetIndependentCalcRects(grid, data);

                    if (grid.LeaveUserFormulae)
                    {
                        areasToPreserveFormatting.AddRange(UserFormulaePreservation.GetFormulaCells(sheet, data));
                    }

                    // For data (0,0,10,5) with one preserved column at x=3, this leaves (0,0,3,5)
                    // and (4,0,6,5) to clear.
                    areasToClearFormatting = SubtractFromRectangle(data, areasToPreserveFormatting);
                }

                checkCancellation?.Invoke();

                ClearArea(sheet, areasToClearFormatting, grid.LeaveUserFormatting, true, true, true, checkCancellation);
            }
        }
        /// <summary>
        /// Builds a GDI+ region from the data rectangle, cuts out each preserved rectangle, and
        /// reads the remainder back as scan rectangles. The identity matrix leaves the coordinates
        /// unchanged. Scans are rounded to whole cells, and any with zero width or height are
        /// dropped, so the list is empty when the preserved areas cover all the data. Both
        /// disposable objects are released by the using blocks.
        /// </summary>
        private static List<Rectangle> SubtractFromRectangle(Rectangle data, List<Rectangle> areasToPreserve)
        {
            using (var dataRegion = new System.Drawing.Region(data))
            using (var matrix = new System.Drawing.Drawing2D.Matrix())
            {
                foreach (var rect in areasToPreserve)
                {
                    dataRegion.Exclude(rect);
                }

                var clearRects = new List<Rectangle>();

                foreach (var rect in dataRegion.GetRegionScans(matrix))
                {
                    var r = Rectangle.Round(rect);
                    if (r.Width > 0 && r.Height > 0)
                    {
                        clearRects.Add(r);
                    }
                }

                return clearRects;
            }
        }

        /// <summary>
        /// Only members flagged as independent formulas are considered, and any without a usable
        /// position or axis add nothing to the list.
        /// </summary>
        static List<Rectangle> GetIndependentCalcRects(Grid grid, Rectangle data)
        {
            var calcs = grid.Report.ClientCalculatedMembers.OfType<ClientCalculatedMember>()
                             .Where(c => c.IsIndependentFormulas);

            var rects = new List<Rectangle>();
            foreach (var calc in calcs)
            {
                var calcRect = GetIndependentCalcRect(calc, data);
                if (calcRect != null)
                {
                    rects.Add(calcRect.Value);
                }
            }

            return rects;
        }

        /// <summary>
        /// Only the first found position is used. On the column axis it gives a one-column strip
        /// over the full data height, so data (2,4,10,6) with index 3 gives (5,4,1,6). On the row
        /// axis it gives a one-row strip across the full data width. Any other axis gives null.
        /// </summary>
        private static Rectangle? GetIndependentCalcRect(ClientCalculatedMember calc, Rectangle data)
        {
            if (calc.FoundAtPositions == null || calc.FoundAtPositions.Count == 0)
            {
                return null;
            }

            var idx = calc.FoundAtPositions.First();
            if (calc.FoundOnAxis == Axes.Columns)
            {
                return new Rectangle(data.X + idx, data.Y, 1, data.Height);
            }
            else if (calc.FoundOnAxis == Axes.Rows)
            {
                return new Rectangle(data.X, data.Y + idx, data.Width, 1);
            }

            return null;
        }

        /// <summary>
        /// Clears formats over the same areas that ClearGridArea covers, but with no unmerging,
        /// offset or cancellation checks. The data area is included here even when HideDataArea is
        /// set.
        /// </summary>
        public void ClearFormats()
        {
            var sheet = this.book.GetSheetForGrid(this.grid);

            var titleArea = this.grid.TitleArea;
            List<Rectangle> filterLabels;
            List<Rectangle> filterMembers;
            List<Rectangle> columnLabels;
            List<Rectangle> columnMembers;
            List<Rectangle> columnPropLabels;
            List<Rectangle> columnPropMembers;
            List<Rectangle> rowLabels;
            List<Rectangle> rowMembers;
            List<Rectangle> rowPropLabels;
            List<Rectangle> rowPropMembers;
            Rectangle data;

            this.grid.GetGridAreas(out filterLabels, out filterMembers, out columnLabels, out columnMembers, out columnPropLabels, out columnPropMembers, out rowLabels, out rowMembers, out rowPropLabels, out rowPropMembers, out data);

            ClearFormats(sheet, titleArea);
            ClearFormats(sheet, filterLabels);
            ClearFormats(sheet, filterMembers);

            ClearFormats(sheet, columnLabels);
            ClearFormats(sheet, columnMembers);
            ClearFormats(sheet, columnPropLabels);
            ClearFormats(sheet, columnPropMembers);

            ClearFormats(sheet, rowLabels);
            ClearFormats(sheet, rowMembers);
            ClearFormats(sheet, rowPropLabels);
            ClearFormats(sheet, rowPropMembers);

            ClearFormats(sheet, data);
        }

        /// <summary>
        /// Does nothing here, and being virtual, a derived serialiser may override it.
        /// </summary>
        public virtual void ClearDimensionLabels()
        {
        }
        #endregion

        #region Common Named Range setup
        /// <summary>
        /// Does nothing until the grid has been executed. The id-based ranges are set up only when
        /// the grid has an Id, and the grid's own named ranges only when its collection is
        /// non-empty. The area ranges are always set up last.
        /// </summary>
        public void SetupNamedRanges()
        {
            if (!this.grid.HasBeenExecuted)
                return;

            if (!string.IsNullOrEmpty(this.grid.Id))
                this.SetupV5NamedRanges();

            if (this.grid.NamedRanges.Count > 0)
                this.SetupGridNamedRanges();

            this.SetupGridAreasNamedRanges();
        }

        /// <summary>
        /// Passes the grid's named-range list, this serialiser's sheet field and GetRange as the
        /// lookup delegate to the shared overload.
        /// </summary>
        void SetupGridNamedRanges()
        {
            this.SetupNamedRanges(this.grid.NamedRanges, this.sheet, GetRange);
        }
        #endregion
    }
}
