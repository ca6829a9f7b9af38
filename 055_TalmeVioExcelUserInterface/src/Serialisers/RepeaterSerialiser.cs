using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using TalmeVio.Data;
using TalmeVio.Excel.Controller;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.Model.Shapes;
using TalmeVio.Excel.Publication;
using TalmeVio.Model;
using TalmeVio.Model.Shapes;
using TalmeVio.View;

namespace TalmeVio.Excel.UserInterface.Serialisers
{
    public class RepeaterSerialiser : TalmeVio.View.RepeaterSerialiser
    {
        TalmeVio.Excel.Model.WorkbookSet _wbs;


        public override float PtToPxX
        {
            get
            {
                return _wbs.PointToPixelRatioX;
            }
        }

        public override float PtToPxY
        {
            get
            {
                return _wbs.PointToPixelRatioY;
            }
        }

        protected TalmeVioLogger _logger;

        /// <summary>Initializes a new instance of the Repeater serialiser. </summary>
        /// <param name="wbs">The workbook set.</param>
        /// <param name="de">The data engine.</param>
        /// <param name="book">The book.</param>
        /// <param name="repeater">The report item to repeat.</param>
        public RepeaterSerialiser(TalmeVio.Model.WorkbookSet wbs, DataEngine de, TalmeVio.Model.Workbook book, TalmeVio.Model.Repeater repeater) : base(de, book, repeater)
        {
            _wbs = (TalmeVio.Excel.Model.WorkbookSet)wbs;

            _logger = ServiceProvider.Current.GetInstance<TalmeVioLogger>();
        }

        protected override TalmeVio.Model.Worksheet CreateWorksheet()
        {
            var sheet = base.CreateWorksheet();

            var wsheet      = ((TalmeVio.Excel.Model.Worksheet)sheet).ExcelWorksheet;
            var currentSheet = ((TalmeVio.Excel.Model.Worksheet)Workbook.ActiveWorksheet).ExcelWorksheet;

            // Failures while toggling visibility are ignored, so the sheet is still returned even
            // if it stays visible or unselected.
            try
            {
                // Let's make the worksheet visible - this makes it faster
                // to populate the ranges.
                wsheet.Visible = Microsoft.Office.Interop.Excel.XlSheetVisibility.xlSheetVisible;
                wsheet.Select();
                (wsheet.Application.ActiveWindow as Microsoft.Office.Interop.Excel.Window).DisplayGridlines = false;
                // Select the original sheet again
                currentSheet.Select();

                // And hide wsheet again
                wsheet.Visible = Microsoft.Office.Interop.Excel.XlSheetVisibility.xlSheetVeryHidden;
            }
            catch
            {
            }

            return sheet;
        }

