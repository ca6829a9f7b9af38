/*
 * Collects microchart definitions made while formulas calculate, places them in worksheet cells
 * and renders them on request. Each Add method captures its arguments in a MicroChartRenderHandler
 * closure that draws from the target cell's current font size, colours and orientation. It files
 * that closure as a formula output keyed by address, an external output with parallel cell and
 * renderer lists, or a single in-cell chart. SetupCells, run by FirstPassComplete,
 * SecondPassComplete and MicrochartsAddedOutsideCalc, writes a marker formula into each target
 * cell and optionally registers the handlers with the runtime's microchart workbook. The Render
 * methods look handlers up by sheet, column and row.
 */
namespace TalmeVio.Web.SpreadsheetFunctions.MicroChartFunctions
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using TalmeVio.Model;
    using SpreadsheetGear;

    /// <summary>
    /// Renders microcharts.
    /// </summary>
    public class MicroChartRenderer
    {
        /// <summary>
        /// Win32 declaration of GetGuiResources, which returns the number of GDI or USER object
        /// handles in use by the process whose handle is given; uiFlags selects which of the two
        /// kinds is counted.
        /// </summary>
        [DllImport("User32", EntryPoint = "GetGuiResources")]
        private static extern int GetGuiResources(IntPtr hProcess, int uiFlags);

        /// <summary>
        /// Runtime that supplies workbook settings such as DPI values and culture, the conditional
        /// formats of a cell, the microchart registry and the change signal; assigned once by the
        /// constructor through FuncRuntime.
        /// </summary>
        private FunctionRuntime m_FuncRuntime;
        /// <summary>
        /// Charts written by formula functions to an address range, keyed by sheet, address and
        /// output offset, so recalculating the same formula replaces its earlier entry instead of
        /// adding a second one.
        /// </summary>
        private ConcurrentDictionary<string, FormulaMicrochartOutput> m_FormulaOutputs;
        /// <summary>
        /// Single charts drawn in the calling cell itself, keyed by sheet and cell address, so a
        /// second chart for the same cell replaces the first.
        /// </summary>
        private ConcurrentDictionary<string, IncellMicrochart> m_InCellMicrocharts;
        /// <summary>
        /// Charts placed at explicit cell coordinates; unlike the two dictionaries this list is not
        /// keyed, so every call appends a new entry that stays until Reset.
        /// </summary>
        private List<ExternalMicrochartOutput> m_ExternalOutputs;
        /// <summary>
        /// Workbook palette converted to OLE colour integers, built lazily by ExcelColours and kept
        /// for the renderer's lifetime; Reset does not clear it.
        /// </summary>
        private int[] m_ExcelColours;
        /// <summary>
        /// Guards the one-time build of m_ExcelColours when several render closures read
        /// ExcelColours at the same time.
        /// </summary>
        private object m_ExcelColoursLock = new object();

        /// <summary>
        /// Only stores the runtime; the three output collections stay null until Reset is called,
        /// so Reset must run before any Add method or SetupCells.
        /// </summary>
        internal MicroChartRenderer(FunctionRuntime funcRuntime)
        {
            this.FuncRuntime = funcRuntime;
        }

        private void AddFormulaOutput(FormulaMicrochartOutput fmo)
        {
            // Example key: sheet "Data", reference "B2" and offset 1 give "Data!B2-1". Icon and
            // heat map charts add one output per offset from the same address, and the offset
            // keeps those entries apart.
            string key = fmo.Sheet.Name + "!" + fmo.CellReference + "-" + fmo.OutputOffset.ToString();
            this.m_FormulaOutputs[key] = fmo;
        }


        private void AddInCellMicrochart(IncellMicrochart icm)
        {
            // The key is the sheet name, "!" and the cell address, so at most one in-cell chart
            // per cell survives until Reset.
            string key = icm.Cell.Worksheet.Name + "!" + icm.Cell.Address;
            this.m_InCellMicrocharts[key] = icm;
        }

        /// <summary>
        /// Microcharts where called after we finished calculating the first pass.  This may occur in Table functions and Calculation functions.
        /// We therefore want to set up the cells so that they can be detected later, and then re-initialise, clearing out all microcharts.
        /// This will then allow any of the Formulae to be recalculated in their entirety.
        /// </summary>
        internal void MicrochartsAddedOutsideCalc()
        {
            // Registers every collected handler first, because Reset then drops all collections
            // and nothing gathered so far could be placed afterwards.
            SetupCells(true);
            Reset();
        }

        /// <summary>
        /// Creates fresh, empty collections; every chart collected but not yet placed by SetupCells
        /// is lost. The palette cache in m_ExcelColours is left as it is.
        /// </summary>
        internal void Reset()
        {
            this.m_FormulaOutputs = new ConcurrentDictionary<string, FormulaMicrochartOutput>();
            this.m_InCellMicrocharts = new ConcurrentDictionary<string, IncellMicrochart>();
            this.m_ExternalOutputs = new List<ExternalMicrochartOutput>();
        }

        /// <summary>
        /// Marks every output cell with the marker formula but registers no handlers and sends no
        /// signals; SecondPassComplete repeats the same walk with registration turned on.
        /// </summary>
        internal void FirstPassComplete()
        {
            SetupCells(false);
        }

        /// <summary>
        /// Walks the same collections as the first pass, this time registering each handler and
        /// signalling it to the runtime.
        /// </summary>
        internal void SecondPassComplete()
        {
            SetupCells(true);
        }

        /// <summary>
        /// Places every collected chart. Formula outputs resolve their address and step one cell
        /// per renderer; external outputs pair Cells[i] with Renderers[i]; both write the marker
        /// formula and register handlers only when AddRenderers is true. In-cell charts are
        /// registered on every call whatever AddRenderers says.
        /// </summary>
        private void SetupCells(bool AddRenderers)
        {
            foreach (var fmo in this.m_FormulaOutputs.Values)
            {
                // If the text reference does not evaluate, the stored reference value is tried as
                // text instead; when neither gives a range the output is skipped without error.
                var range = fmo.Sheet.EvaluateRange(fmo.CellReference);
                if (range == null && fmo.CellReferenceValue != null)
                    range = fmo.Sheet.EvaluateRange(fmo.CellReferenceValue.ToString());
                if (range != null)
                {
                    // Placement always starts at the top-left cell of the evaluated range,
                    // whatever the size of that range.
                    IRange cell = range.Cells[0, 0];
                    // OutputOffset moves sideways from the direction the renderers advance: with
                    // InRows the start shifts right by OutputOffset columns, otherwise down by
                    // that many rows.
                    if (fmo.OutputOffset != 0)
                    {
                        if (fmo.InRows)
                            cell = cell.Offset(0, fmo.OutputOffset);
                        else
                            cell = cell.Offset(fmo.OutputOffset, 0);
                    }

                    // r and c are the row and column step between consecutive renderers. Example:
                    // start B2, InRows, offset 2 and three renderers place charts at D2, D3 and
                    // D4; without InRows the same call uses B4, C4 and D4.
                    int c, r;
                    if (fmo.InRows)
                    {
                        c = 0;
                        r = 1;
                    }
                    else
                    {
                        c = 1;
                        r = 0;
                    }

                    foreach (var ri in fmo.Renderers)
                    {
                        // Writes the marker only when the formula differs, avoiding a needless
                        // cell write; a null renderer here still gets the marker but no handler.
                        if (cell.Formula != "ᝬ")
                            cell.Formula = "ᝬ";

                        if (AddRenderers && ri != null)
                            AddRenderer(cell, ri);

                        // Advances after every renderer, null or not, so renderer i always lands
                        // exactly i cells from the start cell.
                        cell = cell.Offset(r, c);
                    }
                }
            }

            // Cells and Renderers were filled by the Add methods with one entry per argument, so
            // index i pairs a coordinate with its renderer.
            foreach (var emo in this.m_ExternalOutputs)
            {
                for (int i = 0; i < emo.Cells.Count; i++)
                {
                    var point = emo.Cells[i];
                    var render = emo.Renderers[i];

                    // Point.Y is the row and Point.X the column, matching how the Add methods
                    // build their points.
                    var cell = emo.Sheet.Cells[point.Y, point.X];
                    // With a renderer the cell is marked, and registered when AddRenderers is
                    // true; a null renderer means the argument had no data, so any formula left in
                    // that cell is cleared instead of marked.
                    if (render != null)
                    {
                        if (cell.Formula != "ᝬ")
                            cell.Formula = "ᝬ";

                        if (AddRenderers)
                            AddRenderer(cell, render);
                    }
                    else if (cell.Formula != "")
                        cell.Formula = "";
                }
            }

            // In-cell charts are registered even on the first pass; their own Add methods return
            // the marker string rather than having it written here.
            foreach (var icm in this.m_InCellMicrocharts.Values)
            {
                AddRenderer(icm.Cell, icm.Renderer);
            }
        }

        /// <summary>
        /// Signals the runtime first, then stores the handler under the cell's sheet name, column
        /// and row for the Render methods to find.
        /// </summary>
        private void AddRenderer(IRange cell, RenderInfo ri)
        {
            SignalMicroChartAdded(ri, cell);
            AddRenderer(cell.Worksheet.Name, cell.Column, cell.Row, ri.RenderHandler);
        }

        /// <summary>
        /// Bar, lolliplot and waterfall charts are rendered once here to measure them, and the
        /// measured size goes with the signal; every other type is signalled without a size.
        /// </summary>
        private void SignalMicroChartAdded(RenderInfo ri, IRange cell)
        {
            if (ri.FunctionInfo.FunctionType is MicroChartsFunctionType.Bar ||
                ri.FunctionInfo.FunctionType is MicroChartsFunctionType.Lolliplot ||
                ri.FunctionInfo.FunctionType is MicroChartsFunctionType.Waterfall)
            {
                var cellInfo = GetCellInfo(cell.Worksheet.Name, cell.Row, cell.Column);
                // Renders a full bitmap, not formats only, with the cell's current formatting; the
                // using block disposes it once measured, and the formatter output is discarded.
                using (var bmp = ri.RenderHandler(cellInfo, false, out _))
                {
                    // Scales pixels by 96/200: a 400 by 100 bitmap gives 192 by 48. A null bitmap
                    // sends SizeF.Empty.
                    var size = bmp == null ? System.Drawing.SizeF.Empty : new System.Drawing.SizeF(bmp.Width / 200f * 96, bmp.Height / 200f * 96);
                    FuncRuntime.SignalMicroChartAdded(cell.Worksheet, cell.Column, cell.Row, ri.FunctionInfo, cell, FuncRuntime.Workbook.ClientDpi, size);
                }
                return;
            }

            // Every other chart type is signalled with the client DPI and no size.
            FuncRuntime.SignalMicroChartAdded(cell.Worksheet, cell.Column, cell.Row, ri.FunctionInfo, cell, FuncRuntime.Workbook.ClientDpi);
        }

        /// <summary>
        /// Pie, axis and icon font sizes are scaled by render DPI over client DPI, so 10 at 192
        /// over 96 gives 20. Every other type, including any value not listed such as Line, passes
        /// through unchanged.
        /// </summary>
        private float ConvertFontSize(MicroChartTypes ChartType, float fontSize)
        {
            switch (ChartType)
            {
                case MicroChartTypes.Pie:
                case MicroChartTypes.Axis:
                case MicroChartTypes.Icon:
                    return fontSize * FuncRuntime.Workbook.MicrochartRenderDpi / FuncRuntime.Workbook.ClientDpi;

                case MicroChartTypes.Columns:
                case MicroChartTypes.WinLose:
                case MicroChartTypes.Bar:
                case MicroChartTypes.Bullet:
                default:
                    return fontSize;
            }
        }

        /// <summary>
        /// External horizon charts: one renderer per argument at its own cell; an empty argument
        /// list adds nothing.
        /// </summary>
        internal void AddSparkHorizon(IWorksheet Sheet, MicroLineArguments Arguments, int[] Colours, int[] ColourNegatives, int ScaleFactor, bool UseMin, double MinVal, bool UseMax, double MaxVal, int missingValueHandling, bool blnFlipped)
        {
            if (Arguments.Count == 0)
                return;

            // Cell coordinates are taken in argument order, which keeps them index-aligned with
            // the renderers added below.
            IEnumerable<Point> cells = Arguments.Select(arg => arg.Cell);
            var output = new ExternalMicrochartOutput(Sheet, cells.ToList());

            // Each lambda captures a, which is declared inside the loop body, so every closure
            // keeps its own argument rather than the last one.
            for (int i = 0; i < Arguments.Count; ++i)
            {
                MicroLineArgument a = Arguments[i];

                // This form converts its font size as Pie type, so it is DPI-scaled; the bounds
                // become null unless their Use flag is set, and the missing-value code is cast
                // straight to InCellMissingValueType.
                if (a.Values == null) //No data, so no render info to add
                    output.Renderers.Add(null);
                else
                    output.Renderers.Add(new RenderInfo(
                        (MicroChartCellInfo cellInfo, bool fmtsOnly, out InCellFormatterCollection formats) => InCellChartImageRenderer.RotateBitmap(InCellChartImageRenderer.GenerateHorizonBitmap(
                           a.Values, ConvertFontSize(MicroChartTypes.Pie, cellInfo.FontSize), Colours, ColourNegatives, ScaleFactor, UseMin ? new double?(MinVal) : null, UseMax ? new double?(MaxVal) : null, (InCellMissingValueType)missingValueHandling, ExcelColours, cellInfo.BackgroundColor, blnFlipped, fmtsOnly, out formats), cellInfo.TextOrientation),
                        MicroChartsFunctionType.Line, a.Values.Length, 0, ScaleFactor));
            }

            // Appended, not keyed: two calls for the same cells both stay in the list and both are
            // placed by SetupCells.
            this.m_ExternalOutputs.Add(output);
        }

        /// <summary>
        /// Formula horizon charts: one renderer per row of values, laid out from OutputAddress. The
        /// per-row minimum and maximum come from minValue[i][0] and maxValue[i][0], falling back to
        /// the first row's entry.
        /// </summary>
        internal void AddSparkHorizon(IWorksheet Sheet, string OutputAddress, bool InRows, double?[][] values, int[] Colours, int[] NegColours, int ScaleFactor, bool useMin, double?[][] minValue, bool useMax, double?[][] maxValue, InCellMissingValueType inCellMissingValueType, bool blnFlipped)
        {
            FormulaMicrochartOutput output = new FormulaMicrochartOutput(Sheet, OutputAddress, null, InRows);

            // Default bounds from the first row. Example: minValue [[5]] with three rows gives
            // every row a minimum of 5; minValue [[1],[2]] with three rows gives 1, 2 and then 1
            // again. Without useMin the default is null.
            var defMin = (useMin && minValue != null && minValue.Length > 0 && minValue[0].Length > 0) ? (double?)minValue[0][0] : null;
            var defMax = (useMax && maxValue != null && maxValue.Length > 0 && maxValue[0].Length > 0) ? (double?)maxValue[0][0] : null;

            for (int i = 0; i < values.Length; ++i)
            {
                // val is declared inside the loop, so each closure captures its own row rather
                // than the last.
                double?[] val = values[i];

                double? argMin = null, argMax = null;
                // An empty inner array for row i also falls back to the first-row default.
                if (useMin && minValue != null && minValue.Length > i && minValue[i].Length > 0)
                    argMin = minValue[i][0];
                else
                    argMin = defMin;
                if (useMax && maxValue != null && maxValue.Length > i && maxValue[i].Length > 0)
                    argMax = maxValue[i][0];
                else
                    argMax = defMax;

                // Unlike the external form, this horizon converts its font as Line type, so the
                // size is not DPI-scaled.
                output.Renderers.Add(new RenderInfo(
                   (MicroChartCellInfo cellInfo, bool fmtsOnly, out InCellFormatterCollection formats) => InCellChartImageRenderer.RotateBitmap(InCellChartImageRenderer.GenerateHorizonBitmap(
                       val, ConvertFontSize(MicroChartTypes.Line, cellInfo.FontSize), Colours, NegColours, ScaleFactor, argMin, argMax, inCellMissingValueType, ExcelColours, cellInfo.BackgroundColor, blnFlipped, fmtsOnly, out formats), cellInfo.TextOrientation),
                   MicroChartsFunctionType.Line, val.Length, 0, ScaleFactor));
            }

            // Stored under its address key, so recalculating the same formula replaces the
            // previous output rather than adding another.
            AddFormulaOutput(output);
        }

        /// <summary>
        /// Formula line charts: each row of values becomes one renderer, with reference values,
        /// normal-band bounds, bounds, banding values and percentiles chosen for that row.
        /// </summary>
        internal void AddSparkLine(IWorksheet Sheet, string OutputAddress, bool InRows, double?[][] values, long colourLine, long colourPoint, long colourPeriod, long periodLength, InCellLineType lineType, int scaleFactor, long colourOpen, long colourClose, long colourLow, long colourHigh, long colourNormalBand, bool useStandardDeviationForNormalBandLowerBound, double[][] normalBandLowerBound, bool useStandardDeviationForNormalBandUpperBound, double[][] normalBandUpperBound, double standardDeviationFactor, long colourReference, InCellRefLineType referenceLineType, double[][] referenceValue, bool useMin, double?[][] minValue, bool useMax, double?[][] maxValue, InCellMissingValueType missingValueHandling, long colourArea, long colourNegPoint, TalmeVio.Model.InCellBandType bandingType, double?[][] bandingValues, int[] bandingColours, double[][] percentiles)
        {
            FormulaMicrochartOutput output = new FormulaMicrochartOutput(Sheet, OutputAddress, null, InRows);

            var defMin = (useMin && minValue != null && minValue.Length > 0 && minValue[0].Length > 0) ? (double?)minValue[0][0] : null;
            var defMax = (useMax && maxValue != null && maxValue.Length > 0 && maxValue[0].Length > 0) ? (double?)maxValue[0][0] : null;

            // When banding is requested without explicit values, all rows are flattened row by row
            // into one array of nr times nc entries, shorter rows leaving null gaps. Example: rows
            // [1,2,3] and [4,5] give nc 3 and [1,2,3,4,5,null].
            if (bandingType != InCellBandType.None && bandingValues == null)
            {
                var nr = Math.Max(1, values.Length);
                var nc = values.Max(ar => ar.Length);
                bandingValues = new double?[1][];
                bandingValues[0] = new double?[nr * nc];
                for (int r = 0; r < nr; r++)
                {
                    for (int i = 0; i < nc; i++)
                    {
                        if (i < values[r].Length)
                        {
                            // Row r starts at r*nc, so every row takes nc slots whatever its own
                            // length.
                            bandingValues[0][r*nc + i] = values[r][i];
                        }
                    }
                }
            }

            for (int i = 0; i < values.Length; ++i)
            {
                var val = values[i];
                // Reference values and both normal-band bounds for row i are chosen by
                // MicroChartBase.GetFittingValueRanges from the row index, the row count and the
                // row length.
                var refval = MicroChartBase.GetFittingValueRanges(referenceValue, i, values.Length, val.Length);
                double[] lower = MicroChartBase.GetFittingValueRanges(normalBandLowerBound, i, values.Length, val.Length);
                double[] upper = MicroChartBase.GetFittingValueRanges(normalBandUpperBound, i, values.Length, val.Length);

                double? argMin = null, argMax = null;
                if (useMin && minValue != null && minValue.Length > i && minValue[i].Length > 0)
                    argMin = minValue[i][0];
                else
                    argMin = defMin;
                if (useMax && maxValue != null && maxValue.Length > i && maxValue[i].Length > 0)
                    argMax = maxValue[i][0];
                else
                    argMax = defMax;
                double?[] bandVals = null;
                double[] bandPercents = null;
                if (bandingValues != null)
                {
                    // The index is clamped to the last entry: the single flattened banding array
                    // serves every row, and a supplied array shorter than the row count repeats
                    // its last row. Example: two banding rows and four value rows give rows 0, 1,
                    // 1, 1.
                    bandVals = bandingValues[Math.Min(i, bandingValues.Length - 1)];
                }
                if (percentiles != null)
                {
                    // Percentiles are clamped the same way, so one percentile row serves all value
                    // rows.
                    bandPercents = percentiles[Math.Min(i, percentiles.Length - 1)];
                }

                // The long colour arguments are narrowed to int, and each standard-deviation flag
                // picks StandardDeviation or Custom for its side of the normal band.
                output.Renderers.Add(new RenderInfo(
                   (MicroChartCellInfo cellInfo, bool fmtsOnly, out InCellFormatterCollection formats) => InCellChartImageRenderer.RotateBitmap(InCellChartImageRenderer.GenerateLineBitmap(
                       val, ConvertFontSize(MicroChartTypes.Line, cellInfo.FontSize), (int)colourLine, (int)colourPoint, (int)colourPeriod, (int)periodLength, lineType, scaleFactor, (int)colourOpen, (int)colourClose, (int)colourLow, (int)colourHigh, (int)colourNormalBand, useStandardDeviationForNormalBandLowerBound ? InCellNormalBandType.StandardDeviation : InCellNormalBandType.Custom, useStandardDeviationForNormalBandUpperBound ? InCellNormalBandType.StandardDeviation : InCellNormalBandType.Custom, lower, upper, standardDeviationFactor, (int)colourReference, referenceLineType, InCellChartRenderer.NonNullableToNullable(refval), argMin, argMax, (int)colourArea, missingValueHandling, ExcelColours, cellInfo.BackgroundColor, (int)colourNegPoint, bandingType, bandVals, bandingColours, bandPercents, fmtsOnly, out formats), cellInfo.TextOrientation),
                   MicroChartsFunctionType.Line, val.Length, 0, scaleFactor));
            }

            AddFormulaOutput(output);
        }

        /// <summary>
        /// External line charts: per-argument reference, bounds, minimum and maximum override the
        /// shared parameters, and an argument with an image size renders at a fixed pixel size
        /// instead of following the cell font.
        /// </summary>
        internal void AddSparkLine(IWorksheet Sheet, MicroLineArguments Arguments, long colourLine, long colourPoint, long colourPeriod, long periodLength, InCellLineType lineType, int scaleFactor, long colourOpen, long colourClose, long colourLow, long colourHigh, long colourNormalBand, bool useStandardDeviationForNormalBandLowerBound, double[][] normalBandLowerBound, bool useStandardDeviationForNormalBandUpperBound, double[][] normalBandUpperBound, double standardDeviationFactor, long colourReference, InCellRefLineType referenceLineType, double[][] referenceValue, bool useMin, double minValue, bool useMax, double maxValue, InCellMissingValueType missingValueHandling, long colourArea, MicroChartsFunctionSource Source, long colourNegPoint, InCellBandType bandingType, double?[][] bandingValues, int[] bandingColours, double[][] percentiles)
        {
            if (Arguments.Count == 0)
                return;

            IEnumerable<Point> cells = Arguments.Select(arg => arg.Cell);
            var output = new ExternalMicrochartOutput(Sheet, cells.ToList());

            // Same flattening as the formula form, except arguments without values count as zero
            // length and leave a row of nulls.
            if (bandingType != InCellBandType.None && bandingValues == null)
            {
                var nr = Math.Max(1, Arguments.Count);
                // Arguments without values count as length 0 when finding the widest row.
                var nc = Arguments.Max(ar => ar.Values?.Length ?? 0);
                bandingValues = new double?[1][];
                bandingValues[0] = new double?[nr * nc];
                for (int r = 0; r < nr; r++)
                {
                    for (int i = 0; i < nc; i++)
                    {
                        if (Arguments[r].Values != null && i < Arguments[r].Values.Length)
                        {
                            bandingValues[0][r*nc + i] = Arguments[r].Values[i];
                        }
                    }
                }
            }

            for (int index = 0; index < Arguments.Count; ++index)
            {
                MicroLineArgument a = Arguments[index];

                if (a.Values == null) //No data, so no render info to add
                    output.Renderers.Add(null);
                else
                {
                    // An argument's own reference and bounds, converted from nullable, win over
                    // the arrays fitted from the shared parameters.
                    var refval = a.Reference == null ? MicroChartBase.GetFittingValueRanges(referenceValue, index, Arguments.Count, a.Values.Length) : MicroChartBase.ConvertNullableToNonNullable(a.Reference);
                    var lower = a.LowerBounds == null ? MicroChartBase.GetFittingValueRanges(normalBandLowerBound, index, Arguments.Count, a.Values.Length) : MicroChartBase.ConvertNullableToNonNullable(a.LowerBounds);
                    var upper = a.UpperBounds == null ? MicroChartBase.GetFittingValueRanges(normalBandUpperBound, index, Arguments.Count, a.Values.Length) : MicroChartBase.ConvertNullableToNonNullable(a.UpperBounds);

                    var hasMin = a.Minimum != null ? true : useMin;
                    // A per-argument minimum both supplies the value and turns the bound on even
                    // when useMin is false. Example: useMin false and argument Minimum 3 give
                    // argMin 3; without that minimum argMin stays null. The maximum works the same
                    // way.
                    var mi = a.Minimum != null ? a.Minimum.Value : minValue;

                    var hasMax = a.Maximum != null ? true : useMax;
                    var ma = a.Maximum != null ? a.Maximum.Value : maxValue;

                    double? argMin = null, argMax = null;
                    if (hasMin)
                        argMin = mi;
                    if (hasMax)
                        argMax = ma;
                    double?[] bandVals = null;
                    double[] bandPercents = null;
                    if (bandingValues != null)
                    {
                        bandVals = bandingValues[Math.Min(index, bandingValues.Length - 1)];
                    }
                    if (percentiles != null)
                    {
                        bandPercents = percentiles[Math.Min(index, percentiles.Length - 1)];
                    }

                    RenderInfo ri;
                    // A non-empty ImageSize is in points and becomes pixels at the client DPI: 72
                    // by 18 at 96 DPI gives 96 by 24. The point size and Source also go into the
                    // function info.
                    if (a.ImageSize != System.Drawing.SizeF.Empty)
                    {
                        var size = new System.Drawing.Size((int)Math.Round(a.ImageSize.Width * (FuncRuntime.Workbook.ClientDpi / 72f)),
                                                            (int)Math.Round(a.ImageSize.Height * (FuncRuntime.Workbook.ClientDpi / 72f)));
                        ri = new RenderInfo(
                            (MicroChartCellInfo cellInfo, bool fmtsOnly, out InCellFormatterCollection formats) => InCellChartImageRenderer.RotateBitmap(InCellChartImageRenderer.GenerateLineBitmap(
                                a.Values, size, (int)colourLine, (int)colourPoint, (int)colourPeriod, (int)periodLength, lineType, scaleFactor, (int)colourOpen, (int)colourClose, (int)colourLow, (int)colourHigh, (int)colourNormalBand, useStandardDeviationForNormalBandLowerBound ? InCellNormalBandType.StandardDeviation : InCellNormalBandType.Custom, useStandardDeviationForNormalBandUpperBound ? InCellNormalBandType.StandardDeviation : InCellNormalBandType.Custom, lower, upper, standardDeviationFactor, (int)colourReference, referenceLineType, InCellChartRenderer.NonNullableToNullable(refval), argMin, argMax, (int)colourArea, missingValueHandling, ExcelColours, cellInfo.BackgroundColor, (int)colourNegPoint, bandingType, bandVals, bandingColours, bandPercents, fmtsOnly, out formats), cellInfo.TextOrientation),
                            MicroChartsFunctionType.Line, a.Values.Length, 0, scaleFactor, a.ImageSize, Source);
                    }
                    else
                    {
                        // Without an image size the bitmap follows the cell font, converted as
                        // Line type and so not DPI-scaled.
                        ri = new RenderInfo(
                        (MicroChartCellInfo cellInfo, bool fmtsOnly, out InCellFormatterCollection formats) => InCellChartImageRenderer.RotateBitmap(InCellChartImageRenderer.GenerateLineBitmap(
                            a.Values, ConvertFontSize(MicroChartTypes.Line, cellInfo.FontSize), (int)colourLine, (int)colourPoint, (int)colourPeriod, (int)periodLength, lineType, scaleFactor, (int)colourOpen, (int)colourClose, (int)colourLow, (int)colourHigh, (int)colourNormalBand, useStandardDeviationForNormalBandLowerBound ? InCellNormalBandType.StandardDeviation : InCellNormalBandType.Custom, useStandardDeviationForNormalBandUpperBound ? InCellNormalBandType.StandardDeviation : InCellNormalBandType.Custom, lower, upper, standardDeviationFactor, (int)colourReference, referenceLineType, InCellChartRenderer.NonNullableToNullable(refval), argMin, argMax, (int)colourArea, missingValueHandling, ExcelColours, cellInfo.BackgroundColor, (int)colourNegPoint, bandingType, bandVals, bandingColours, bandPercents, fmtsOnly, out formats), cellInfo.TextOrientation),
                        MicroChartsFunctionType.Line, a.Values.Length, 0, scaleFactor, Source);
                    }
                    // Null and real renderers are added in argument order, keeping Renderers
                    // aligned with the cell list.
                    output.Renderers.Add(ri);
                }
            }

            this.m_ExternalOutputs.Add(output);
        }

        /// <summary>
        /// In-cell line chart for the calling cell, drawn in the cell's font colour; the returned
        /// marker string is the same one SetupCells writes to output cells.
        /// </summary>
        internal string AddSparkLine(IWorksheet Sheet, int Column, int Row, double?[] values, int lineType, int scaleFactor, bool UseMin, double Min, bool UseMax, double Max, int missingValueHandling)
        {
            // Sheet.Cells takes the row first, then the column.
            var cell = Sheet.Cells[Row, Column];

            double? argMin = null, argMax = null;
            if (UseMin)
                argMin = Min;
            if (UseMax)
                argMax = Max;
            // Stored under the cell's address, so a later chart for the same cell replaces this
            // one; registration happens in SetupCells, not here.
            AddInCellMicrochart(new IncellMicrochart(cell, new RenderInfo(
                (MicroChartCellInfo cellInfo, bool fmtsOnly, out InCellFormatterCollection formats) => InCellChartImageRenderer.RotateBitmap(InCellChartImageRenderer.GenerateLineBitmap(
                    values, ConvertFontSize(MicroChartTypes.Line, cellInfo.FontSize), cellInfo.FontColor, (InCellLineType)lineType, scaleFactor, argMin, argMax, (InCellMissingValueType)missingValueHandling, ExcelColours, cellInfo.BackgroundColor, fmtsOnly, out formats), cellInfo.TextOrientation),
                new MicroChartsFunctionInfo(MicroChartsFunctionType.Line, values.Length, 0, scaleFactor))));
            return "ᝬ";
        }

        /// <summary>
        /// Formula column charts: one renderer per row with the same row-specific or first-row
        /// minimum and maximum as the other formula forms. The column width is also stored as the
        /// length in the function info.
        /// </summary>
        internal void AddMicroColumns(IWorksheet Sheet, string OutputAddress, bool InRows, double?[][] values, long colourBar, long colourBarNegative, long colourPeriod, long colourPeriodNegative, long periodLength, long colourOpen, long colourClose, long colourLow, long colourHigh, long colourReference, int referenceLineType, double[] referenceValues, bool useMin, double?[][] minValue, bool useMax, double?[][] maxValue, int columWidth)
        {
            FormulaMicrochartOutput output = new FormulaMicrochartOutput(Sheet, OutputAddress, null, InRows);

            var defMin = (useMin && minValue != null && minValue.Length > 0 && minValue[0].Length > 0) ? (double?)minValue[0][0] : null;
            var defMax = (useMax && maxValue != null && maxValue.Length > 0 && maxValue[0].Length > 0) ? (double?)maxValue[0][0] : null;

            for (int i = 0; i < values.Length; ++i)
            {
                double?[] val = values[i];

                double? argMin = null, argMax = null;
                if (useMin && minValue != null && minValue.Length > i && minValue[i].Length > 0)
                    argMin = minValue[i][0];
                else
                    argMin = defMin;
                if (useMax && maxValue != null && maxValue.Length > i && maxValue[i].Length > 0)
                    argMax = maxValue[i][0];
                else
                    argMax = defMax;


                // referenceValues is shared by every row, and the int reference-line type is cast
                // to InCellRefLineType.
                output.Renderers.Add(new RenderInfo(
                    (MicroChartCellInfo cellInfo, bool fmtsOnly, out InCellFormatterCollection formats) => InCellChartImageRenderer.RotateBitmap(InCellChartImageRenderer.GenerateColumnsBitmap(
                        val, ConvertFontSize(MicroChartTypes.Columns, cellInfo.FontSize), (int)colourBar, (int)colourBarNegative, (int)colourOpen, (int)colourClose, (int)colourHigh, (int)colourLow, (int)colourReference, (int)colourPeriod, (int)colourPeriodNegative, (int)periodLength, argMax, argMin, (InCellRefLineType)referenceLineType, InCellChartRenderer.NonNullableToNullable(referenceValues), ExcelColours, cellInfo.BackgroundColor, columWidth, fmtsOnly, out formats), cellInfo.TextOrientation),
                    MicroChartsFunctionType.Columns, val.Length, columWidth, 0));
            }

            AddFormulaOutput(output);
        }

        /// <summary>
        /// External column charts: per-argument reference, minimum and maximum override the shared
        /// values as in the external line chart, and useAverageForReference picks StandardDeviation
        /// over Custom for the reference line.
        /// </summary>
        internal void AddMicroColumns(IWorksheet Sheet, MicroColumnArguments Arguments, long colourBar, long colourBarNegative, long colourPeriod, long colourPeriodNegative, long periodLength, long colourOpen, long colourClose, long colourLow, long colourHigh, long colourReference, bool useAverageForReference, double[] referenceValues, bool useMin, double minValue, bool useMax, double maxValue, MicroChartsFunctionSource Source, long columnWidth)
        {
            if (Arguments.Count == 0)
                return;

            IEnumerable<Point> cells = Arguments.Select(arg => arg.Cell);
            var output = new ExternalMicrochartOutput(Sheet, cells.ToList());

            for (int i = 0; i < Arguments.Count; ++i)
            {
                var arg = Arguments[i];

                if (arg.Values == null) //No data, so no render info to add
                    output.Renderers.Add(null);
                else
                {
                    // Without a per-argument reference every chart in this call uses the same
                    // referenceValues array.
                    var refval = arg.Reference == null ? referenceValues : MicroChartBase.ConvertNullableToNonNullable(arg.Reference);

                    var hasMin = arg.Minimum != null ? true : useMin;
                    var mi = arg.Minimum != null ? arg.Minimum.Value : minValue;

                    var hasMax = arg.Maximum != null ? true : useMax;
                    var ma = arg.Maximum != null ? arg.Maximum.Value : maxValue;

                    double? argMin = null, argMax = null;
                    if (hasMin)
                        argMin = mi;
                    if (hasMax)
                        argMax = ma;

                    RenderInfo ri;
                    if (arg.ImageSize != System.Drawing.SizeF.Empty)
                    {
                        // Same point-to-pixel conversion as the line chart: width and height times
                        // ClientDpi over 72, rounded to whole pixels.
                        var size = new System.Drawing.Size((int)Math.Round(arg.ImageSize.Width * (FuncRuntime.Workbook.ClientDpi / 72f)),
                                                             (int)Math.Round(arg.ImageSize.Height * (FuncRuntime.Workbook.ClientDpi / 72f)));
                        ri = new RenderInfo(
                            (MicroChartCellInfo cellInfo, bool fmtsOnly, out InCellFormatterCollection formats) => InCellChartImageRenderer.RotateBitmap(InCellChartImageRenderer.GenerateColumnsBitmap(
                                arg.Values, size, (int)colourBar, (int)colourBarNegative, (int)colourOpen, (int)colourClose, (int)colourHigh, (int)colourLow, (int)colourReference, (int)colourPeriod, (int)colourPeriodNegative, (int)periodLength, argMax, argMin, useAverageForReference == true ? InCellRefLineType.StandardDeviation : InCellRefLineType.Custom, InCellChartRenderer.NonNullableToNullable(refval), ExcelColours, cellInfo.BackgroundColor, (int)columnWidth, fmtsOnly, out formats), cellInfo.TextOrientation),
                            MicroChartsFunctionType.Columns, arg.Values.Length, columnWidth, 0, arg.ImageSize, Source);
                    }
                    else
                    {
                        ri = new RenderInfo(
                        (MicroChartCellInfo cellInfo, bool fmtsOnly, out InCellFormatterCollection formats) => InCellChartImageRenderer.RotateBitmap(InCellChartImageRenderer.GenerateColumnsBitmap(
                            arg.Values, ConvertFontSize(MicroChartTypes.Columns, cellInfo.FontSize), (int)colourBar, (int)colourBarNegative, (int)colourOpen, (int)colourClose, (int)colourHigh, (int)colourLow, (int)colourReference, (int)colourPeriod, (int)colourPeriodNegative, (int)periodLength, argMax, argMin, useAverageForReference == true ? InCellRefLineType.StandardDeviation : InCellRefLineType.Custom, InCellChartRenderer.NonNullableToNullable(refval), ExcelColours, cellInfo.BackgroundColor, (int)columnWidth, fmtsOnly, out formats), cellInfo.TextOrientation),
                        MicroChartsFunctionType.Columns, arg.Values.Length, columnWidth, 0, Source);
                    }
                    output.Renderers.Add(ri);
                }
            }

            this.m_ExternalOutputs.Add(output);
        }

        /// <summary>
        /// In-cell column chart in the font colour; every other colour is -1, the period length is
        /// 0 and there is no reference line.
        /// </summary>
        internal string AddMicroColumns(IWorksheet Sheet, int Column, int Row, double?[] values, bool UseMin, double Min, bool UseMax, double Max, int columWidth)
        {
            double? argMin = null, argMax = null;
            if (UseMin)
                argMin = Min;
            if (UseMax)
                argMax = Max;
            AddInCellMicrochart(new IncellMicrochart(Sheet.Cells[Row, Column], new RenderInfo(
                (MicroChartCellInfo cellInfo, bool fmtsOnly, out InCellFormatterCollection formats) => InCellChartImageRenderer.RotateBitmap(InCellChartImageRenderer.GenerateColumnsBitmap(
                    values, ConvertFontSize(MicroChartTypes.Columns, cellInfo.FontSize), cellInfo.FontColor, -1, -1, -1, -1, -1, -1, -1, -1, 0, argMax, argMin, InCellRefLineType.None, null, ExcelColours, cellInfo.BackgroundColor, columWidth, fmtsOnly, out formats), cellInfo.TextOrientation),
                new MicroChartsFunctionInfo(MicroChartsFunctionType.Columns, values.Length, columWidth, 0))));
            return "ᝬ";
        }

        /// <summary>
        /// Formula bar charts. Shared label state is computed once over all rows, so bars in the
        /// same output can size their labels consistently; each closure passes its row index idx to
        /// find its place in that state.
        /// </summary>
        internal void AddMicroBar(IWorksheet Sheet, string OutputAddress, bool InRows, double?[][] values, float length, int colour1, int colour2, int colour3, int colour4, int colour5, int colour6, int colour7, int colour8, int dataLabelAlignment, int colourDataLabel, string dataLabelNumberFormat, string dataLabelFontName, float dataLabelFontSize, bool IsStacked, bool showZeroBars, double min, double max, bool[] dataLabelBold, InCellInLineAxisType inlineAxisType, bool[] revFormats)
        {
            // Computed before any renderer exists and captured by every closure; the closures
            // later write CellFontSize into this one shared object before drawing.
            var sharedstate = InCellChartRenderer.CalculateSharedState(values, (InCellBarLabelType)dataLabelAlignment
                            , false, dataLabelNumberFormat, dataLabelFontName, dataLabelFontSize, dataLabelBold, FuncRuntime.Workbook.CurrentCulture);

            FormulaMicrochartOutput output = new FormulaMicrochartOutput(Sheet, OutputAddress, null, InRows);
            for (int i = 0; i < values.Length; ++i)
            {
                // A copy of i, because a closure capturing the for variable itself would see its
                // final value.
                int idx = i;
                double?[] val = values[i];
                bool reverseFormats = false;
                // A missing or short revFormats leaves reverseFormats false for that row.
                if (revFormats != null && revFormats.Length > i)
                    reverseFormats = revFormats[i];

                output.Renderers.Add(new RenderInfo(
                    (MicroChartCellInfo cellInfo, bool fmtsOnly, out InCellFormatterCollection formats) =>
                    {
                        int fg;
                        // -1 means no conditional format set a font colour (see GetCellInfo);
                        // otherwise that colour replaces colour1.
                        if (cellInfo.ConditionalFontColor != -1)
                            fg = cellInfo.ConditionalFontColor;
                        else
                            fg = colour1;
                        int[] cols;
                        // Reversed order puts colours 5 to 8 first: [c5, c6, c7, c8, fg, c2, c3,
                        // c4] instead of [fg, c2, c3, c4, c5, c6, c7, c8].
                        if (reverseFormats)
                        {
                            cols = new int[] { colour5, colour6, colour7, colour8, fg, colour2, colour3, colour4 };
                        }
                        else
                        {
                            cols = new int[] { fg, colour2, colour3, colour4, colour5, colour6, colour7, colour8 };
                        }
                        // The shared state is one object for all rows, so this write is also seen
                        // by every other row's next render.
                        sharedstate.CellFontSize = cellInfo.FontSize;
                        // The font size is first scaled by ClientDpi/96, so 10 at 144 DPI gives
                        // 15, and then passed through ConvertFontSize, which leaves Bar unchanged.
                        return InCellChartImageRenderer.RotateBitmap(
                            InCellChartImageRenderer.GenerateBarBitmap(val, ConvertFontSize(MicroChartTypes.Bar, cellInfo.FontSize * FuncRuntime.Workbook.ClientDpi / 96f), IsStacked, (int)length,
                              cols, (InCellBarLabelType)dataLabelAlignment, colourDataLabel, dataLabelNumberFormat, dataLabelFontName, dataLabelFontSize, showZeroBars, min, max, ExcelColours, cellInfo.BackgroundColor,
                              FuncRuntime.Workbook.CurrentCulture, idx, sharedstate, fmtsOnly, out formats, inlineAxisType), cellInfo.TextOrientation);
                    },
                    MicroChartsFunctionType.Bar, 0, length, 0));
            }

            AddFormulaOutput(output);
        }

        /// <summary>
        /// External bar charts: like the formula form but with each argument's ReverseFormat, and
        /// without shared label state, since index 0 and a null state are passed.
        /// </summary>
        internal void AddMicroBar(IWorksheet Sheet, MicroBarArguments Arguments, float length, int colour1, int colour2, int colour3, int colour4, int colour5, int colour6, int colour7, int colour8, int dataLabelAlignment, int colourDataLabel, string dataLabelNumberFormat, string dataLabelFontName, float dataLabelFontSize, bool IsStacked, bool showZeroBars, double min, double max, InCellInLineAxisType inlineAxisType)
        {
            if (Arguments.Count == 0)
                return;

            IEnumerable<Point> cells = Arguments.Select(arg => arg.Cell);
            var output = new ExternalMicrochartOutput(Sheet, cells.ToList());

            for (int index = 0; index < Arguments.Count; ++index)
            {
                var args = Arguments[index];

                if (args.Values == null) //No data, so no render info to add
                    output.Renderers.Add(null);
                else
                {
                    output.Renderers.Add(new RenderInfo(
                        (MicroChartCellInfo cellInfo, bool fmtsOnly, out InCellFormatterCollection formats) =>
                        {
                            int fg;
                            if (cellInfo.ConditionalFontColor != -1)
                                fg = cellInfo.ConditionalFontColor;
                            else
                                fg = colour1;
                            int[] cols;
                            if (args.ReverseFormat)
                            {
                                cols = new int[] { colour5, colour6, colour7, colour8, fg, colour2, colour3, colour4 };
                            }
                            else
                            {
                                cols = new int[] { fg, colour2, colour3, colour4, colour5, colour6, colour7, colour8 };
                            }
                            return InCellChartImageRenderer.RotateBitmap(
                                InCellChartImageRenderer.GenerateBarBitmap(args.Values, ConvertFontSize(MicroChartTypes.Bar, cellInfo.FontSize * FuncRuntime.Workbook.ClientDpi / 96f), IsStacked, (int)length,
                                  cols, (InCellBarLabelType)dataLabelAlignment, colourDataLabel, dataLabelNumberFormat, dataLabelFontName, dataLabelFontSize, showZeroBars, min, max, ExcelColours, cellInfo.BackgroundColor,
                                  FuncRuntime.Workbook.CurrentCulture, 0, null, fmtsOnly, out formats, inlineAxisType), cellInfo.TextOrientation);
                        },
                        MicroChartsFunctionType.Bar, 0, length, 0));
                }
            }

            this.m_ExternalOutputs.Add(output);
        }

        /// <summary>
        /// In-cell bar of a single value in the font colour, with a fixed length of 12 and no
        /// labels; the value itself is stored as the length in the function info.
        /// </summary>
        internal string AddMicroBar(IWorksheet Sheet, int Column, int Row, double value, double? max)
        {
            AddInCellMicrochart(new IncellMicrochart(Sheet.Cells[Row, Column], new RenderInfo(
                (MicroChartCellInfo cellInfo, bool fmtsOnly, out InCellFormatterCollection formats) => InCellChartImageRenderer.RotateBitmap(InCellChartImageRenderer.GenerateBarBitmap(
                    new double?[] { value }, ConvertFontSize(MicroChartTypes.Bar, cellInfo.FontSize), false, 12, new int[] { cellInfo.FontColor }, InCellBarLabelType.None, -1, "", "", 0, false, null, max, ExcelColours, cellInfo.BackgroundColor, FuncRuntime.Workbook.CurrentCulture, 0, null, fmtsOnly, out formats, InCellInLineAxisType.PointAligned), cellInfo.TextOrientation),
                new MicroChartsFunctionInfo(MicroChartsFunctionType.Bar, 0, (float)value, 0))));
            return "ᝬ";
        }

        /// <summary>
        /// Computes the axis range once now, writing the rounded minimum and maximum back to the
        /// caller through min and max, then stores an in-cell renderer that recomputes the axis
        /// from the original bounds each time it draws.
        /// </summary>
        internal string AddMicroAxis(IWorksheet Sheet, int Column, int Row, ref double min, ref double max, double units, double width, int tickmarkLabelStyle, bool autoRoundMinMax, bool autoUnits, int numberTickmarks, string numberFormatTickmarkLabel, string label)
        {

            // minAxis and maxAxis keep the caller's original bounds for the closure; axisMin and
            // axisMax are overwritten by GenerateAxis.
            double minAxis = min;
            double maxAxis = max;
            double axisMin = min;
            double axisMax = max;

            var cell = Sheet.Cells[Row, Column];
            var fontSize = cell.Font.Size;
            // This calculation uses a fixed font size of 10 rather than the cell font.
            InCellChartRenderer.GenerateAxis(1, ref axisMin, ref axisMax,
                units, (int)width, (InCellAxisLabelStyle)tickmarkLabelStyle, autoRoundMinMax, autoUnits, numberTickmarks, numberFormatTickmarkLabel, FuncRuntime.Workbook.CurrentCulture, null, 10f);

            min = axisMin;
            max = axisMax;

            AddInCellMicrochart(new IncellMicrochart(cell, new RenderInfo(
                (MicroChartCellInfo cellInfo, bool fmtsOnly, out InCellFormatterCollection formats) =>
                {
                    // Fresh copies for each render, because GenerateAxisBitmap takes them by ref;
                    // passing the captured values would carry one render's changes into the next.
                    double extMin = minAxis, extMax = maxAxis;
                    return InCellChartImageRenderer.RotateBitmap(InCellChartImageRenderer.GenerateAxisBitmap(ConvertFontSize(MicroChartTypes.Line, cellInfo.FontSize), cellInfo.FontColor,
                        ref extMin, ref extMax, units, (int)width, (InCellAxisLabelStyle)tickmarkLabelStyle, autoRoundMinMax, autoUnits, numberTickmarks, numberFormatTickmarkLabel, ExcelColours, cellInfo.BackgroundColor, FuncRuntime.Workbook.CurrentCulture, fmtsOnly, out formats), cellInfo.TextOrientation);
                },
                new MicroChartsFunctionInfo(MicroChartsFunctionType.Axis, 0, (float)width, 0))));
            return "ᝬ";
        }

        /// <summary>
        /// External axis: one range calculation for all AxisCells, one identical renderer per cell,
        /// and the rounded bounds written back through min and max.
        /// </summary>
        internal void AddMicroAxis(IWorksheet Sheet, List<Point> AxisCells, ref double min, ref double max, double units, double width, int tickmarkLabelStyle, bool autoRoundMinMax, bool autoUnits, int numberTickmarks, string numberFormatTickmarkLabel, string label)
        {
            // An empty list returns before min and max are touched.
            if (AxisCells.Count == 0)
                return;

            ExternalMicrochartOutput output = new ExternalMicrochartOutput(Sheet, AxisCells);

            double minAxis = min;
            double maxAxis = max;
            double axisMin = min;
            double axisMax = max;

            var cell = Sheet.Cells[AxisCells[0].Y, AxisCells[0].X];
            var fontSize = cell.Font.Size;
            InCellChartRenderer.GenerateAxis(1, ref axisMin, ref axisMax,
                units, (int)width, (InCellAxisLabelStyle)tickmarkLabelStyle, autoRoundMinMax, autoUnits, numberTickmarks, numberFormatTickmarkLabel, FuncRuntime.Workbook.CurrentCulture, null, 10f);

            min = axisMin;
            max = axisMax;

            foreach (var axisCell in AxisCells)
            {
                Sheet.Cells[axisCell.Y, axisCell.X].HorizontalAlignment = SpreadsheetGear.HAlign.General; // This is needed so that the axis links between cells rather than having a gap
                output.Renderers.Add(new RenderInfo(
                    (MicroChartCellInfo cellInfo, bool fmtsOnly, out InCellFormatterCollection formats) =>
                    {
                        double extMin = minAxis, extMax = maxAxis;
                        return InCellChartImageRenderer.RotateBitmap(InCellChartImageRenderer.GenerateAxisBitmap(ConvertFontSize(MicroChartTypes.Line, cellInfo.FontSize), cellInfo.FontColor,
                            ref extMin, ref extMax, units, (int)width, (InCellAxisLabelStyle)tickmarkLabelStyle, autoRoundMinMax, autoUnits, numberTickmarks, numberFormatTickmarkLabel, ExcelColours, cellInfo.BackgroundColor, FuncRuntime.Workbook.CurrentCulture, fmtsOnly, out formats), cellInfo.TextOrientation);
                    },
                    MicroChartsFunctionType.Axis, 0, (float)width, 0));
            }

            this.m_ExternalOutputs.Add(output);
        }

        /// <summary>
        /// Formula pie charts: one renderer per row, with the eight colours narrowed to int and
        /// passed as one array.
        /// </summary>
        internal void AddMicroPie(IWorksheet Sheet, string OutputAddress, bool InRows, double?[][] values, long colour1, long colour2, long colour3, long colour4, long colour5, long colour6, long colour7, long colour8)
        {
            FormulaMicrochartOutput output = new FormulaMicrochartOutput(Sheet, OutputAddress, null, InRows);
            for (int i = 0; i < values.Length; ++i)
            {
                double?[] val = values[i];

                output.Renderers.Add(new RenderInfo(
                    (MicroChartCellInfo cellInfo, bool fmtsOnly, out InCellFormatterCollection formats) => InCellChartImageRenderer.RotateBitmap(InCellChartImageRenderer.GeneratePieBitmap(
                            val, ConvertFontSize(MicroChartTypes.Pie, cellInfo.FontSize), new int[] { (int)colour1, (int)colour2, (int)colour3, (int)colour4, (int)colour5, (int)colour6, (int)colour7, (int)colour8 },
                            ExcelColours, cellInfo.BackgroundColor, fmtsOnly, out formats), cellInfo.TextOrientation),
                    MicroChartsFunctionType.Pie));
            }

            AddFormulaOutput(output);
        }

        /// <summary>
        /// Formula icon charts transpose the values: value j of every row goes to output j, which
        /// has OutputOffset j. Example: two rows of three values give three outputs at offsets 0, 1
        /// and 2, each holding two renderers.
        /// </summary>
        internal void AddMicroIcon(IWorksheet Sheet, string OutputAddress, bool InRows, double?[][] valuesArray, string iconSet, string operatorSet, int rangeCount, double[][] borderArray1, double[][] borderArray2, double[][] borderArray3, double[][] borderArray4, int color1, int color2, int color3, int color4, int color5, double[][] rangeOrderArray, string label, double?[][] colourValuesArray, int colourCount, string colourOperatorSet, double[][] colourborderArray1, double[][] colourborderArray2, double[][] colourborderArray3, double[][] colourborderArray4, double[][] colourRangeOrderArray)
        {
            List<FormulaMicrochartOutput> outputs = new List<FormulaMicrochartOutput>();
            for (int i = 0; i < valuesArray.Length; ++i)
            {
                var val = valuesArray[i];
                // Border arrays are fitted to row i; only the last element of each is used below.
                var border1 = MicroChartBase.GetFittingLastValueRanges(borderArray1, i, valuesArray.Length, val.Length);
                var border2 = MicroChartBase.GetFittingLastValueRanges(borderArray2, i, valuesArray.Length, val.Length);
                var border3 = MicroChartBase.GetFittingLastValueRanges(borderArray3, i, valuesArray.Length, val.Length);
                var border4 = MicroChartBase.GetFittingLastValueRanges(borderArray4, i, valuesArray.Length, val.Length);
                // The final argument makes the range order default to 1.
                var rangeOrders = MicroChartBase.GetFittingValueRanges(rangeOrderArray, i, valuesArray.Length, val.Length, 1);
                double?[] colourvals = null;
                double[] colourBorder1 = null;
                double[] colourBorder2 = null;
                double[] colourBorder3 = null;
                double[] colourBorder4 = null;
                double[] colourrangeOrders = null;

                // Colour values are used only for rows that have them; other rows leave every
                // colour array null, so their colour value and colour borders become 0.
                if (colourValuesArray != null && i < colourValuesArray.Length)
                {
                    colourvals = colourValuesArray[i];
                    colourBorder1 = MicroChartBase.GetFittingLastValueRanges(colourborderArray1, i, colourValuesArray.Length, colourvals.Length);
                    colourBorder2 = MicroChartBase.GetFittingLastValueRanges(colourborderArray2, i, colourValuesArray.Length, colourvals.Length);
                    colourBorder3 = MicroChartBase.GetFittingLastValueRanges(colourborderArray3, i, colourValuesArray.Length, colourvals.Length);
                    colourBorder4 = MicroChartBase.GetFittingLastValueRanges(colourborderArray4, i, colourValuesArray.Length, colourvals.Length);
                    colourrangeOrders = MicroChartBase.GetFittingValueRanges(colourRangeOrderArray, i, colourValuesArray.Length, colourvals.Length, 1);
                }

                // A row with no values still produces one icon, for the value 0.
                if (val == null)
                {
                    val = new double?[] { 0 };
                }

                for (int index = 0; index < val.Length; ++index)
                {
                    double?[] subval = new double?[] { val[index] };
                    FormulaMicrochartOutput output;
                    // Output j is created on first need. FormulaMicrochartOutput is a struct, but
                    // its Renderers list is a shared reference, so adding through the copy read
                    // from outputs still adds to the stored output.
                    if (index < outputs.Count)
                    {
                        output = outputs[index];
                    }
                    else
                    {
                        output = new FormulaMicrochartOutput(Sheet, OutputAddress, null, InRows, index);
                        outputs.Add(output);
                    }

                    // GetFittingLastValueOfRange returns the array's last element, or 0 when the
                    // array is null; the range order uses 1 instead.
                    double tempBorder1 = GetFittingLastValueOfRange(border1, index, val.Length);
                    double tempBorder2 = GetFittingLastValueOfRange(border2, index, val.Length);
                    double tempBorder3 = GetFittingLastValueOfRange(border3, index, val.Length);
                    double tempBorder4 = GetFittingLastValueOfRange(border4, index, val.Length);
                    double tempRangeOrder = GetFittingLastValueOfRange(rangeOrders, index, val.Length, 1);

                    int colindex = 0;
                    int collength = 0;
                    if (colourvals != null)
                    {
                        // The colour index is clamped to the last colour value, so a shorter
                        // colour row repeats its last entry. Example: three values and one colour
                        // value use colour value 0 for all three icons.
                        colindex = Math.Min(index, colourvals.Length - 1);
                        collength = colourvals.Length;
                    }
                    double? tempColourValues = colourvals == null ? 0d : colourvals[colindex];
                    double tempColourBorder1 = GetFittingLastValueOfRange(colourBorder1, colindex, collength);
                    double tempColourBorder2 = GetFittingLastValueOfRange(colourBorder2, colindex, collength);
                    double tempColourBorder3 = GetFittingLastValueOfRange(colourBorder3, colindex, collength);
                    double tempColourBorder4 = GetFittingLastValueOfRange(colourBorder4, colindex, collength);
                    double tempColourRangeOrder = GetFittingLastValueOfRange(colourrangeOrders, colindex, collength, 1);

                    output.Renderers.Add(new RenderInfo(
                            (MicroChartCellInfo cellInfo, bool fmtsOnly, out InCellFormatterCollection formats) =>
                            {
                                // Built inside the closure on every render, so a conditional font
                                // colour replaces all five colours for that render only.
                                int[] colours = new int[] { color1, color2, color3, color4, color5 };
                                if (cellInfo.ConditionalFontColor != -1)
                                {
                                    colours[0] = colours[1] = colours[2] = colours[3] = colours[4] = cellInfo.ConditionalFontColor;
                                }
                                return InCellChartImageRenderer.RotateBitmap(InCellChartImageRenderer.GenerateIconBitmap(
                                    subval[0], ConvertFontSize(MicroChartTypes.Icon, cellInfo.FontSize), iconSet, operatorSet, rangeCount, new double[] { tempBorder1, tempBorder2, tempBorder3, tempBorder4 },
                                    colours, (int)tempRangeOrder, ExcelColours, cellInfo.BackgroundColor, tempColourValues, colourCount, colourOperatorSet, new double[] { tempColourBorder1, tempColourBorder2, tempColourBorder3, tempColourBorder4 }, (int)tempColourRangeOrder, fmtsOnly, out formats), cellInfo.TextOrientation);
                            },
                            MicroChartsFunctionType.Icon));
                }
            }

            // Each output has its own offset in its key, so all of them are kept.
            foreach (var output in outputs)
            {
                AddFormulaOutput(output);
            }
        }

        /// <summary>
        /// External icon charts: each argument can override the shared colours, borders, range
        /// order and shapes; entries it leaves unset keep the shared values.
        /// </summary>
        internal void AddMicroIcon(IWorksheet Sheet, MicroIconArguments Arguments, string iconSet, string operatorSet, int rangeCount, double Border1, double Border2, double Border3, double Border4, int Colour1, int Colour2, int Colour3, int Colour4, int Colour5, int RangeOrder, string label, int colourRangeCount, string colourOperatorSet, double ColourBorder1, double ColourBorder2, double ColourBorder3, double ColourBorder4, int ColourRangeOrder)
        {
            if (Arguments.Count == 0)
                return;

            IEnumerable<Point> cells = Arguments.Select(arg => arg.Cell);
            var output = new ExternalMicrochartOutput(Sheet, cells.ToList());

            for (int i = 0; i < Arguments.Count; ++i)
            {
                MicroIconArgument a = Arguments[i];

                if (a.Value == null) //No data, so no render info to add
                    output.Renderers.Add(null);
                else
                {
                    var val = a.Value;
                    var colourval = a.ColourValue;
                    var c0 = Colour1;
                    var c1 = Colour2;
                    var c2 = Colour3;
                    var c3 = Colour4;
                    var c4 = Colour5;

                    var b0 = Border1;
                    var b1 = Border2;
                    var b2 = Border3;
                    var b3 = Border4;

                    // Only non-null entries override, up to five colours. Example: Colours [null,
                    // 255] changes c1 alone.
                    if (a.Colours != null)
                    {
                        if (a.Colours.Length > 0 && a.Colours[0] != null) c0 = (int)a.Colours[0].Value;
                        if (a.Colours.Length > 1 && a.Colours[1] != null) c1 = (int)a.Colours[1].Value;
                        if (a.Colours.Length > 2 && a.Colours[2] != null) c2 = (int)a.Colours[2].Value;
                        if (a.Colours.Length > 3 && a.Colours[3] != null) c3 = (int)a.Colours[3].Value;
                        if (a.Colours.Length > 4 && a.Colours[4] != null) c4 = (int)a.Colours[4].Value;
                    }

                    // Up to four borders can be overridden the same way.
                    if (a.Ranges != null)
                    {
                        if (a.Ranges.Length > 0 && a.Ranges[0] != null) b0 = a.Ranges[0].Value;
                        if (a.Ranges.Length > 1 && a.Ranges[1] != null) b1 = a.Ranges[1].Value;
                        if (a.Ranges.Length > 2 && a.Ranges[2] != null) b2 = a.Ranges[2].Value;
                        if (a.Ranges.Length > 3 && a.Ranges[3] != null) b3 = a.Ranges[3].Value;
                    }

                    // A per-argument Reverse value replaces the shared range order.
                    int order = a.Reverse == null ? RangeOrder : (int)a.Reverse.Value;

                    // Per-argument shapes are joined with "|" into the single icon-set string the
                    // renderer takes.
                    string shapes = a.Shapes == null ? iconSet : string.Join("|", a.Shapes);

                    output.Renderers.Add(new RenderInfo(
                            (MicroChartCellInfo cellInfo, bool fmtsOnly, out InCellFormatterCollection formats) =>
                            {
                                // When a conditional font colour is set, all five colours become
                                // that colour.
                                if (cellInfo.ConditionalFontColor != -1)
                                {
                                    c0 = c1 = c2 = c3 = c4 = cellInfo.ConditionalFontColor;
                                }

                                return InCellChartImageRenderer.RotateBitmap(InCellChartImageRenderer.GenerateIconBitmap(
                                    val, ConvertFontSize(MicroChartTypes.Icon, cellInfo.FontSize), shapes, operatorSet, rangeCount, new double[] { b0, b1, b2, b3 },
                                    new int[] { c0, c1, c2, c3, c4 }, order, ExcelColours, cellInfo.BackgroundColor, colourval, colourRangeCount, colourOperatorSet, new double[] { ColourBorder1, ColourBorder2, ColourBorder3, ColourBorder4 }, ColourRangeOrder, fmtsOnly, out formats), cellInfo.TextOrientation);
                            },
                            MicroChartsFunctionType.Icon));
                }
            }

            this.m_ExternalOutputs.Add(output);
        }

        /// <summary>
        /// In-cell pie of a single value, drawn in the cell's font colour.
        /// </summary>
        internal string AddMicroPie(IWorksheet Sheet, int Column, int Row, double value)
        {
            AddInCellMicrochart(new IncellMicrochart(Sheet.Cells[Row, Column], new RenderInfo(
                (MicroChartCellInfo cellInfo, bool fmtsOnly, out InCellFormatterCollection formats) => InCellChartImageRenderer.RotateBitmap(InCellChartImageRenderer.GeneratePieBitmap(
                       new double?[] { value }, ConvertFontSize(MicroChartTypes.Pie, cellInfo.FontSize), new int[] { cellInfo.FontColor }, ExcelColours, cellInfo.BackgroundColor, fmtsOnly, out formats), cellInfo.TextOrientation),
                new MicroChartsFunctionInfo(MicroChartsFunctionType.Pie))));
            return "ᝬ";
        }

        /// <summary>
        /// Formula win/lose charts: one renderer per row, with three colours and non-nullable
        /// values.
        /// </summary>
        internal void AddMicroWinLose(IWorksheet Sheet, string OutputAddress, bool InRows, double[][] values, long ColourWin, long ColourLose, long ColourDraw)
        {
            FormulaMicrochartOutput output = new FormulaMicrochartOutput(Sheet, OutputAddress, null, InRows);
            for (int i = 0; i < values.Length; ++i)
            {
                double[] val = values[i];

                output.Renderers.Add(new RenderInfo(
                    (MicroChartCellInfo cellInfo, bool fmtsOnly, out InCellFormatterCollection formats) => InCellChartImageRenderer.RotateBitmap(InCellChartImageRenderer.GenerateWinLoseBitmap(
                        val, ConvertFontSize(MicroChartTypes.WinLose, cellInfo.FontSize), (int)ColourWin, (int)ColourLose, (int)ColourDraw, ExcelColours, cellInfo.BackgroundColor, fmtsOnly, out formats), cellInfo.TextOrientation),
                    MicroChartsFunctionType.WinLose, val.Length, 0, 0));
            }

            AddFormulaOutput(output);
        }

        /// <summary>
        /// External win/lose charts: values are converted from nullable before rendering, and
        /// ImageSize selects a fixed pixel size as for line and column charts.
        /// </summary>
        internal void AddMicroWinLose(IWorksheet Sheet, MicroWinLoseArguments Arguments, long ColourWin, long ColourLose, long ColourDraw, MicroChartsFunctionSource source)
        {
            if (Arguments.Count == 0)
                return;

            IEnumerable<Point> cells = Arguments.Select(arg => arg.Cell);
            var output = new ExternalMicrochartOutput(Sheet, cells.ToList());

            for (int i = 0; i < Arguments.Count; ++i)
            {
                MicroWinLoseArgument a = Arguments[i];

                if (a.Values == null) //No data, so no render info to add
                    output.Renderers.Add(null);
                else
                {
                    // ConvertNullableToNonNullable runs once here, so every render reuses the
                    // converted array.
                    var val = MicroChartBase.ConvertNullableToNonNullable(a.Values);
                    RenderInfo ri;
                    if (a.ImageSize != System.Drawing.SizeF.Empty)
                    {
                        var size = new System.Drawing.Size((int)Math.Round(a.ImageSize.Width * (FuncRuntime.Workbook.ClientDpi / 72f)),
                                                            (int)Math.Round(a.ImageSize.Height * (FuncRuntime.Workbook.ClientDpi / 72f)));
                        ri = new RenderInfo(
                            (MicroChartCellInfo cellInfo, bool fmtsOnly, out InCellFormatterCollection formats) => InCellChartImageRenderer.RotateBitmap(InCellChartImageRenderer.GenerateWinLoseBitmap(
                                val, size, (int)ColourWin, (int)ColourLose, (int)ColourDraw, ExcelColours, cellInfo.BackgroundColor, fmtsOnly, out formats), cellInfo.TextOrientation),
                            MicroChartsFunctionType.WinLose, val.Length, 0, 0, a.ImageSize, source);
                    }
                    else
                    {
                        ri = new RenderInfo(
                        (MicroChartCellInfo cellInfo, bool fmtsOnly, out InCellFormatterCollection formats) => InCellChartImageRenderer.RotateBitmap(InCellChartImageRenderer.GenerateWinLoseBitmap(
                            val, ConvertFontSize(MicroChartTypes.WinLose, cellInfo.FontSize), (int)ColourWin, (int)ColourLose, (int)ColourDraw, ExcelColours, cellInfo.BackgroundColor, fmtsOnly, out formats), cellInfo.TextOrientation),
                        MicroChartsFunctionType.WinLose, val.Length, 0, 0, source);
                    }
                    output.Renderers.Add(ri);
                }
            }

            this.m_ExternalOutputs.Add(output);
        }

        /// <summary>
        /// In-cell win/lose chart using the font colour for all three outcomes.
        /// </summary>
        internal string AddMicroWinLose(IWorksheet Sheet, int Column, int Row, double[] values)
        {
            AddInCellMicrochart(new IncellMicrochart(Sheet.Cells[Row, Column], new RenderInfo(
                (MicroChartCellInfo cellInfo, bool fmtsOnly, out InCellFormatterCollection formats) => InCellChartImageRenderer.RotateBitmap(InCellChartImageRenderer.GenerateWinLoseBitmap(
                    values, ConvertFontSize(MicroChartTypes.WinLose, cellInfo.FontSize), cellInfo.FontColor, cellInfo.FontColor, cellInfo.FontColor, ExcelColours, cellInfo.BackgroundColor, fmtsOnly, out formats), cellInfo.TextOrientation),
                new MicroChartsFunctionInfo(MicroChartsFunctionType.WinLose, values.Length, 0, 0))));
            return "ᝬ";
        }

        /// <summary>
        /// Formula bullet graphs: one renderer per single value, with qualitative ranges,
        /// references, projection and range order chosen for index i.
        /// </summary>
        internal void AddBulletGraph(IWorksheet Sheet, string OutputAddress, bool InRows, double?[] values, long colourPerformance, double[][] qualitativeRanges, long colour1, long colour2, long colour3, long colour4, long colour5, int bulletGraphType, float width, long colourReference, double[][] valueReference, long colourProjection, double[][] valueProjection, long colourReference2, double[][] valueReference2, double[][] rangeOrders)
        {
            FormulaMicrochartOutput output = new FormulaMicrochartOutput(Sheet, OutputAddress, null, InRows);
            for (int i = 0; i < values.Length; ++i)
            {
                double? val = values[i];
                
                var qualRange = MicroChartBase.GetFittingValueRanges(qualitativeRanges, i, values.Length, 0);
                double[] r = MicroChartBase.GetFittingValueRanges(valueReference,i, values.Length, 1);
                double[] r2 = MicroChartBase.GetFittingValueRanges(valueReference2, i, values.Length, 1);
                double[] p = MicroChartBase.GetFittingValueRanges(valueProjection, i, values.Length, 1);
                double[] rng = MicroChartBase.GetFittingValueRanges(rangeOrders, i, values.Length, 1);

                // Reference, second reference, projection and range order each take the first
                // element of their fitted array, defaulting to 0, 0, 0 and 1 when that array is
                // null or empty.
                double reference = r != null && r.Length > 0 ? r[0] : 0;
                double reference2 = r2 != null && r2.Length > 0 ? r2[0] : 0;
                double projection = p != null && p.Length > 0 ? p[0] : 0;
                double rangeOrder = rng != null && rng.Length > 0 ? rng[0] : 1;

                output.Renderers.Add(new RenderInfo(
                    (MicroChartCellInfo cellInfo, bool fmtsOnly, out InCellFormatterCollection formats) => InCellChartImageRenderer.RotateBitmap(InCellChartImageRenderer.GenerateBulletBitmap(
                          val, ConvertFontSize(MicroChartTypes.Bullet, cellInfo.FontSize), (int)colourPerformance, qualRange, new int[] { (int)colour1, (int)colour2, (int)colour3, (int)colour4, (int)colour5 }, (InCellBulletType)bulletGraphType, (int)width,
                          (int)colourReference, reference, (int)colourProjection, projection, (int)colourReference2, reference2, rangeOrder, ExcelColours, cellInfo.BackgroundColor, FuncRuntime.Workbook.CurrentCulture, fmtsOnly, out formats), cellInfo.TextOrientation),
                    MicroChartsFunctionType.Bulletgraph, 0, (int)width, 0));
            }

            AddFormulaOutput(output);
        }

        /// <summary>
        /// External bullet graphs: per-argument ranges, references, projection and reverse override
        /// the shared ones, and a collection-level minimum or maximum reshapes the qualitative
        /// ranges.
        /// </summary>
        internal void AddBulletGraph(IWorksheet Sheet, MicroBulletArguments Arguments, long colourPerformance, long colour1, long colour2, long colour3, long colour4, long colour5, int bulletGraphType, float width, long colourReference, double valueReference, long colourProjection, double valueProjection, long colourReference2, double valueReference2, double[] rangeOrders, double[] QualativeRanges)
        {
            if (Arguments.Count == 0)
                return;

            IEnumerable<Point> cells = Arguments.Select(arg => arg.Cell);
            var output = new ExternalMicrochartOutput(Sheet, cells.ToList());

            for (int i = 0; i < Arguments.Count; ++i)
            {
                MicroBulletArgument a = Arguments[i];

                if (a.Value == null) //No data, so no render info to add
                    output.Renderers.Add(null);
                else
                {
                    var val = a.Value.Value;
                    // An argument's own ranges win; otherwise the shared QualativeRanges are used,
                    // which may be null.
                    var qualRange = a.Ranges == null ? null : MicroChartBase.ConvertNullableToNonNullable(a.Ranges);
                    if (qualRange == null)
                    {
                        qualRange = QualativeRanges;
                    }
                    // Ranges are only reshaped when there are some and the argument collection
                    // sets a minimum or maximum.
                    if (qualRange != null && qualRange.Length > 0)
                    {
                        if (Arguments.Minimum != null || Arguments.Maximum != null)
                        {
                            qualRange = AdjustRangesForMinAndMax(Arguments, qualRange);
                        }
                    }

                    var r = a.Reference1 != null ? a.Reference1.Value : valueReference;
                    var r2 = a.Reference2 != null ? a.Reference2.Value : valueReference2;
                    var p = a.Projection != null ? a.Projection.Value : valueProjection;
                    // Without a per-argument Reverse the value comes from rangeOrders[i], so
                    // rangeOrders needs an entry for every argument index that reaches here.
                    var rng = a.Reverse != null ? a.Reverse.Value : rangeOrders[i];

                    output.Renderers.Add(new RenderInfo(
                            (MicroChartCellInfo cellInfo, bool fmtsOnly, out InCellFormatterCollection formats) => InCellChartImageRenderer.RotateBitmap(InCellChartImageRenderer.GenerateBulletBitmap(
                                    new double?(val), ConvertFontSize(MicroChartTypes.Bullet, cellInfo.FontSize), (int)colourPerformance, qualRange, new int[] { (int)colour1, (int)colour2, (int)colour3, (int)colour4, (int)colour5 }, (InCellBulletType)bulletGraphType, (int)width,
                                      (int)colourReference, r, (int)colourProjection, p, (int)colourReference2, r2, rng, ExcelColours, cellInfo.BackgroundColor, FuncRuntime.Workbook.CurrentCulture, fmtsOnly, out formats), cellInfo.TextOrientation),
                            MicroChartsFunctionType.Bulletgraph, 0, (int)width, 0));
                }
            }

            this.m_ExternalOutputs.Add(output);
        }

        /// <summary>
        /// Builds [minimum, ranges strictly between minimum and maximum, maximum], each end only
        /// when set. Example: minimum 0, maximum 100 and ranges [-10, 20, 50, 100, 150] give [0,
        /// 20, 50, 100].
        /// </summary>
        private static double[] AdjustRangesForMinAndMax(MicroBulletArguments Arguments, double[] qualRange)
        {
            List<double> newQualRange = new List<double>();
            // Unset ends default to the extreme doubles, so only a set end filters anything.
            var mi = double.MinValue;
            var ma = double.MaxValue;
            bool setMax = false;
            if (Arguments.Minimum != null)
            {
                mi = Arguments.Minimum.Value;
                newQualRange.Add(mi);
            }
            if (Arguments.Maximum != null)
            {
                ma = Arguments.Maximum.Value;
                setMax = true;
            }
            foreach (var qual in qualRange)
            {
                // The comparison is strict, so a range equal to either end is dropped and does not
                // appear twice beside the appended end.
                if (qual > mi && qual < ma)
                {
                    newQualRange.Add(qual);
                }
            }
            if (setMax)
            {
                newQualRange.Add(ma);
            }

            qualRange = newQualRange.ToArray();
            return qualRange;
        }


        /// <summary>
        /// Stores the handler in the runtime's microchart workbook under sheet name, column and
        /// row, where every Render method looks it up.
        /// </summary>
        private void AddRenderer(string OutputSheet, int OutputColumn, int OutputRow, MicroChartRenderHandler rh)
        {
            m_FuncRuntime.MicrochartWorkbook.AddMicroChart(OutputSheet, OutputColumn, OutputRow, rh);
        }

        /// <summary>
        /// Looks up the handler for the cell and draws a full bitmap with the cell's current
        /// formatting; returns null when no chart is registered. The caller owns the returned
        /// bitmap.
        /// </summary>
        internal Bitmap Render(string sheet, int column, int row)
        {
            if (m_FuncRuntime.MicrochartWorkbook.TryGetMicroChart(sheet, column, row, out MicroChartRenderHandler rh) == true)
            {
                var cellInfo = GetCellInfo(sheet, row, column);
                // Formats-only false asks for the bitmap; the formatter output is discarded.
                return rh(cellInfo, false, out _);
            }

            return null;
        }

        internal void Render(string sheet, int column, int row, Stream stream, System.Drawing.Imaging.ImageFormat format)
        {
            // The bitmap is disposed once written, and nothing is written when no chart exists.
            using (var bmp = Render(sheet, column, row))
            {
                if (bmp == null)
                {
                    return;
                }
                // PNG to a stream that cannot seek is encoded into a MemoryStream first and then
                // copied, because GDI+ needs to seek while writing PNG.
                if (format == System.Drawing.Imaging.ImageFormat.Png && !stream.CanSeek)
                {
                    using (MemoryStream ms = new MemoryStream())
                    {
                        bmp.Save(ms, format);
                        // WriteTo copies the whole buffer regardless of the memory stream's
                        // position.
                        ms.WriteTo(stream);
                    }
                }
                else
                {
                    bmp.Save(stream, format);
                }
            }
        }

        /// <summary>
        /// Runs the handler in formats-only mode and returns only the in-cell text formatters; null
        /// when no chart is registered.
        /// </summary>
        internal InCellFormatterCollection RenderForInlinePdf(string sheet, int column, int row)
        {
            if (m_FuncRuntime.MicrochartWorkbook.TryGetMicroChart(sheet, column, row, out MicroChartRenderHandler rh) == true)
            {
                var cellInfo = GetCellInfo(sheet, row, column);
                // The formatter collection filled here holds the text in Value and the formatter
                // positions that RenderInline also consumes.
                rh(cellInfo, true, out InCellFormatterCollection icfc);
                return icfc;
            }
            return null;
        }


        /// <summary>
        /// Builds HTML spans from the formatter text: each formatter becomes a span with font
        /// family, colour, size, weight and offsets, and runs of zero-width formatters sit in one
        /// inline-block span of zero width. Returns an empty string when no chart is registered.
        /// </summary>
        internal string RenderInline(string sheet, int column, int row, Dictionary<string, string> customSpanStyles)
        {
            if (m_FuncRuntime.MicrochartWorkbook.TryGetMicroChart(sheet, column, row, out MicroChartRenderHandler rh) == true)
            {
                var cellInfo = GetCellInfo(sheet, row, column);
                rh(cellInfo, true, out InCellFormatterCollection icfc);

                System.Text.StringBuilder ret = new System.Text.StringBuilder();
                int defaultColour = cellInfo.FontColor;
                int start = 0;
                string str = icfc.Value;
                // All leading apostrophes are removed before the formatter positions are applied
                // to the text.
                if (str.StartsWith("'"))
                    str = str.TrimStart('\'');
                // The text is always fully covered. With no formatters one span covers all of it,
                // and otherwise a trailing span in the cell font colour covers any text after the
                // last formatter. From is 1-based: text of length 10 whose last formatter ends at
                // character 7 gets a span from 8 of length 3.
                if (icfc.Count == 0)
                {
                    icfc.Add(new InCellFormatter(1, str.Length, defaultColour));
                }
                else
                {
                    var last = icfc.Last();
                    if (last.From - 1 + last.Length < str.Length)
                    {
                        icfc.Add(new InCellFormatter(last.From + last.Length, str.Length - last.From - last.Length + 1, defaultColour));
                    }
                }

                // Tracks whether a zero-width wrapper span is open: it opens at the first
                // zero-width item and closes at the next item that is not zero-width.
                bool zeroOpen = false;
                foreach (var item in icfc)
                {
                    // Items of length 0 produce no output.
                    if (item.Length > 0)
                    {
                        if (!item.ZeroWidth && zeroOpen == true)
                        {
                            ret.Append("</span>");
                            zeroOpen = false;
                        }
                        if (item.ZeroWidth && zeroOpen == false)
                        {
                            ret.Append("<span style=\"display:inline-block;width:0;\">");
                            zeroOpen = true;
                        }
                        // From is 1-based, so the substring runs from start to the item's last
                        // character. Example: start 0, From 1 and Length 3 take 3 characters; a
                        // next item with From 4 and Length 2 takes 4 − 3 + 2 − 1 = 2 characters
                        // from index 3.
                        var sub = str.Substring(start, item.From - start + item.Length - 1);
                        // An item without a font name uses the collection's font name.
                        var fn = item?.FontName;
                        if (string.IsNullOrEmpty(fn))
                        {
                            fn = icfc.FontName;
                        }
                        var fc = item?.Colour;
                        // The font family written out has one fixed name prefix swapped for
                        // another.
                        ret.Append("<span style=\"font-family: " + fn.Replace("TalmeVio InCell", "SolreNix InCell") + "; ");
                        if (fc != null)
                        {
                            // Colour values are resolved through the workbook palette before being
                            // turned into an HTML colour.
                            ret.Append("color: " + System.Drawing.ColorTranslator.ToHtml(InCellChartImageRenderer.GetColourFromExcelColor(fc.Value, ExcelColours)) + "; ");
                        }
                        if (item.FontSize > 0)
                        {
                            ret.Append("font-size: " + item.FontSize.ToString() + "pt; ");
                        }
                        if (item.Bold)
                        {
                            ret.Append("font-weight: bold; ");
                        }
                        // Connector fonts are nudged down relative to the line, by 5 pixels for
                        // the down connector and 2 for the up connector.
                        if (fn == InCellChartHelper.ConnectorDownFontName)
                        {
                            ret.Append("position:relative; top:5px;");
                        }
                        else if (fn == InCellChartHelper.ConnectorUpFontName)
                        {
                            ret.Append("position:relative; top:2px;");
                        }

                        // Caller-supplied style pairs are appended as key:value; to every span
                        // except those in the bar font.
                        if ((customSpanStyles != null) && fn != InCellChartHelper.BarFontName)
                        {
                            foreach (var item2 in customSpanStyles)
                            {
                                ret.Append(item2.Key + ":" + item2.Value + ";");
                            }
                        }

                        // The text is HTML-encoded; start advances by what was emitted, so the
                        // next item continues right after it.
                        ret.Append("\">" + System.Web.HttpUtility.HtmlEncode(sub) + "</span>");
                        start += sub.Length;
                    }
                }

                return ret.ToString();
            }
            return "";
        }

        /// <summary>
        /// Returns the bitmap encoded in the given format as a base64 string, or null when no chart
        /// is registered.
        /// </summary>
        internal string Render(string sheet, int column, int row, System.Drawing.Imaging.ImageFormat format)
        {
            using (var bmp = Render(sheet, column, row))
            {
                if (bmp == null)
                {
                    return null;
                }
                try
                {
                    using (MemoryStream ms = new MemoryStream())
                    {
                        bmp.Save(ms, format);
                        // ToArray copies the encoded bytes before the memory stream is disposed.
                        return Convert.ToBase64String(ms.ToArray());
                    }
                }
                catch (Exception)
                {
                    // If saving fails, the bitmap is copied into a new Bitmap and that copy is
                    // saved instead; an exception from the second save propagates to the caller.
                    using (Bitmap cloned = new Bitmap(bmp))
                    {
                        using (MemoryStream ms = new MemoryStream())
                        {
                            cloned.Save(ms, format);
                            return Convert.ToBase64String(ms.ToArray());
                        }
                    }
                }
            }

        }

        #region Conversion Functions
        /// <summary>
        /// Converts a SpreadsheetGear colour through its .NET colour to an OLE colour integer.
        /// </summary>
        public static int ConvertColour(SpreadsheetGear.Color colour)
        {
            return ConvertColour(colour.ToNetColor());
        }

        public static int ConvertColour(System.Drawing.Color colour)
        {
            // OLE colours keep red in the low byte: pure red (255, 0, 0) gives 255 and pure blue
            // gives 16711680.
            return System.Drawing.ColorTranslator.ToOle(colour);
        }

        #endregion Conversion Functions

        /// <summary>
        /// Collects font size, orientation, background and font colours for a cell, then lets its
        /// conditional formats override the colours. ConditionalFontColor stays -1 unless a rule
        /// sets a font colour, and the render closures test for -1.
        /// </summary>
        private MicroChartCellInfo GetCellInfo(string sheet, int row, int column)
        {
            MicroChartCellInfo cellInfo = default(MicroChartCellInfo);

            try
            {
                var cell = Workbook.Worksheets[sheet].Cells[row, column];
                cellInfo.FontSize = (float)cell.Font.Size;
                cellInfo.TextOrientation = cell.Orientation;
                cellInfo.ConditionalFontColor = -1;
                // Colours are stored as OLE integers through ConvertColour, the same form as the
                // palette in ExcelColours.
                cellInfo.BackgroundColor = ConvertColour(cell.Interior.Color);
                cellInfo.FontColor = ConvertColour(cell.Font.Color);
                // Rules are applied in reverse, so the first rule returned by GetFormatConditions
                // is applied last and wins where several define a colour. A rule's font colour
                // also becomes the plain font colour.
                foreach (var rule in FuncRuntime.GetFormatConditions(cell).Reverse())
                {
                    if (rule.Interior.ColorDefined)
                    {
                        cellInfo.BackgroundColor = ConvertColour(rule.Interior.Color);
                    }
                    if (rule.Font.ColorDefined)
                    {
                        cellInfo.FontColor = cellInfo.ConditionalFontColor = ConvertColour(rule.Font.Color);
                    }
                }
                return cellInfo;
            }
            catch
            {
                // Any exception returns whatever was filled in so far; fields not yet reached keep
                // their default values.
                return cellInfo;
            }
        }

        /// <summary>
        /// SpreadsheetGear workbook held by the runtime, read on each access rather than cached
        /// here.
        /// </summary>
        private SpreadsheetGear.IWorkbook Workbook
        {
            get
            {
                return FuncRuntime.SpreadsheetGearWorkbook;
            }
        }

        /// <summary>
        /// Render closures read FuncRuntime.Workbook when they run, not when they are created, so
        /// DPI and culture changes apply to later renders; only the palette is cached.
        /// </summary>
        internal FunctionRuntime FuncRuntime { get => m_FuncRuntime; set => m_FuncRuntime = value; }

        /// <summary>
        /// Double-checked lock: the palette is converted once, on first use by any render, and
        /// later calls skip the lock.
        /// </summary>
        private int[] ExcelColours
        {
            get
            {
                if (m_ExcelColours == null)
                {
                    lock (m_ExcelColoursLock)
                    {
                        if (m_ExcelColours == null)
                        {
                            m_ExcelColours = GetExcelColours(Workbook);
                        }
                    }
                }
                return m_ExcelColours;
            }
        }

        /// <summary>
        /// Converts each palette entry to an OLE colour integer, keeping palette order.
        /// </summary>
        public static int[] GetExcelColours(IWorkbook book)
        {
            List<int> ret = new List<int>();
            for (int i = 0; i < book.Colors.Count; ++i)
            {
                ret.Add(ConvertColour(book.Colors[i]));
            }

            return ret.ToArray();
        }

        /// <summary>
        /// Running totals with a leading 0: [2, 3, 5] gives [0, 2, 5, 10], one entry longer than
        /// the input.
        /// </summary>
        private double[] GetValueRangesFromValues(double[] values)
        {
            var ranges = new double[values.Length + 1];
            double r = ranges[0] = 0;

            for (int i = 0; i < values.Length; ++i)
            {
                r = ranges[i + 1] = r + values[i];
            }

            return ranges;
        }

        /// <summary>
        /// Returns the last element of values, or 0 when values is null. Example: [1, 4, 9] gives
        /// 9. An empty array throws IndexOutOfRangeException.
        /// </summary>
        private double GetFittingLastValueOfRange(double[] values, int i, int length)
        {
            if (values == null)
            {
                return 0;
            }
            return values[values.Length - 1];
        }

        /// <summary>
        /// As above, but a null array yields defaultValue instead of 0.
        /// </summary>
        private double GetFittingLastValueOfRange(double[] values, int i, int length, double defaultValue)
        {
            if (values == null)
            {
                return defaultValue;
            }
            return values[values.Length - 1];
        }

        /// <summary>
        /// Palette as OLE colour integers, in the same order as GetExcelColours but read fresh on
        /// each call.
        /// </summary>
        internal int[] GetWorkbookColorsInt()
        {
            int[] colours = new int[Workbook.Colors.Count];
            for (int i = 0; i < Workbook.Colors.Count; ++i)
            {
                colours[i] = ConvertColour(Workbook.Colors[i]);
            }
            return colours;
        }

        /// <summary>
        /// The same OLE values widened to long.
        /// </summary>
        internal long[] GetWorkbookColorsLong()
        {
            long[] colours = new long[Workbook.Colors.Count];
            for (int i = 0; i < Workbook.Colors.Count; ++i)
            {
                colours[i] = ConvertColour(Workbook.Colors[i]);
            }
            return colours;
        }

        /// <summary>
        /// Each entry is treated as a colour index as in GetColorFromColorIndex, then converted to
        /// an OLE integer.
        /// </summary>
        internal long[] ConvertColors(params long[] Colors)
        {
            long[] converted = new long[Colors.Length];
            for (int i = 0; i < Colors.Length; ++i)
            {
                converted[i] = ConvertColour(GetColorFromColorIndex(Colors[i]));
            }
            return converted;
        }

        /// <summary>
        /// -1 means no fallback index.
        /// </summary>
        internal System.Drawing.Color GetColorFromColorIndex(long colorIndex)
        {
            return GetColorFromColorIndex(colorIndex, -1);
        }

        /// <summary>
        /// Index 1 up to the palette size picks a palette entry, 1-based; other indexes below 100
        /// fall back to defaultColorIndex, or Color.Empty without one; 100 and above mean an OLE
        /// colour plus 100. Example: 355 gives OLE 255, pure red.
        /// </summary>
        internal System.Drawing.Color GetColorFromColorIndex(long colorIndex, long defaultColorIndex)
        {
            int colourIndex = (int)colorIndex - 1;
            if (colourIndex >= 0 && colourIndex < Workbook.Colors.Count)
            {
                return Workbook.Colors[colourIndex].ToNetColor();
            }
            else if (colorIndex < 100)
            {
                if (defaultColorIndex != -1)
                {
                    // The fallback goes through the one-argument overload, so it falls back at
                    // most once.
                    return GetColorFromColorIndex(defaultColorIndex);
                }
                return System.Drawing.Color.Empty;
            }
            else
            {
                colorIndex = colorIndex - 100;
                return System.Drawing.ColorTranslator.FromOle((int)colorIndex);
            }
        }

        /// <summary>
        /// Uses a scale of 1 and no preset size.
        /// </summary>
        internal static System.Drawing.SizeF GetMicrochartSize(MicroChartsFunctionType FuncType, int ValueCount, float Length, float ScaleFactor, float fontSize)
        {
            return GetMicrochartSize(FuncType, ValueCount, Length, ScaleFactor, fontSize, 1, System.Drawing.SizeF.Empty);
        }

        /// <summary>
        /// Chart size by type from the shared size helpers, optionally rounded, then multiplied by
        /// MicroChartPixelToPoint. Bar, waterfall and lolliplot use a supplied non-empty size as it
        /// is; the other types ignore it.
        /// </summary>
        internal static System.Drawing.SizeF GetMicrochartSize(MicroChartsFunctionType FuncType, int ValueCount, float Length, float ScaleFactor, float fontSize, float MicroChartPixelToPoint, System.Drawing.SizeF size)
        {
            System.Drawing.SizeF s;
            switch (FuncType)
            {
                // Axis, bullet and computed lolliplot widths are floored; a supplied lolliplot
                // size is used unrounded.
                case MicroChartsFunctionType.Axis:
                    s = InCellChartImageRenderer.GetAxisSize(fontSize, (int)Length);
                    s.Width = (float)Math.Floor(s.Width);
                    break;
                case MicroChartsFunctionType.Dot:
                    s = InCellChartImageRenderer.GetDotSize(fontSize, (int)Length);
                    break;
                case MicroChartsFunctionType.Box:
                    s = InCellChartImageRenderer.GetBarSize(fontSize, (int)Length);
                    // Box charts use the bar size with the height rounded up.
                    s.Height = (float)Math.Ceiling(s.Height);
                    break;
                case MicroChartsFunctionType.Bar:
                case MicroChartsFunctionType.Waterfall:
                    if (size != System.Drawing.SizeF.Empty)
                    {
                        s = size;
                    }
                    else
                    {
                        s = InCellChartImageRenderer.GetBarSize(fontSize, (int)Length);
                    }
                    break;
                case MicroChartsFunctionType.Bulletgraph:
                    s = InCellChartImageRenderer.GetBulletSize(fontSize, (int)Length);
                    s.Width = (float)Math.Floor(s.Width);
                    break;
                case MicroChartsFunctionType.CompareChart:
                    s = InCellChartImageRenderer.GetBarSize(fontSize, (int)Length);
                    break;
                case MicroChartsFunctionType.Lolliplot:
                    if (size != System.Drawing.SizeF.Empty)
                    {
                        s = size;
                    }
                    else
                    {
                        s = InCellChartImageRenderer.GetLolliplotSize(fontSize, (int)Length);
                        s.Width = (float)Math.Floor(s.Width);
                    }
                    break;
                case MicroChartsFunctionType.Columns:
                    // Column size depends on the value count and the column width passed as
                    // length.
                    s = InCellChartImageRenderer.GetColumnsSize(fontSize, ValueCount, (int)Length);
                    break;
                case MicroChartsFunctionType.Icon:
                case MicroChartsFunctionType.Heatmap:
                    s = InCellChartImageRenderer.GetIconSize(fontSize);
                    break;
                case MicroChartsFunctionType.Line:
                    // Line size depends on the value count and scale factor rather than a length.
                    s = InCellChartImageRenderer.GetLineSize(fontSize, ValueCount, ScaleFactor);
                    break;
                case MicroChartsFunctionType.None:
                    s = System.Drawing.SizeF.Empty;
                    break;
                case MicroChartsFunctionType.Pie:
                    s = InCellChartImageRenderer.GetPieSize(fontSize);
                    // Pie sizes are truncated to whole pixels.
                    s.Width = (int)s.Width;
                    s.Height = (int)s.Height;
                    break;
                case MicroChartsFunctionType.WinLose:
                    // Win/lose uses the column size with a column width of 1.
                    s = InCellChartImageRenderer.GetColumnsSize(fontSize, ValueCount, 1);
                    break;
                default:
                    s = System.Drawing.SizeF.Empty;
                    break;
            }
            // Empty sizes stay empty; otherwise both sides are scaled. Example: 40 by 12 with a
            // factor of 0.75 gives 30 by 9.
            if (s != System.Drawing.SizeF.Empty)
            {
                s = new System.Drawing.SizeF(s.Width * MicroChartPixelToPoint, s.Height * MicroChartPixelToPoint);
            }
            return s;
        }

        /// <summary>
        /// External pie charts: one renderer per argument with the eight shared colours, and null
        /// for arguments without values.
        /// </summary>
        internal void AddMicroPie(IWorksheet Sheet, MicroPieArguments Arguments, int Colour1, int Colour2, int Colour3, int Colour4, int Colour5, int Colour6, int Colour7, int Colour8)
        {
            if (Arguments.Count == 0)
                return;

            IEnumerable<Point> cells = Arguments.Select(arg => arg.Cell);
            var output = new ExternalMicrochartOutput(Sheet, cells.ToList());


            for (int i = 0; i < Arguments.Count; ++i)
            {
                MicroPieArgument a = Arguments[i];

                if (a.Values == null) //No data, so no render info to add
                    output.Renderers.Add(null);
                else
                {
                    output.Renderers.Add(new RenderInfo(
                        (MicroChartCellInfo cellInfo, bool fmtsOnly, out InCellFormatterCollection formats) => InCellChartImageRenderer.RotateBitmap(InCellChartImageRenderer.GeneratePieBitmap(
                              a.Values, ConvertFontSize(MicroChartTypes.Pie, cellInfo.FontSize), new int[] { Colour1, Colour2, Colour3, Colour4, Colour5, Colour6, Colour7, Colour8 }, ExcelColours, cellInfo.BackgroundColor, fmtsOnly, out formats), cellInfo.TextOrientation),
                        MicroChartsFunctionType.Pie));
                }
            }

            this.m_ExternalOutputs.Add(output);
        }

        /// <summary>
        /// External box plots with percentiles, optional bounds and two extra value sets, each
        /// chosen by argument index.
        /// </summary>
        internal void AddMicroBox(IWorksheet Sheet, MicroBoxArguments Arguments, long Length, int Colour1, int Colour2, int Colour3, int Colour4, int Colour5, int Colour6, int Colour7, int Colour8, double[][] Percentiles, double? min, double? max,
            InCellBoxValType whiskerType, InCellBoxValType dotType, double?[][] vals1, int colorVals1, double?[][] vals2, int colorVals2, InCellBoxMarkerType oVal1Type, InCellBoxMarkerType oVal2Type)
        {
            if (Arguments.Count == 0)
                return;

            IEnumerable<Point> cells = Arguments.Select(arg => arg.Cell);
            var output = new ExternalMicrochartOutput(Sheet, cells.ToList());

            // Declared outside the loop, so when Percentiles is shorter than the argument list
            // later arguments reuse the last percentile row assigned. Example: two percentile rows
            // and four arguments give rows 0, 1, 1, 1.
            double[] percents = null;

            for (int index = 0; index < Arguments.Count; ++index)
            {
                var args = Arguments[index];

                if (args.Values == null) //No data, so no render info to add
                    output.Renderers.Add(null);
                else
                {
                    // Percentiles must be non-null, since its Length is read for every argument
                    // with values.
                    if (index < Percentiles.Length)
                    {
                        percents = Percentiles[index];
                    }
                    // Copied into a loop-local so each closure keeps the row chosen for it, not
                    // whatever percents holds after the loop.
                    var rowPercents = percents;
                    double?[] altvals1 = null;
                    double?[] altvals2 = null;
                    if (vals1 != null)
                    {
                        // The extra value sets are clamped to their last row, like banding values
                        // in the line charts.
                        altvals1 = vals1[Math.Min(index, vals1.Length - 1)];
                    }
                    if (vals2 != null)
                    {
                        altvals2 = vals2[Math.Min(index, vals2.Length - 1)];
                    }

                    output.Renderers.Add(new RenderInfo(
                        (MicroChartCellInfo cellInfo, bool fmtsOnly, out InCellFormatterCollection formats) => InCellChartImageRenderer.RotateBitmap(InCellChartImageRenderer.GenerateBoxBitmap(
                                args.Values, ConvertFontSize(MicroChartTypes.Pie, cellInfo.FontSize), (int)Length,
                                new int[] { Colour1, Colour2, Colour3, Colour4, Colour5, Colour6, Colour7, Colour8 }, rowPercents, min, max, ExcelColours, cellInfo.BackgroundColor, whiskerType, dotType, altvals1, colorVals1, altvals2, colorVals2, oVal1Type, oVal2Type, fmtsOnly, out formats), cellInfo.TextOrientation), MicroChartsFunctionType.Box, 0, (float)Length, 0));
                }
            }

            this.m_ExternalOutputs.Add(output);
        }

        /// <summary>
        /// Formula box plots: the same per-row choices as the external form; here the font size is
        /// scaled by ClientDpi/96 and converted as Bar, whereas the external form converts as Pie.
        /// </summary>
        internal void AddMicroBox(IWorksheet Sheet, string OutputAddress, bool InRows, double?[][] values, long Length, int Colour1, int Colour2, int Colour3, int Colour4, int Colour5, int Colour6, int Colour7, int Colour8, double[][] percentiles, double? min, double? max,
           InCellBoxValType whiskerType, InCellBoxValType dotType, double?[][] vals1, int colorVals1, double?[][] vals2, int colorVals2, InCellBoxMarkerType oVal1Type, InCellBoxMarkerType oVal2Type)
        {
            FormulaMicrochartOutput output = new FormulaMicrochartOutput(Sheet, OutputAddress, null, InRows);

            double[] percents = null;

            for (int i = 0; i < values.Length; ++i)
            {
                double?[] val = values[i];

                if (i < percentiles.Length)
                {
                    percents = percentiles[i];
                }
                var rowPercents = percents;
                double?[] altvals1 = null;
                double?[] altvals2 = null;
                if (vals1 != null)
                {
                    altvals1 = vals1[Math.Min(i, vals1.Length - 1)];
                }
                if (vals2 != null)
                {
                    altvals2 = vals2[Math.Min(i, vals2.Length - 1)];
                }

                output.Renderers.Add(new RenderInfo(
                    (MicroChartCellInfo cellInfo, bool fmtsOnly, out InCellFormatterCollection formats) => InCellChartImageRenderer.RotateBitmap(InCellChartImageRenderer.GenerateBoxBitmap(
                            val, ConvertFontSize(MicroChartTypes.Bar, cellInfo.FontSize * FuncRuntime.Workbook.ClientDpi / 96f), (int)Length,
                            new int[] { Colour1, Colour2, Colour3, Colour4, Colour5, Colour6, Colour7, Colour8 }, rowPercents, min, max, ExcelColours, cellInfo.BackgroundColor, whiskerType, dotType, altvals1, colorVals1, altvals2, colorVals2, oVal1Type, oVal2Type, fmtsOnly, out formats), cellInfo.TextOrientation), MicroChartsFunctionType.Box, 0, (float)Length, 0));
            }

            AddFormulaOutput(output);
        }

        /// <summary>
        /// Formula dot plots. Stack values carry over like box-plot percentiles: rows beyond
        /// stackValues reuse the last row assigned, and no stackValues at all leaves them null.
        /// </summary>
        internal void AddSparkDot(IWorksheet Sheet, string OutputAddress, bool InRows, double?[][] values, long Length, int plotType, int stackType, int stackValueType, double?[][] stackValues, int Colour1, int Colour2, int Colour3, int Colour4, int Colour5, int Colour6, int Colour7, int Colour8, double min, double max, double ymin, double ymax)
        {
            FormulaMicrochartOutput output = new FormulaMicrochartOutput(Sheet, OutputAddress, null, InRows);

            double?[] stackVals = null;

            for (int i = 0; i < values.Length; ++i)
            {
                double?[] val = values[i];

                if (stackValues != null && i < stackValues.Length)
                {
                    stackVals = stackValues[i];
                }
                // Loop-local copy so each closure keeps this row's stack values.
                var rowStackVals = stackVals;

                output.Renderers.Add(new RenderInfo(
                    (MicroChartCellInfo cellInfo, bool fmtsOnly, out InCellFormatterCollection formats) => InCellChartImageRenderer.RotateBitmap(InCellChartImageRenderer.GenerateDotBitmap(
                            val, ConvertFontSize(MicroChartTypes.Bar, cellInfo.FontSize * FuncRuntime.Workbook.ClientDpi / 96f), plotType, stackType, stackValueType, rowStackVals, (int)Length,
                            new int[] { Colour1, Colour2, Colour3, Colour4, Colour5, Colour6, Colour7, Colour8 }, min, max, ymin, ymax, ExcelColours, cellInfo.BackgroundColor, fmtsOnly, out formats), cellInfo.TextOrientation), MicroChartsFunctionType.Dot, 0, (float)Length, 0));
            }

            AddFormulaOutput(output);
        }

        /// <summary>
        /// External candle charts: one renderer per argument with three colours, the bounds and the
        /// argument's previous close value; the function info uses the Box type.
        /// </summary>
        internal void AddSparkCandle(IWorksheet Sheet, SparkCandleArguments Arguments, long Length, int Colour1, int Colour2, int Colour3, double? min, double? max)
        {
            if (Arguments.Count == 0)
                return;

            var output = new ExternalMicrochartOutput(Sheet, Arguments.Select(arg => arg.Cell).ToList());

            // foreach gives each iteration its own arg variable, so each closure keeps its own
            // argument.
            foreach (var arg in Arguments)
            {
                if (arg.Values == null) //No data, so no render info to add
                    output.Renderers.Add(null);
                else
                    output.Renderers.Add(new RenderInfo(
                        (MicroChartCellInfo cellInfo, bool fmtsOnly, out InCellFormatterCollection formats) => InCellChartImageRenderer.RotateBitmap(InCellChartImageRenderer.GenerateCandleBitmap(
                                arg.Values, ConvertFontSize(MicroChartTypes.Pie, cellInfo.FontSize), (int)Length, new int[] { Colour1, Colour2, Colour3 }, min, max, arg.PrevCloseValue,
                                ExcelColours, cellInfo.BackgroundColor, fmtsOnly, out formats), cellInfo.TextOrientation), MicroChartsFunctionType.Box, 0, (float)Length, 0));
            }

            this.m_ExternalOutputs.Add(output);
        }

        /// <summary>
        /// External dot plots; stackVals only advances for arguments with values, since the
        /// assignment sits inside the else branch.
        /// </summary>
        internal void AddSparkDot(IWorksheet Sheet, MicroDotArguments Arguments, long Length, int plotType, int stackType, int stackValueType, double?[][] stackValues, int Colour1, int Colour2, int Colour3, int Colour4, int Colour5, int Colour6, int Colour7, int Colour8, double min, double max, double ymin, double ymax)
        {
            if (Arguments.Count == 0)
                return;

            IEnumerable<Point> cells = Arguments.Select(arg => arg.Cell);
            var output = new ExternalMicrochartOutput(Sheet, cells.ToList());

            double?[] stackVals = null;

            for (int index = 0; index < Arguments.Count; ++index)
            {
                var arg = Arguments[index];

                if (arg.Values == null) //No data, so no render info to add
                    output.Renderers.Add(null);
                else
                {
                    if (stackValues != null && index < stackValues.Length)
                    {
                        stackVals = stackValues[index];
                    }
                    var rowStackVals = stackVals;

                    output.Renderers.Add(new RenderInfo(
                        (MicroChartCellInfo cellInfo, bool fmtsOnly, out InCellFormatterCollection formats) => InCellChartImageRenderer.RotateBitmap(InCellChartImageRenderer.GenerateDotBitmap(
                                arg.Values, ConvertFontSize(MicroChartTypes.Pie, cellInfo.FontSize), plotType, stackType, stackValueType, rowStackVals, (int)Length,
                                new int[] { Colour1, Colour2, Colour3, Colour4, Colour5, Colour6, Colour7, Colour8 }, min, max, ymin, ymax, ExcelColours, cellInfo.BackgroundColor, fmtsOnly, out formats), cellInfo.TextOrientation), MicroChartsFunctionType.Dot, 0, (float)Length, 0));
                }
            }

            this.m_ExternalOutputs.Add(output);
        }

        /// <summary>
        /// Formula lolliplots: one renderer per single value, sharing label state computed over all
        /// values; reference values are matched by index and the last one repeats.
        /// </summary>
        internal void AddSparkLolliplot(IWorksheet Sheet, string OutputAddress, bool InRows, double?[] values, int ColourBar, int ColourPop, int ColourNegBar, int ColourNegPop,
            float Width, double min, double max, double?[] refvals, int ColourRef, bool blnSquare,
            InCellBarLabelType dataLabelAlignment, int datalabelcolor, string formatstring, string oFontName, float fontsize, bool[] dataLabelBold, bool[] reverseFormats, InCellInLineAxisType inlineaxistype)
        {
            var sharedstate = InCellChartRenderer.CalculateSharedState(values, dataLabelAlignment,
                                             false,
                                             formatstring,
                                             oFontName,
                                             fontsize, dataLabelBold, FuncRuntime.Workbook.CurrentCulture, " ");

            FormulaMicrochartOutput output = new FormulaMicrochartOutput(Sheet, OutputAddress, null, InRows);
            for (int i = 0; i < values.Length; ++i)
            {
                int idx = i;
                double? val = values[i];
                var revFmt = reverseFormats != null && i < reverseFormats.Length ? reverseFormats[i] : false;

                double? refval = null;
                if (refvals != null)
                {
                    // Example: refvals [5, 7] with four values give 5, 7, 7 and 7.
                    refval = i < refvals.Count() ? refvals[i] : refvals.Last();
                }

                output.Renderers.Add(new RenderInfo(
                    (MicroChartCellInfo cellInfo, bool fmtsOnly, out InCellFormatterCollection formats) =>
                    {
                        sharedstate.CellFontSize = cellInfo.FontSize;
                        return InCellChartImageRenderer.RotateBitmap(InCellChartImageRenderer.GenerateLolliplotBitmap(val, ConvertFontSize(MicroChartTypes.Bar, (cellInfo.FontSize * FuncRuntime.Workbook.ClientDpi / 96f)), ColourBar, ColourPop, ColourNegBar, ColourNegPop,
                            (int)Width, min, max, refval, ColourRef, ExcelColours, cellInfo.BackgroundColor, blnSquare, fmtsOnly, out formats, dataLabelAlignment, datalabelcolor, formatstring, oFontName, fontsize, FuncRuntime.Workbook.CurrentCulture, idx, sharedstate, revFmt, inlineaxistype, true), cellInfo.TextOrientation);
                    },
                    MicroChartsFunctionType.Lolliplot, 0, Width, 0));
            }

            AddFormulaOutput(output);
        }

        /// <summary>
        /// Formula waterfalls: values and point types are first wrapped as arguments with empty
        /// cell positions only to compute shared label state, which every renderer then uses with
        /// its own index. pointTypes needs an entry for each row.
        /// </summary>
        internal void AddSparkWaterfall(IWorksheet Sheet, string OutputAddress, bool InRows, double?[][] values, TalmeVio.Model.BusinessChart.PointTypes[] pointTypes, int ColourPos, int ColourNeg, int ColourPosTotal, int ColourNegTotal,
    float Width, double min, double max, InCellBarLabelType dataLabelAlignment, int datalabelcolor,
    string formatstring, string oFontName, float fontsize, bool[] dataLabelBold, InCellInLineAxisType inlineaxistype)
        {
            MicroWaterfallArguments args = new MicroWaterfallArguments();
            for (int i = 0; i < values.Length; ++i)
            {
                MicroWaterfallArgument arg = new MicroWaterfallArgument(Point.Empty, values[i], pointTypes[i]);
                args.Add(arg);
            }
            InCellChartRenderer.CalculateSharedState(args, dataLabelAlignment,
                                             false,
                                             formatstring,
                                             oFontName,
                                             fontsize, dataLabelBold, FuncRuntime.Workbook.CurrentCulture);

            // CalculateSharedState stores its result on the argument collection, and it is read
            // back from there.
            var sharedstate = args.SharedState;

            FormulaMicrochartOutput output = new FormulaMicrochartOutput(Sheet, OutputAddress, null, InRows);
            for (int i = 0; i < values.Length; ++i)
            {
                double?[] val = values[i];
                var ptType = pointTypes[i];
                int idx = i;

                output.Renderers.Add(new RenderInfo(
                    (MicroChartCellInfo cellInfo, bool fmtsOnly, out InCellFormatterCollection formats) =>
                    {
                        sharedstate.CellFontSize = cellInfo.FontSize;
                        return InCellChartImageRenderer.RotateBitmap(InCellChartImageRenderer.GenerateWaterfallBitmap(val, ptType, ConvertFontSize(MicroChartTypes.Bar, (cellInfo.FontSize * FuncRuntime.Workbook.ClientDpi / 96f)), (int)Width, ColourPos, ColourNeg, ColourPosTotal, ColourNegTotal, dataLabelAlignment, datalabelcolor,
                            formatstring, oFontName, fontsize, min, max, ExcelColours, cellInfo.BackgroundColor, fmtsOnly, out formats, FuncRuntime.Workbook.CurrentCulture, idx, sharedstate, false, inlineaxistype), cellInfo.TextOrientation);
                    },
                    MicroChartsFunctionType.Waterfall, 0, Width, 0));
            }

            AddFormulaOutput(output);
        }


        /// <summary>
        /// Formula compare charts: rows without a value get a null renderer, so SetupCells still
        /// marks their cell but registers no handler; second values are matched by index with the
        /// last one repeating.
        /// </summary>
        internal void AddSparkCompare(IWorksheet Sheet, string OutputAddress, bool InRows, double?[] values, int ColourVal1, int ColourVal2, int ColourNegVal1, int ColourNegVal2,
            float Width, double min, double max, double?[] vals2, double? spliceAt, double? spliceLength, TalmeVio.Model.InCellChartRenderer.CompareChartType type)
        {
            FormulaMicrochartOutput output = new FormulaMicrochartOutput(Sheet, OutputAddress, null, InRows);
            for (int i = 0; i < values.Length; ++i)
            {
                double? val = values[i];
                if (!val.HasValue)
                {
                    output.Renderers.Add(null);
                }
                else
                {
                    double? val2 = null;
                    if (vals2 != null)
                    {
                        val2 = i < vals2.Count() ? vals2[i] : vals2.Last();
                    }
                    output.Renderers.Add(new RenderInfo(
                        (MicroChartCellInfo cellInfo, bool fmtsOnly, out InCellFormatterCollection formats) => InCellChartImageRenderer.RotateBitmap(InCellChartImageRenderer.GenerateCompareBitmap(val.Value, ConvertFontSize(MicroChartTypes.Bar, cellInfo.FontSize * FuncRuntime.Workbook.ClientDpi / 96f), ColourVal1, ColourVal2, ColourNegVal1, ColourNegVal2, (int)Width, min, max, val2, spliceAt, spliceLength, type, ExcelColours, cellInfo.BackgroundColor, fmtsOnly, out formats), cellInfo.TextOrientation),
                        MicroChartsFunctionType.CompareChart, 0, Width, 0));
                }
            }

            AddFormulaOutput(output);
        }

        /// <summary>
        /// External compare charts: the splice position, splice length and chart type come from the
        /// argument collection, the second value from each argument.
        /// </summary>
        internal void AddSparkCompare(IWorksheet Sheet, MicroCompareChartArguments Arguments, int ColourVal1, int ColourVal2, int ColourNegVal1, int ColourNegVal2, float Width, double min, double max)
        {
            if (Arguments.Count == 0)
                return;

            var output = new ExternalMicrochartOutput(Sheet, Arguments.Select(arg => arg.Cell).ToList());
            foreach (var args in Arguments)
            {
                if (!args.Value.HasValue) //No data, so no render info to add
                    output.Renderers.Add(null);
                else
                    output.Renderers.Add(new RenderInfo(
                        (MicroChartCellInfo cellInfo, bool fmtsOnly, out InCellFormatterCollection formats) => InCellChartImageRenderer.RotateBitmap(InCellChartImageRenderer.GenerateCompareBitmap(args.Value.Value, ConvertFontSize(MicroChartTypes.Bar, cellInfo.FontSize), ColourVal1, ColourVal2, ColourNegVal1, ColourNegVal2,
                            (int)Width, min, max, args.RefValue, Arguments.SpliceAtValue, Arguments.SpliceAtLength, Arguments.ChartType, ExcelColours, cellInfo.BackgroundColor, fmtsOnly, out formats), cellInfo.TextOrientation),
                        MicroChartsFunctionType.CompareChart, 0, Width, 0));
            }

            this.m_ExternalOutputs.Add(output);
        }

        /// <summary>
        /// External waterfalls: shared label state is computed over all arguments with no bold
        /// labels, then each renderer draws with its own index.
        /// </summary>
        internal void AddSparkWaterfall(IWorksheet Sheet, MicroWaterfallArguments Arguments, int length, int ColourPos, int ColourNeg, int ColourPosTotal, int ColourNegTotal, InCellBarLabelType dataLabelAlignment, int datalabelcolor,
            string formatstring, string oFontName, float fontsize, double min, double max, InCellInLineAxisType inlineaxistype)
        {
            if (Arguments.Count == 0)
                return;

            // Label sizes are shared across every waterfall point, as in the formula form above.
            InCellChartRenderer.CalculateSharedState(Arguments, dataLabelAlignment, false, formatstring, oFontName, fontsize, new bool[Arguments.Count], FuncRuntime.Workbook.CurrentCulture);
            var sharedstate = Arguments.SharedState;

            var output = new ExternalMicrochartOutput(Sheet, Arguments.Select(arg => arg.Cell).ToList());
            for (int index = 0; index < Arguments.Count; ++index)
            {
                var args = Arguments[index];
                // idx is a loop-local copy of index, so each closure keeps its own position in the
                // shared state.
                int idx = index;
                if (args.Values == null) //No data, so no render info to add
                    output.Renderers.Add(null);
                else
                    output.Renderers.Add(new RenderInfo(
                        (MicroChartCellInfo cellInfo, bool fmtsOnly, out InCellFormatterCollection formats) =>
                        {
                            sharedstate.CellFontSize = cellInfo.FontSize;
                            return InCellChartImageRenderer.RotateBitmap(InCellChartImageRenderer.GenerateWaterfallBitmap(args.Values, args.PointType, ConvertFontSize(MicroChartTypes.Bar, cellInfo.FontSize), length, ColourPos, ColourNeg, ColourPosTotal, ColourNegTotal, dataLabelAlignment, datalabelcolor,
                                formatstring, oFontName, fontsize, min, max, ExcelColours, cellInfo.BackgroundColor, fmtsOnly, out formats, FuncRuntime.Workbook.CurrentCulture, idx, sharedstate, false, inlineaxistype), cellInfo.TextOrientation);
                        },
                        MicroChartsFunctionType.Waterfall, 0, length, 0));
            }

            this.m_ExternalOutputs.Add(output);
        }

        /// <summary>
        /// External lolliplots: a single value and its own reference per argument, with no shared
        /// label state.
        /// </summary>
        internal void AddSparkLolliplot(IWorksheet Sheet, MicroLolliplotArguments Arguments, int ColourBar, int ColourPop, int ColourNegBar, int ColourNegPop,
            float Width, double min, double max, int ColourRef, bool blnSquare, InCellBarLabelType dataLabelAlignment, int datalabelcolor,
            string formatstring, string oFontName, float fontsize, InCellInLineAxisType inlineaxistype)
        {
            if (Arguments.Count == 0)
                return;

            IEnumerable<Point> cells = Arguments.Select(arg => arg.Cell);
            var output = new ExternalMicrochartOutput(Sheet, cells.ToList());

            for (int index = 0; index < Arguments.Count; ++index)
            {
                var args = Arguments[index];

                if (!args.Value.HasValue) //No data, so no render info to add
                    output.Renderers.Add(null);
                else
                {
                    output.Renderers.Add(new RenderInfo(
                           (MicroChartCellInfo cellInfo, bool fmtsOnly, out InCellFormatterCollection formats) => InCellChartImageRenderer.RotateBitmap(InCellChartImageRenderer.GenerateLolliplotBitmap(new double?(args.Value.Value), ConvertFontSize(MicroChartTypes.Pie, cellInfo.FontSize), ColourBar, ColourPop, ColourNegBar, ColourNegPop,
                             (int)Width, min, max, args.RefValue, ColourRef, ExcelColours, cellInfo.BackgroundColor, blnSquare, fmtsOnly, out formats, dataLabelAlignment, datalabelcolor, formatstring, oFontName, fontsize, FuncRuntime.Workbook.CurrentCulture, 0, null, false, inlineaxistype, true), cellInfo.TextOrientation),
                           MicroChartsFunctionType.Lolliplot, 0, Width, 0));
                }
            }

            this.m_ExternalOutputs.Add(output);
        }

        /// <summary>
        /// External heat maps: every cell uses the collection's icon, colours, step count and
        /// bounds with its own value.
        /// </summary>
        internal void AddHeatMap(IWorksheet Worksheet, MicroHeatmapArguments Arguments, string label)
        {
            if (Arguments.Count == 0)
                return;

            IEnumerable<Point> cells = Arguments.Select(arg => arg.Cell);
            var output = new ExternalMicrochartOutput(Worksheet, cells.ToList());

            for (int index = 0; index < Arguments.Count; ++index)
            {
                var args = Arguments[index];

                if (!args.Value.HasValue) //No data, so no render info to add
                    output.Renderers.Add(null);
                else
                {
                    output.Renderers.Add(new RenderInfo(
                           (MicroChartCellInfo cellInfo, bool fmtsOnly, out InCellFormatterCollection formats) => InCellChartImageRenderer.RotateBitmap(InCellChartImageRenderer.GenerateHeatmapBitmap(new double?(args.Value.Value), ConvertFontSize(MicroChartTypes.Icon, cellInfo.FontSize), Arguments.Icon, Arguments.StartColour, Arguments.EndColour, Arguments.MidColour, Arguments.StepCount, Arguments.Min, Arguments.Max, ExcelColours, cellInfo.BackgroundColor, fmtsOnly, out formats), cellInfo.TextOrientation),
                           MicroChartsFunctionType.Heatmap));
                }
            }

            this.m_ExternalOutputs.Add(output);
        }

        /// <summary>
        /// Formula heat maps transpose like icon charts: value j of every row goes to the output
        /// with offset j, created on first need.
        /// </summary>
        internal void AddHeatMap(IWorksheet Sheet, string OutputAddress, bool InRows, double?[][] valuesArray, string icon, int startcol, int endcol, int midcol, int coloursteps, double min, double max)
        {
            List<FormulaMicrochartOutput> outputs = new List<FormulaMicrochartOutput>();
            for (int i = 0; i < valuesArray.Length; ++i)
            {
                double?[] val = valuesArray[i];

                for (int j = 0; j < val.Length; ++j)
                {
                    // tempValue is declared inside the inner loop, so each closure keeps its own
                    // value.
                    double? tempValue = val[j];
                    FormulaMicrochartOutput output;
                    if (j < outputs.Count)
                    {
                        output = outputs[j];
                    }
                    else
                    {
                        output = new FormulaMicrochartOutput(Sheet, OutputAddress, null, InRows, j);
                        outputs.Add(output);
                    }

                    output.Renderers.Add(new RenderInfo(
                            (MicroChartCellInfo cellInfo, bool fmtsOnly, out InCellFormatterCollection formats) => InCellChartImageRenderer.RotateBitmap(InCellChartImageRenderer.GenerateHeatmapBitmap(
                                tempValue, ConvertFontSize(MicroChartTypes.Icon, cellInfo.FontSize),
                                icon, startcol, endcol, midcol, coloursteps, min, max, ExcelColours, cellInfo.BackgroundColor, fmtsOnly, out formats), cellInfo.TextOrientation),
                            MicroChartsFunctionType.Heatmap));
                }
            }

            foreach (var output in outputs)
            {
                AddFormulaOutput(output);
            }
        }

        /// <summary>
        /// One formula output: where to start, which way to advance, the sideways offset and the
        /// ordered renderers. It is a struct, but the Renderers list is a reference, so every copy
        /// shares and appends to the same list.
        /// </summary>
        private struct FormulaMicrochartOutput
        {
            private readonly IWorksheet m_Sheet;
            private readonly string m_CellReference;
            /// <summary>
            /// Fallback reference that SetupCells tries, as text, when CellReference does not
            /// evaluate; every constructor call in this class passes null.
            /// </summary>
            private readonly object m_CellReferenceValue;
            private readonly bool m_InRows;
            /// <summary>
            /// Sideways shift from the start cell: columns when InRows, rows otherwise.
            /// </summary>
            private readonly int m_OutputOffset;
            private readonly List<RenderInfo> m_Renderers;

            internal FormulaMicrochartOutput(IWorksheet Sheet, string CellReference, object CellReferenceValue, bool InRows)
                : this(Sheet, CellReference, CellReferenceValue, InRows, 0)
            {
            }

            internal FormulaMicrochartOutput(IWorksheet Sheet, string CellReference, object CellReferenceValue, bool InRows, int OutputOffset)
            {
                m_Sheet = Sheet;
                m_CellReference = CellReference;
                m_CellReferenceValue = CellReferenceValue;
                m_InRows = InRows;
                m_OutputOffset = OutputOffset;
                m_Renderers = new List<RenderInfo>();
            }

            internal IWorksheet Sheet
            {
                get
                {
                    return m_Sheet;
                }
            }

            internal string CellReference
            {
                get
                {
                    return m_CellReference;
                }
            }

            internal object CellReferenceValue
            {
                get
                {
                    return m_CellReferenceValue;
                }
            }

            internal bool InRows
            {
                get
                {
                    return m_InRows;
                }
            }

            internal int OutputOffset
            {
                get
                {
                    return m_OutputOffset;
                }
            }

            internal List<RenderInfo> Renderers
            {
                get
                {
                    return m_Renderers;
                }
            }
        }

        /// <summary>
        /// Pairs a render handler with the function info sent when the chart is signalled and
        /// registered. Constructors without a source default it to Microcharts.
        /// </summary>
        private class RenderInfo
        {
            private MicroChartRenderHandler m_RenderHandler;
            private MicroChartsFunctionInfo m_FunctionInfo;
            public MicroChartRenderHandler RenderHandler { get => m_RenderHandler; set => m_RenderHandler = value; }
            public MicroChartsFunctionInfo FunctionInfo { get => m_FunctionInfo; set => m_FunctionInfo = value; }

            public RenderInfo(MicroChartRenderHandler renderHandler, MicroChartsFunctionType functionType, int valueCount, float length, float scaleFactor)
                : this(renderHandler, functionType, valueCount, length, scaleFactor, MicroChartsFunctionSource.Microcharts)
            { }

            public RenderInfo(MicroChartRenderHandler renderHandler, MicroChartsFunctionType functionType, int valueCount, float length, float scaleFactor, MicroChartsFunctionSource source)
            {
                m_RenderHandler = renderHandler;
                m_FunctionInfo = new MicroChartsFunctionInfo(functionType, valueCount, length, scaleFactor, source);
            }

            public RenderInfo(MicroChartRenderHandler renderHandler, MicroChartsFunctionType functionType)
                : this(renderHandler, functionType, MicroChartsFunctionSource.Microcharts)
            { }

            public RenderInfo(MicroChartRenderHandler renderHandler, MicroChartsFunctionType functionType, MicroChartsFunctionSource source)
            {
                m_RenderHandler = renderHandler;
                m_FunctionInfo = new MicroChartsFunctionInfo(functionType, source);
            }

            public RenderInfo(MicroChartRenderHandler renderHandler, MicroChartsFunctionType functionType, int valueCount, float length, float scaleFactor, System.Drawing.SizeF size)
                : this(renderHandler, functionType, valueCount, length, scaleFactor, size, MicroChartsFunctionSource.Microcharts)
            { }

            public RenderInfo(MicroChartRenderHandler renderHandler, MicroChartsFunctionType functionType, int valueCount, float length, float scaleFactor, System.Drawing.SizeF size, MicroChartsFunctionSource source)
            {
                m_RenderHandler = renderHandler;
                m_FunctionInfo = new MicroChartsFunctionInfo(functionType, valueCount, length, scaleFactor, size, source);
            }

            /// <summary>
            /// Used by the in-cell Add methods, which build their function info directly.
            /// </summary>
            public RenderInfo(MicroChartRenderHandler renderHandler, MicroChartsFunctionInfo funcInfo)
            {
                m_RenderHandler = renderHandler;
                m_FunctionInfo = funcInfo;
            }
        }

        /// <summary>
        /// One chart drawn in the calling cell: the cell range and its renderer.
        /// </summary>
        private struct IncellMicrochart
        {
            private readonly IRange m_Cell;
            private readonly RenderInfo m_Renderer;

            internal IncellMicrochart(IRange cell, RenderInfo renderInfo)
            {
                m_Cell = cell;
                m_Renderer = renderInfo;
            }

            internal IRange Cell
            {
                get
                {
                    return m_Cell;
                }
            }
            internal RenderInfo Renderer
            {
                get
                {
                    return m_Renderer;
                }
            }
        }

        /// <summary>
        /// Charts at explicit positions on one sheet: Cells and Renderers are parallel, and
        /// Renderers[i], which may be null for no data, belongs to Cells[i]. Copies of the struct
        /// share both lists.
        /// </summary>
        private struct ExternalMicrochartOutput
        {
            private readonly IWorksheet m_Sheet;
            private readonly List<Point> m_Cells;
            private readonly List<RenderInfo> m_Renderers;

            internal ExternalMicrochartOutput(IWorksheet Sheet, List<Point> Cells)
            {
                m_Sheet = Sheet;
                m_Cells = Cells;
                m_Renderers = new List<RenderInfo>();
            }

            internal IWorksheet Sheet
            {
                get
                {
                    return m_Sheet;
                }
            }

            internal List<Point> Cells
            {
                get
                {
                    return m_Cells;
                }
            }

            internal List<RenderInfo> Renderers
            {
                get
                {
                    return m_Renderers;
                }
            }
        }
    }
}