        /// <summary>
        /// Expands the repeater and serialises the result into the single grid
        /// </summary>
        public override void Serialise()
        {
            _custChartRanges = new Dictionary<string, ChartInfo>();

            using (new ExcelHideUpdate(_wbs.Application)) //It will be plotting lots of data into the destination, so hide updates and calcs until done
            {
                List<Tuple<TalmeVio.Model.Range, string>> formulaDataForReset = null;
                if (Repeater.AutoFixCellReferences)
                {
                    // If the repeat range contains any references to changing cells :
                    // we need to swap them back temporarily, to get XLC to translate the formula:
                    // and store them for reset after the publish
                    var repeaterController = new RepeaterController(DataEngine, (TalmeVio.Excel.Model.Workbook)Workbook, Repeater);
                    // Cells holding references that would not translate are temporarily given the
                    // replacement formula from the controller. The originals are kept so they can
                    // be restored once base.Serialise has expanded the block.
                    var formulaeWithInvalidReferences = repeaterController.GetValidatedFormulae(Repeater.RepeatRange);
                    if (formulaeWithInvalidReferences.Count > 0)
                    {
                        formulaDataForReset = new List<Tuple<TalmeVio.Model.Range, string>>();
                        foreach (var kvp in formulaeWithInvalidReferences)
                        {
                            var repeatRange         = Repeater.RepeatRange.Worksheet.Cells[kvp.Key];
                            var originalFormula     = repeatRange.Formula;
                            formulaDataForReset.Add(Tuple.Create(repeatRange, originalFormula));
                            repeatRange.Formula = kvp.Value;
                        }
                    }
                    // Then expand the grid as normal.
                }

                base.Serialise();

                //Reset the references after expansion if needed
                if (formulaDataForReset != null)
                {
                    foreach (var d in formulaDataForReset)
                    {
                        d.Item1.Formula = d.Item2;
                    }

                }
            }

            // Update Dynamic Pictures
            // This is done all with hidden limited to just shapes as dynamic picture serialised
            if (((TalmeVio.Excel.Model.Workbook)Workbook).DynamicPictureUpdates.Count > 0)
            {
                using (new ExcelHideUpdate(_wbs.Application, SuspendItems.ScreenUpdating))
                {
                    var wbUpdater = new PictureController(_wbs, (TalmeVio.Excel.Model.Workbook)Workbook);
                    wbUpdater.RefreshDynamicPictures(_wbs.UserSettings.UseProxyDefaultCredentials);
                }
            }
        }


        protected override void ClearFloatingObjects()
        {
            var ws = GetWorksheet(false);
            if (ws == null)
                return;

            var wsheet      = ((TalmeVio.Excel.Model.Worksheet)ws).ExcelWorksheet;

            var myShapes = wsheet.Shapes;

            // The 1 item isn't a typo.. it is the first shape in the worksheet, which, as we are going down by 1
            // each time we delete one - will be the same one until all have gone.
            while ( myShapes.Count > 0 )
            {
                // Deleting always takes item 1, because the collection shrinks by one after each
                // delete and item 1 is then the next shape. The loop ends when Count reaches zero.
                myShapes.Item(1).Delete();
            }
        }

        protected override void CopyShape(IShape shape, TalmeVio.Model.Worksheet sheet, Point totalOffset, PointF location, int index, int shapeIndex)
        {
            var excelShape = (Shape)shape;
            var ws = (TalmeVio.Excel.Model.Worksheet)sheet;
            var newShape = CopyShape(excelShape, ws, location);
            if (newShape != null)
            {
                if (shape.Type == Types.Button)
                {
                    if (!string.IsNullOrEmpty(excelShape.AlternativeText))
                    {
                        // The item suffix keeps each copied button's alternative text distinct per
                        // repetition. Empty text is left as it is.
                        newShape.AlternativeText = excelShape.AlternativeText + GetItemSuffix(index);
                    }
                }
                else if (shape.Type == Types.Chart)
                {
                    // The name includes both the repeat index and the shape index, so copies stay
                    // unique and UpdateChart can find this chart object by name.
                    newShape.Name = "repChart_" + index + "_" + shapeIndex;

                    UpdateChart(excelShape, newShape, ws, totalOffset);
                }
            }
        }


        /// <summary>
        /// Updates the Chart
        /// </summary>
        /// <param name="shape"></param>
        /// <param name="newShape"></param>
        /// <param name="ws"></param>
        /// <param name="totalOffset"></param>
        /// <remarks>
        /// </remarks>
        private void UpdateChart(Shape shape, Shape newShape, TalmeVio.Excel.Model.Worksheet ws, Point totalOffset)
        {
            var chartObject = ws.ChartObjects.FirstOrDefault(c => c.Name == newShape.Name);
            if (chartObject == null)
                return;

            // Charts accept ranges which are in the entire grid region
            if (MustSwitchChartTypeToGetRange(chartObject))
            {
                UpdateChartWithTypeSwitching(shape, newShape, chartObject, ws, totalOffset);
            }
            else
            {
                foreach (var series in chartObject.Chart.SeriesCollection)
                {
                    try
                    {
                        var origFormula = series.Formula;
                        // Each series formula is shifted by the block's total offset. A series
                        // that fails to update keeps its pasted references.
                        var newFormula  = UpdateFormula(series.Formula, "SERIES", totalOffset);
                        _logger.Debug("UpdateChart updating series formula from {from} to {to}", origFormula, newFormula);
                        series.Formula = newFormula;
                    }
                    catch
                    {
                        // The series formula isn't taken care of yet
                    }
                }
            }
        }

        /// <summary>
        /// There is a big black hole of functionality which is bugging us .. we can't get the range used by the series
        /// if the chart is one of the "unabstracted" ones. That could be anything custom, or a Waterfall or Funnel chart.
        /// When the 'source data' of these charts is a url which contains the total flags, then as soon as we switch the
        /// chart back, we get the series created with only one column in it, which is the sheet/range contained in the
        /// xValueRange property, not the yValue one. Well that's what I've determined anyway (we can't tell from the
        /// documentation) It means we can't set the Point properties to turn the total into a total when this set of
        /// charts is used.
        /// </summary>
        /// <param name="chart"></param>
        /// <returns></returns>
        private bool MustSwitchChartTypeToGetRange(IChartObject chart)
        {
            // A chart with no series counts as not needing the switch.
            var chartType = chart.Chart.SeriesCollection.FirstOrDefault()?.ChartType;
            if (!chartType.HasValue)
                return false;

            switch (chartType.Value)
            {
                case XlChartType.xlWaterfall:
                case XlChartType.xlFunnel:
                    return true;
            }

            return false;
        }

        private void UpdateChartWithTypeSwitching(Shape shape, Shape newShape, IChartObject chart, TalmeVio.Excel.Model.Worksheet ws, Point totalOffset)
        {
            try
            {
                // need to cache the formula before update as we later remove chart for charts requiring switch (because of issue with setting totals and waterfall charts etc below)
                var shapeName = shape.Name;
                // The readable range is cached per source chart name, so the temporary chart is
                // built only once, however many copies of that chart are made.
                if (!_custChartRanges.TryGetValue(shapeName, out var info))
                {
                    info = new ChartInfo();

                    // Realised that for these types of charts we have to create a new chart with a type we can format
                    // to generate a read-able range, then delete it afterwards because they are then formatted as
                    // (xlColumns x 1 row) instead of (xlRows x 1 column).
                    var tempShp = CopyShape(shape, ws, new PointF(10, 10));
                    tempShp.Name = "tmp_" + Guid.NewGuid().ToString().Replace("-", "");

                    var tempchart = ws.ChartObjects.FirstOrDefault(c => c.Name == tempShp.Name);

                    ISeries series;
                    // The total flags are read before the type switch, because a bar chart has no
                    // IsTotal points. Only waterfall charts are scanned here.
                    if (tempchart.Chart.ChartType == XlChartType.xlWaterfall)
                    {
                        var firstSeries = tempchart.Chart.SeriesCollection.FirstOrDefault();
                        var intSeries = ((Series)firstSeries).ExcelSeries;
                        var intPoints = (Microsoft.Office.Interop.Excel.Points)intSeries.Points();
                        // Point indexes are one-based, matching Points.Item.
                        for (var i = 1; i <= intPoints.Count; i++)
                        {
                            dynamic point = intPoints.Item(i);
                            if (point.IsTotal)
                            {
                                info.totalIndexs.Add(i);
                            }
                        }
                    }

                    tempchart.Chart.ChartType = XlChartType.xlBarClustered;
                    // The chart object is fetched again after the type change rather than reusing
                    // the earlier wrapper.
                    tempchart = ws.ChartObjects.FirstOrDefault(c => c.Name == tempShp.Name);

                    series = tempchart.Chart.SeriesCollection.FirstOrDefault();
                    
                    info.formula = series.Formula;

                    _custChartRanges[shapeName] = info;

                    tempShp.Delete();

                }

                try
                {
                    var config = UpdateFormula(info.formula, "SERIES", totalOffset);
                    // Argument 2 of the shifted SERIES formula is taken as the source range passed
                    // to SetSourceData.
                    config = ws.Workbook.QueryEngine.SpreadsheetCommon.ParseFormulaArgument(config, "SERIES", 2);

                    newShape.ExcelShape.Chart.SetSourceData(((Model.Range)ws.EvaluateRange(config)).ExcelRange);
                }
                catch
                {
                }

                try
                {
                    if (info.totalIndexs.Count > 0)
                    {
                        // The total flags are set on the first series of the chart object found by
                        // the new shape's name, at the same point positions recorded from the
                        // source chart.
                        var nextSeries = chart.Chart.SeriesCollection.FirstOrDefault();
                        var excelSeries = ((Series)nextSeries).ExcelSeries;
                        var excelPoints = (Microsoft.Office.Interop.Excel.Points)excelSeries.Points();
                        foreach (var index in info.totalIndexs)
                        {
                            dynamic nextPoint = excelPoints.Item(index);
                            nextPoint.IsTotal = true;
                        }
                    }
                }
                catch
                {
                }
                
            }
            catch
            {
            }
        }

        private TalmeVio.Excel.Model.Shapes.Shape CopyShape(Shape shp, TalmeVio.Excel.Model.Worksheet ws, PointF location)
        {
            // Copy and Paste go through the clipboard, so whatever was on it beforehand is
            // replaced.
            shp.ExcelShape.Copy();
            ws.ExcelWorksheet.Paste();

            var type = shp.ExcelShape.Type;

            // to test, every time we call paste - the new shape should be the last one,
            var shapes = ws.ExcelWorksheet.Shapes;

            Shape docShape = null;

            // This is likely to be the shape we just created
            for (int i = shapes.Count; i > 0; i--)
            {
                // check to make sure
                var shp2 = shapes.Item(i);

                if (shp2.Type == type)
                {
                    docShape = new Shape(ws, shp2);
                    break;
                }
            }


            // Set the offset for the new shape
            if (docShape != null)
            {
                docShape.Left = location.X;
                docShape.Top = location.Y;
            }

            return docShape;
        }

        protected override List<Tuple<TalmeVio.Model.Range, List<List<TalmeVio.Model.Range>>>> FindFormatConditionReferences()
        {
            // We want the spacial format conditions
            var repeaterConditionalFormats  = Repeater.RepeatRange.GetConditionalFormats();
            var repeaterFormatDictionary    = new Dictionary<TalmeVio.Model.Range, List<List<TalmeVio.Model.Range>>>(repeaterConditionalFormats.Count);

            foreach (var repeaterCondFormat in repeaterConditionalFormats)
            {
                var repeaterApplyTo = ((Model.ConditionalFormat)repeaterCondFormat).AppliesTo;
                // Conditional formats that share an AppliesTo range are grouped under one key,
                // with one list of referenced ranges per format.
                if (!repeaterFormatDictionary.TryGetValue(repeaterApplyTo, out var referenceRangeGroups))
                {
                    referenceRangeGroups = new List<List<TalmeVio.Model.Range>>();
                    repeaterFormatDictionary.Add(repeaterApplyTo, referenceRangeGroups);
                }

                var referenceRanges = new List<TalmeVio.Model.Range>();

                AddFormatConditionRanges(repeaterCondFormat.Formula1, referenceRanges);
                AddFormatConditionRanges(repeaterCondFormat.Formula2, referenceRanges);

                referenceRangeGroups.Add(referenceRanges);
            }

            var formatConditionReferences          = repeaterFormatDictionary.Select(kvp => Tuple.Create(kvp.Key, kvp.Value));
            // The result is kept on the repeater as well as returned.
            Repeater.FormatConditionReferences     = formatConditionReferences.ToList();

            return Repeater.FormatConditionReferences;
        }

        private void AddFormatConditionRanges(string formula, List<TalmeVio.Model.Range> ranges)
        {
            if (StringExtensions.IsNullOrEmpty(formula))
                return;

            // we want to look up the information from somewhere.. this could be anywhere, but in order to do
            // this properly we should put it somewhere that isn't affected by the ranges the repeater has in it.
            // The repeater might be replaced by a new sheet, but this is back in the old sheet that we don't touch.
            // It does temporarily use a cell on this sheet, whose previous content is put back afterwards.
            // The original approach was to create a cell name with a guid in it.. but that appears to not work
            // in Excel, whereas it was accepted by my Excel.. we still need to  convert , and other chars to
            // . chars, as the culture of the formula may have different arguments to what it actually takes.

            // So instead we find a column which isn't in the regex of the formula.. ahh the beauty of regex's

            var findSheet = GetWorksheet(false);

            if (findSheet == null)
                return;

            var findCell    = findSheet.Cells[0, 0];
            var findingLoop = true;

            while (findingLoop)
            {
                // Each pass tests whether the formula mentions the candidate cell, with or without
                // $ markers; a match shifts one column right, so the loop ends at the first column
                // of the top row that the formula never names.
                var regex = GetRegexForCellAddress(findCell);
                if (Regex.IsMatch(formula, regex))
                {
                    findCell = findCell.Offset(0, 1);
                    continue;
                }

                findingLoop = false;
            }

            // findCell is now a free cell reference in the formula
            
            // set the formula, to let Excel parse the references properly, for the culture info our formula is likely in
            var findCellOriginalFormula = findCell.Formula;
            findCell.Formula = formula;

            // get the direct precedents -
            var dps = ((Model.Range)findCell).DirectPrecedents;
            findCell.Formula = findCellOriginalFormula;

            if (dps == null)
                return; // No direct precedents

            // exclude any, which are outside the repeat range
            var rr = Repeater.RepeatRange.GetAreas().FirstOrDefault();

            foreach (TalmeVio.Model.Range dp in (TalmeVio.Model.Range)dps)
            {
                // Precedents outside the first area of the repeat range are skipped, since only
                // references inside the block move when it is repeated.
                if (!rr.Contains(dp.Location))
                    continue;

                var regex = GetRegexForCellAddress(dp);
                var ma = Regex.Match(formula, regex);
                if(ma.Success)
                {
                    // The matched text keeps the $ markers as written in the formula, so the
                    // stored range carries the same absolute or relative form.
                    var rrange = Repeater.RepeatRange.Worksheet.EvaluateRangeAndDollaring(ma.Value);
    
                    ranges.Add(rrange);
                }
            }
             
        }

        private static string GetRegexForCellAddress(TalmeVio.Model.Range cell)
        {
            // Row and Column are used as zero-based here, so row index 4, column index 2 gives
            // "C5" and the pattern \$?C\$?5, which matches C5, $C5, C$5 and $C$5.
            var row     = (cell.Row + 1).ToString();
            var column  = SpreadsheetCommon.ColumnLetter(cell.Column);

            return @"\$?" + column + @"\$?" + row;
        }

        /// <summary>
        /// Don't let the 6000 conditional formatting rule limit get in the way. Dynamically create more
        /// </summary>
        protected override void OnConditionalFormatsModified(TalmeVio.Model.Range newAppliesTo, ref int modifyAtIndex, ref IList<TalmeVio.Model.ConditionalFormat> formats)
        {
            // The format list is reloaded from the new applies-to range, so later steps see the
            // rules as they stand after the modification.
            formats = newAppliesTo.GetConditionalFormats();
        }

        private Dictionary<string, ChartInfo> _custChartRanges;

        private class ChartInfo
        {
            public string formula;

            public List<int> totalIndexs = new List<int>();
        }

    }
}
