/*
 * Applies undoable font, size, colour and layout edits to a small-multiple chart and writes the
 * chart's selections back into worksheet cells. Each edit has a public pair of overloads. The
 * short one creates an Action, calls the longer one to append a Command, then executes and records
 * it. The longer one only appends, so a caller can group several edits in one Action. Every
 * Command snapshots the old values when it is built and holds execute and undo delegates, most of
 * which call a private Exec helper. The Output methods turn highlighted points, areas, series or
 * categories into GridMemberCell lists through GetChartAreaInfo and hand them to OutputCells,
 * which writes them to the chart's per-axis output cells through the base class.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using TalmeVio.Controller;
using TalmeVio.Excel.Model;
using TalmeVio.Model;
using TalmeVio.ViewModel.Interfaces;
using Action = TalmeVio.Controller.Action;
using SmallMultipleChart = TalmeVio.Excel.Model.SmallMultipleChart;

namespace TalmeVio.Excel.Controller
{
    /// <summary>
    /// Excel-side controller on top of the shared small-multiple controller; members used here but
    /// not declared in this class, such as Chart, CreateAction, ExecuteAndAddAction, FireOutputs
    /// and GetChartAreaInfo, come from the base.
    /// </summary>
    public class SmallMultipleChartController : TalmeVio.Controller.SmallMultipleChartController
    {
        /// <summary>
        /// Kept for the Excel-specific steps: the point-to-pixel ratio in resizing, and the
        /// CanUpdateExcel check and Application handle in OutputCells.
        /// </summary>
        private TalmeVio.Excel.Model.WorkbookSet _workbookSet;

        /// <summary>
        /// The base receives only the workbook set's data engine; the full Excel workbook set is
        /// stored separately in _workbookSet.
        /// </summary>
        public SmallMultipleChartController(TalmeVio.Excel.Model.WorkbookSet wbs, TalmeVio.Model.Workbook book, TalmeVio.Model.SmallMultipleChart smc)
            : base(wbs.DataEngine, book, smc)
        {
            _workbookSet = wbs;
        }

        /// <summary>
        /// Lists the seven text formats that a formatting edit touches when no single format is
        /// selected. The Y and Y2 axes are cast to AxisTemplate to reach their label styles. Only
        /// the Y axis series label format is listed; the Exec helpers copy any change made to it
        /// onto the Y2 series label format, so the two stay equal.
        /// </summary>
        private TalmeVio.Model.CellFormat[] GetElements()
        {
            return new TalmeVio.Model.CellFormat[]
            {
                Chart.Template.Legend.Format,
                Chart.SectionTitles.Format,
                Chart.PageTitles.Format,
                Chart.Template.ChartArea.AxisX.LabelStyle.Format,
                ((TalmeVio.Model.Charting.AxisTemplate)Chart.Template.ChartArea.AxisY).LabelStyle.Format,
                ((TalmeVio.Model.Charting.AxisTemplate)Chart.Template.ChartArea.AxisY2).LabelStyle.Format,
                Chart.Template.ChartArea.AxisY.SeriesTemplate.LabelFormat
            };
        }

        /// <summary>
        /// One-step entry point: builds a labelled Action, appends the font-family Command and runs
        /// it at once, so the snapshot and the execution see the same state.
        /// </summary>
        public void SetFontFamily(TalmeVio.Model.CellFormat activeFormat, string fontFamily)
        {
            Action action = CreateAction("FontFamily set to " + fontFamily);

            SetFontFamily(activeFormat, fontFamily, action);

            ExecuteAndAddAction(action);
        }

        /// <summary>
        /// Appends without executing. A non-null activeFormat edits only that format; null edits
        /// every format returned by GetElements. Old values are read now, when the Command is
        /// built, so if several commands in one Action touch the same format, undo restores the
        /// values seen at build time.
        /// </summary>
        public void SetFontFamily(TalmeVio.Model.CellFormat activeFormat, string fontFamily, Action action)
        {
            TalmeVio.Model.CellFormat[] elements;
            string[] prevFontFamily;
            if (activeFormat != null)
            {
                elements = new TalmeVio.Model.CellFormat[] { activeFormat };
                prevFontFamily = new string[] { activeFormat.FontFamily };
            }
            else
            {
                // prevFontFamily is index-aligned with elements; the undo loop relies on both
                // arrays having the same length and order.
                elements = GetElements();
                prevFontFamily = new string[elements.Count()];
                for (int i = 0; i < elements.Count(); i++)
                    prevFontFamily[i] = elements[i].FontFamily;
            }
            TalmeVio.Controller.Command cmd = new TalmeVio.Controller.Command(
                /* Execute */
                delegate
                {
                    for (int i = 0; i < elements.Count(); i++)
                        SetFontFamilyExec(elements[i], fontFamily);
                },
                /* Undo */
                delegate
                {
                    for (int i = 0; i < elements.Count(); i++)
                        SetFontFamilyExec(elements[i], prevFontFamily[i]);
                });

            action.Commands.Add(cmd);
        }

        private void SetFontFamilyExec(TalmeVio.Model.CellFormat activeFormat, string fontFamily)
        {
            activeFormat.FontFamily = fontFamily;
            // Reference comparison: when the target is the Y axis series label format, the same
            // family is also written to the Y2 series label format, which GetElements does not
            // list, so both stay in step on execute and on undo.
            if (activeFormat == Chart.Template.ChartArea.AxisY.SeriesTemplate.LabelFormat)
                Chart.Template.ChartArea.AxisY2.SeriesTemplate.LabelFormat.FontFamily = fontFamily;
        }

        public void SetFontSize(TalmeVio.Model.CellFormat activeFormat, int size)
        {
            Action action = CreateAction("FontSize set to " + size);

            SetFontSize(activeFormat, size, action);

            ExecuteAndAddAction(action);
        }

        /// <summary>
        /// Same snapshot-then-command pattern as the font-family overload, with one int size kept
        /// per element.
        /// </summary>
        public void SetFontSize(TalmeVio.Model.CellFormat activeFormat, int size, Action action)
        {
            TalmeVio.Model.CellFormat[] elements;
            int[] prevFontSize;
            if (activeFormat != null)
            {
                elements = new TalmeVio.Model.CellFormat[] { activeFormat };
                prevFontSize = new int[] { activeFormat.FontSize };
            }
            else
            {
                elements = GetElements();
                prevFontSize = new int[elements.Count()];
                for (int i = 0; i < elements.Count(); i++)
                    prevFontSize[i] = elements[i].FontSize;
            }
            TalmeVio.Controller.Command cmd = new TalmeVio.Controller.Command(
                /* Execute */
                delegate
                {
                    for (int i = 0; i < elements.Count(); i++)
                        SetFontSizeExec(elements[i], size);
                },
                /* Undo */
                delegate
                {
                    for (int i = 0; i < elements.Count(); i++)
                        SetFontSizeExec(elements[i], prevFontSize[i]);
                });

            action.Commands.Add(cmd);
        }

        private void SetFontSizeExec(TalmeVio.Model.CellFormat activeFormat, int size)
        {
            activeFormat.FontSize = size;
            // Mirrors the size onto the Y2 series labels, as in SetFontFamilyExec.
            if (activeFormat == Chart.Template.ChartArea.AxisY.SeriesTemplate.LabelFormat)
                Chart.Template.ChartArea.AxisY2.SeriesTemplate.LabelFormat.FontSize = size;
        }

        public void SetFontStyle(TalmeVio.Model.CellFormat activeFormat, string style, TalmeVio.Model.CellFormat.DoFormatting value)
        {
            Action action = CreateAction("FontStyle set to " + value);

            SetFontStyle(activeFormat, style, value, action);

            ExecuteAndAddAction(action);
        }

        /// <summary>
        /// Only the attribute named by style is snapshotted and changed; the other style flags on
        /// each format are left as they are.
        /// </summary>
        public void SetFontStyle(TalmeVio.Model.CellFormat activeFormat, string style, TalmeVio.Model.CellFormat.DoFormatting value, Action action)
        {
            TalmeVio.Model.CellFormat[] elements;
            if (activeFormat != null)
                elements = new TalmeVio.Model.CellFormat[] { activeFormat };
            else
                elements = GetElements();

            TalmeVio.Model.CellFormat.DoFormatting[] prevFontStyle = new TalmeVio.Model.CellFormat.DoFormatting[elements.Count()];
            // "italic" and "underline" snapshot their own flag; "bold" and any other string
            // snapshot Bold.
            switch (style)
            {
                case "italic":
                    for (int i = 0; i < elements.Count(); i++)
                        prevFontStyle[i] = elements[i].Italic;
                    break;
                case "underline":
                    for (int i = 0; i < elements.Count(); i++)
                        prevFontStyle[i] = elements[i].Underline;
                    break;
                case "bold":
                default:
                    for (int i = 0; i < elements.Count(); i++)
                        prevFontStyle[i] = elements[i].Bold;
                    break;
            }
            TalmeVio.Controller.Command cmd = new TalmeVio.Controller.Command(
                /* Execute */
                delegate
                {
                    for (int i = 0; i < elements.Count(); i++)
                        SetFontStyleExec(elements[i], style, value);
                },
                /* Undo */
                delegate
                {
                    for (int i = 0; i < elements.Count(); i++)
                        SetFontStyleExec(elements[i], style, prevFontStyle[i]);
                });

            action.Commands.Add(cmd);
        }

        /// <summary>
        /// Applies value to the one flag named by style and mirrors it to the Y2 series labels when
        /// the target is the Y axis series label format. A style other than the three names matches
        /// no case, so nothing changes on execute or undo.
        /// </summary>
        private void SetFontStyleExec(TalmeVio.Model.CellFormat activeFormat, string style, TalmeVio.Model.CellFormat.DoFormatting value)
        {
            switch (style)
            {
                case "bold":
                    activeFormat.Bold = value;
                    if (activeFormat == Chart.Template.ChartArea.AxisY.SeriesTemplate.LabelFormat)
                        Chart.Template.ChartArea.AxisY2.SeriesTemplate.LabelFormat.Bold = value;
                    break;
                case "italic":
                    activeFormat.Italic = value;
                    if (activeFormat == Chart.Template.ChartArea.AxisY.SeriesTemplate.LabelFormat)
                        Chart.Template.ChartArea.AxisY2.SeriesTemplate.LabelFormat.Italic = value;
                    break;
                case "underline":
                    activeFormat.Underline = value;
                    if (activeFormat == Chart.Template.ChartArea.AxisY.SeriesTemplate.LabelFormat)
                        Chart.Template.ChartArea.AxisY2.SeriesTemplate.LabelFormat.Underline = value;
                    break;
            }
        }

        public void SetFontColor(TalmeVio.Model.CellFormat activeFormat, System.Drawing.Color color)
        {
            Action action = CreateAction("FontColor set to " + color);

            SetFontColor(activeFormat, color, action);

            ExecuteAndAddAction(action);
        }

        /// <summary>
        /// Snapshots ForeColor per element in the same way as the font overloads; Color is a
        /// struct, so the array holds the colours themselves.
        /// </summary>
        public void SetFontColor(TalmeVio.Model.CellFormat activeFormat, System.Drawing.Color color, Action action)
        {
            TalmeVio.Model.CellFormat[] elements;
            System.Drawing.Color[] prevFontColor;
            if (activeFormat != null)
            {
                elements = new TalmeVio.Model.CellFormat[] { activeFormat };
                prevFontColor = new System.Drawing.Color[] { activeFormat.ForeColor };
            }
            else
            {
                elements = GetElements();
                prevFontColor = new System.Drawing.Color[elements.Count()];
                for (int i = 0; i < elements.Count(); i++)
                    prevFontColor[i] = elements[i].ForeColor;
            }

            TalmeVio.Controller.Command cmd = new TalmeVio.Controller.Command(
                /* Execute */
                delegate
                {
                    for (int i = 0; i < elements.Count(); i++)
                        SetFontColorExec(elements[i], color);
                },
                /* Undo */
                delegate
                {
                    for (int i = 0; i < elements.Count(); i++)
                        SetFontColorExec(elements[i], prevFontColor[i]);
                });

            action.Commands.Add(cmd);
        }

        private void SetFontColorExec(TalmeVio.Model.CellFormat activeFormat, System.Drawing.Color color)
        {
            activeFormat.ForeColor = color;
            if (activeFormat == Chart.Template.ChartArea.AxisY.SeriesTemplate.LabelFormat)
                Chart.Template.ChartArea.AxisY2.SeriesTemplate.LabelFormat.ForeColor = color;
        }

        /// <summary>
        /// x and y arrive as pixel width and height and are passed on under those roles.
        /// </summary>
        public void ResizeElement(string elementType, string id, int x, int y)
        {
            Action action = CreateAction(elementType + "resized");

            ResizeElement(elementType, id, x, y, action);

            ExecuteAndAddAction(action);
        }

        /// <summary>
        /// Snapshots only the dimension each element type will change and leaves the rest at 0. The
        /// legend keeps both sides, the chart title (id "3") keeps its height, and an axis keeps
        /// its height for x0 or its width for y0 and y1. An unknown element type, or a title id
        /// other than "3", builds a Command whose execute and undo change nothing.
        /// </summary>
        private void ResizeElement(string elementType, string id, int width, int height, Action action)
        {
            bool? autoLayout = null;
            float prevHeight = default, prevWidth = default;

            switch (elementType)
            {
                case "legend":
                    prevHeight = Chart.Template.Legend.Height;
                    prevWidth = Chart.Template.Legend.Width;
                    break;
                case "title":
                    if (id.Equals("3"))
                        prevHeight = Chart.TitleHeightPx;
                    break;
                case "axis":
                    // Resizing the x0 axis of a chart that is not an XY chart also turns off
                    // automatic layout of the X axis labels. This happens on execute and again on
                    // undo, because both pass the same autoLayout.
                    bool goingToDisableHistogramAxes = false;
                    if (id.Equals("x0"))
                    {
                        if (!Chart.IsXYChart)
                            goingToDisableHistogramAxes = true;
                    }

                    // Snapshot the axis that ResizeElementExec will actually resize.
                    string axisId = id;
                    // The bar-chart swap matches the one in ResizeElementExec, so the snapshot
                    // reads the value that execute will write. x0 becomes y0, and every other id,
                    // y1 included, becomes x0. For example, an x0 drag on a bar chart snapshots
                    // YAxisTextWidthPx.
                    if (Chart.Chart.IsBar)
                        axisId = id == "x0" ? "y0" : "x0";

                    if (axisId.Equals("x0"))
                        prevHeight = Chart.XAxisTextHeightPx;
                    else if (axisId.Equals("y0"))
                        prevWidth = Chart.YAxisTextWidthPx;
                    else if (axisId.Equals("y1"))
                        prevWidth = Chart.Y2AxisTextWidthPx;

                    if (goingToDisableHistogramAxes)
                        autoLayout = false;

                    break;
            }


            // The delegates capture elementType, id, the new size and the snapshot; autoLayout is
            // worked out once here and reused by both.
            TalmeVio.Controller.Command cmd = new TalmeVio.Controller.Command(
                /* Execute */
                delegate
                {
                    ResizeElementExec(elementType, id, width, height, autoLayout);
                },
                /* Undo */
                delegate
                {
                    // The legend undo writes both stored sides straight back rather than going
                    // through ResizeElementExec. That method would divide them by the pixel ratio
                    // again and would restore only one side.
                    if (elementType == "legend")
                    {
                        // The legend snapshot is already in points, so it is restored directly.
                        Chart.Template.Legend.Height = (int)prevHeight;
                        Chart.Template.Legend.Width = (int)prevWidth;
                        Chart.Template.Legend.AutoLayout = false;
                    }
                    else if (elementType == "title")
                    {
                        // The title snapshot is already converted, so it is restored directly.
                        if (id.Equals("3"))
                            Chart.TitleHeightPx = prevHeight;
                    }
                    else
                        ResizeElementExec(elementType, id, (int)prevWidth, (int)prevHeight, autoLayout);
                });

            action.Commands.Add(cmd);
        }

        /// <summary>
        /// Converts pixel sizes to stored sizes. Legend and title values are divided by the
        /// workbook set's point-to-pixel ratio and floored, so with a ratio of 2 a 61-pixel drag
        /// stores 30. Axis sizes go to ResizeAxis without conversion.
        /// </summary>
        private void ResizeElementExec(string elementType, string id, int width, int height, bool? autoLayout)
        {
            switch (elementType)
            {
                case "legend":
                    // For a top or bottom legend only the height is taken from the drag; in any
                    // other position only the width is.
                    if (Chart.Template.Legend.Position == Positions.Bottom || Chart.Template.Legend.Position == Positions.Top)
                        Chart.Template.Legend.Height = (int)Math.Floor((double)(height / _workbookSet.PointToPixelRatioX));
                    else
                        Chart.Template.Legend.Width = (int)Math.Floor((double)(width / _workbookSet.PointToPixelRatioX));
                    // AutoLayout is switched off on every legend resize so that the explicit size
                    // is the one used.
                    Chart.Template.Legend.AutoLayout = false;
                    break;
                case "title":
                    if (id.Equals("3"))//ChartTitle
                        Chart.TitleHeightPx = (int)Math.Floor((double)(height / _workbookSet.PointToPixelRatioX));
                    break;
                case "axis":
                    // Same bar-chart id swap as the snapshot in ResizeElement; it reassigns only
                    // the local parameter, so the id captured by the Command stays unchanged for
                    // undo.
                    if (Chart.Chart.IsBar)
                        id = id == "x0" ? "y0" : "x0";
                    ResizeAxis(id, width, height, autoLayout);
                    break;
            }
        }

        /// <summary>
        /// x0 takes the height, and y0 and y1 take the width; the other argument is ignored. A null
        /// autoLayout leaves the X axis label layout alone, and any set value is written to it
        /// whichever axis was resized.
        /// </summary>
        private void ResizeAxis(string axis, int width, int height, bool? autoLayout)
        {
            if (axis.Equals("x0"))
                Chart.XAxisTextHeightPx = height;
            else if (axis.Equals("y0"))
                Chart.YAxisTextWidthPx = width;
            else if (axis.Equals("y1"))
                Chart.Y2AxisTextWidthPx = width;

            if (autoLayout.HasValue)
                Chart.Template.ChartArea.AxisX.LabelStyle.AutoLayout = (bool)autoLayout;
        }

        public void SetChartBackground(System.Drawing.Color color)
        {
            Action action = CreateAction("Chart Background set to " + color);

            SetChartBackground(color, action);

            ExecuteAndAddAction(action);
        }

        public void SetChartBackground(System.Drawing.Color color, Action action)
        {
            // The previous background is a Color value taken now, so undo returns to the colour
            // that was in place when the Command was built.
            System.Drawing.Color prevColor = Chart.Template.BackColor;

            TalmeVio.Controller.Command cmd = new TalmeVio.Controller.Command(
                /* Execute */
                delegate
                {
                    SetChartBackgroundExec(color);
                },
                /* Undo */
                delegate
                {
                    SetChartBackgroundExec(prevColor);
                });
            action.Commands.Add(cmd);
        }

        private void SetChartBackgroundExec(System.Drawing.Color color)
        {
            Chart.Template.BackColor = color;
        }

        public void SetChartAreaBackground(System.Drawing.Color color)
        {
            Action action = CreateAction("Chart Area Background set to " + color);

            SetChartAreaBackground(color, action);

            ExecuteAndAddAction(action);
        }

        public void SetChartAreaBackground(System.Drawing.Color color, Action action)
        {
            // Same build-time snapshot as the chart background, taken from the chart area instead.
            System.Drawing.Color prevColor = Chart.Template.ChartArea.BackColor;

            TalmeVio.Controller.Command cmd = new TalmeVio.Controller.Command(
                /* Execute */
                delegate
                {
                    SetChartAreaBackgroundExec(color);
                },
                /* Undo */
                delegate
                {
                    SetChartAreaBackgroundExec(prevColor);
                });
            action.Commands.Add(cmd);
        }

        private void SetChartAreaBackgroundExec(System.Drawing.Color color)
        {
            Chart.Template.ChartArea.BackColor = color;
        }

        public void SetChartBorder(System.Drawing.Color color)
        {
            Action action = CreateAction("Chart Border Color set to " + color);

            SetChartBorder(color, action);

            ExecuteAndAddAction(action);
        }

        public void SetChartBorder(System.Drawing.Color color, Action action)
        {
            // Border colour follows the same snapshot and restore pattern as the background
            // setters.
            System.Drawing.Color prevColor = Chart.Template.BorderColor;

            TalmeVio.Controller.Command cmd = new TalmeVio.Controller.Command(
                /* Execute */
                delegate
                {
                    SetChartBorderExec(color);
                },
                /* Undo */
                delegate
                {
                    SetChartBorderExec(prevColor);
                });
            action.Commands.Add(cmd);
        }

        private void SetChartBorderExec(System.Drawing.Color color)
        {
            Chart.Template.BorderColor = color;
        }

        public void SetChartAxisColor(System.Drawing.Color color)
        {
            Action action = CreateAction("Chart Axis Color set to " + color);

            SetChartAxisColor(color, action);

            ExecuteAndAddAction(action);
        }

        public void SetChartAxisColor(System.Drawing.Color color, Action action)
        {
            // Only the X axis line colour is snapshotted, while the Exec helper writes all three
            // axes, so undo also gives the Y and Y2 axes the X axis's former colour.
            System.Drawing.Color prevColor = Chart.Template.ChartArea.AxisX.LineColor;

            TalmeVio.Controller.Command cmd = new TalmeVio.Controller.Command(
                /* Execute */
                delegate
                {
                    SetChartAxisColorExec(color);
                },
                /* Undo */
                delegate
                {
                    SetChartAxisColorExec(prevColor);
                });
            action.Commands.Add(cmd);
        }

        private void SetChartAxisColorExec(System.Drawing.Color color)
        {
            // The Y and Y2 axes are cast to AxisTemplate to reach LineColor, as in GetElements.
            Chart.Template.ChartArea.AxisX.LineColor = color;
            ((TalmeVio.Model.Charting.AxisTemplate)Chart.Template.ChartArea.AxisY).LineColor = color;
            ((TalmeVio.Model.Charting.AxisTemplate)Chart.Template.ChartArea.AxisY2).LineColor = color;
        }

        public void SetChartGridLineColor(System.Drawing.Color color)
        {
            Action action = CreateAction("Chart GridLine Color set to " + color);

            SetChartGridLineColor(color, action);

            ExecuteAndAddAction(action);
        }

        public void SetChartGridLineColor(System.Drawing.Color color, Action action)
        {
            // As with the axis colour, only the X axis major grid colour is kept, and undo applies
            // it to all three grids.
            System.Drawing.Color prevColor = Chart.Template.ChartArea.AxisX.MajorGrid.LineColor;

            TalmeVio.Controller.Command cmd = new TalmeVio.Controller.Command(
                /* Execute */
                delegate
                {
                    SetChartGridLineColorExec(color);
                },
                /* Undo */
                delegate
                {
                    SetChartGridLineColorExec(prevColor);
                });
            action.Commands.Add(cmd);
        }

        private void SetChartGridLineColorExec(System.Drawing.Color color)
        {
            Chart.Template.ChartArea.AxisX.MajorGrid.LineColor = color;
            ((TalmeVio.Model.Charting.AxisTemplate)Chart.Template.ChartArea.AxisY).MajorGrid.LineColor = color;
            ((TalmeVio.Model.Charting.AxisTemplate)Chart.Template.ChartArea.AxisY2).MajorGrid.LineColor = color;
        }

        public void SetChartColorPalette(List<System.Drawing.Color> colors)
        {
            Action action = CreateAction("Chart Color Palette changed");

            SetChartColorPalette(colors, action);

            ExecuteAndAddAction(action);
        }

        public void SetChartColorPalette(List<System.Drawing.Color> colors, Action action)
        {
            // Copies the current palette into a new list so that clearing SeriesColors on execute
            // does not empty the undo snapshot.
            List<System.Drawing.Color> prevColors = new List<Color>();
            foreach (System.Drawing.Color color in Chart.Template.SeriesColors)
                prevColors.Add(color);

            TalmeVio.Controller.Command cmd = new TalmeVio.Controller.Command(
                /* Execute */
                delegate
                {
                    SetChartColorPaletteExec(colors);
                },
                /* Undo */
                delegate
                {
                    SetChartColorPaletteExec(prevColors);
                });
            action.Commands.Add(cmd);
        }

        private void SetChartColorPaletteExec(List<System.Drawing.Color> colors)
        {
            // Copying first keeps this correct when colors is the SeriesColors list itself;
            // otherwise Clear would empty the source before AddRange reads it.
            List<System.Drawing.Color> ncolors = new List<Color>();
            foreach (System.Drawing.Color color in colors)
                ncolors.Add(color);
            Chart.Template.SeriesColors.Clear();
            Chart.Template.SeriesColors.AddRange(ncolors);
        }

        /// <summary>
        /// Each highlighted point gives its category from its index, and its chart area, section
        /// and series positions parsed from its series name. The cells from all points are gathered
        /// into one list and written once.
        /// </summary>
        public void OutputHighlightedPoints()
        {
            // When FireOutputs is false nothing is gathered or written; OutputCells itself does
            // not check this flag.
            if (!FireOutputs)
                return;

            List<GridMemberCell> cells = new List<GridMemberCell>();

            int categoryPos;
            int seriesPos = default;
            int chartAreaPos = default;
            int sectionPos = default;
            foreach (var p in Chart.HighlightedDataPoints)
            {
                categoryPos = p.Index;

                SmallMultipleChart.ParseSeriesName(p.Series, out chartAreaPos, out sectionPos, out seriesPos);

                cells.AddRange(GetChartAreaInfo(categoryPos, seriesPos, chartAreaPos, sectionPos));
            }

            OutputCells(cells);
        }

        public void OutputHighlightedAreas()
        {
            if (!FireOutputs)
                return;

            List<GridMemberCell> cells = new List<GridMemberCell>();

            int seriesPos, categoryPos;
            int chartAreaPos = default;
            int sectionPos = default;
            foreach (var p in Chart.HighlightedAreas)
            {
                // Areas carry no category or series, so both are set to -1 and only the chart area
                // and section are parsed from the area name.
                categoryPos = seriesPos = -1;

                SmallMultipleChart.ParseChartAreaName(p, out chartAreaPos, out sectionPos);

                cells.AddRange(GetChartAreaInfo(categoryPos, seriesPos, chartAreaPos, sectionPos));
            }

            OutputCells(cells);
        }

        /// <summary>
        /// Each highlighted series index goes to GetChartAreaInfo with -1 for category, chart area
        /// and section.
        /// </summary>
        public void OutputHighlightedSeries()
        {
            if (!FireOutputs)
                return;

            List<GridMemberCell> cells = new List<GridMemberCell>();

            foreach (var s in Chart.HighlightedSeries)
            {
                cells.AddRange(GetChartAreaInfo(-1, s, -1, -1));
            }

            OutputCells(cells);
        }

        /// <summary>
        /// Direct single-point output; page is passed in GetChartAreaInfo's chart-area position,
        /// the slot that the highlight methods fill from parsed names.
        /// </summary>
        public void OutputPoint(int category, int series, int page, int section)
        {
            if (!FireOutputs)
                return;

            List<GridMemberCell> cells = GetChartAreaInfo(category, series, page, section);
            OutputCells(cells);
        }

        /// <summary>
        /// Same as OutputHighlightedSeries, but for a caller-supplied set of series indices.
        /// </summary>
        public void OutputSeries(IEnumerable<int> series)
        {
            if (!FireOutputs)
                return;

            List<GridMemberCell> cells = new List<GridMemberCell>();

            foreach (var s in series)
            {
                cells.AddRange(GetChartAreaInfo(-1, s, -1, -1));
            }

            OutputCells(cells);
        }

        /// <summary>
        /// Each category index is sent with -1 for series, chart area and section; the cells from
        /// all categories are combined into one write.
        /// </summary>
        public void OutputCategories(IEnumerable<int> categories)
        {
            if (!FireOutputs)
                return;

            List<GridMemberCell> cells = new List<GridMemberCell>();

            foreach (var c in categories)
            {
                cells.AddRange(GetChartAreaInfo(c, -1, -1, -1));
            }

            OutputCells(cells);
        }

        /// <summary>
        /// Writes the gathered cells to the chart's column, row, page and section output cells.
        /// Nothing at all happens when CanUpdateExcel is false. Otherwise cells are written only if
        /// an output range exists and there are either cells or the chart is set to clear outputs
        /// on an empty selection; in the second case each axis's OutputCell still runs, with an
        /// empty list.
        /// </summary>
        public void OutputCells(List<GridMemberCell> cells)
        {
            if (!_workbookSet.CanUpdateExcel())
            {
                return;
            }

            if (Chart.HasOutputRange && (cells.Count > 0 || Chart.ClearOutputCellsWithNoSelections))
            {
                // The locale and update-hiding scopes wrap all four writes and the link
                // activation, and are disposed in reverse order on exit, even if a write throws.
                using (ExcelSafeLocale.BeginSafeLocale())
                using (ExcelHideUpdate hideUpdate = new ExcelHideUpdate(_workbookSet.Application))
                {
                    OutputCell(Chart.ColumnOutputCell, TalmeVio.Data.ReportDefinition.Axes.Columns, cells);
                    OutputCell(Chart.RowOutputCell, TalmeVio.Data.ReportDefinition.Axes.Rows, cells);
                    OutputCell(Chart.PageOutputCell, TalmeVio.Data.ReportDefinition.Axes.Pages, cells);
                    OutputCell(Chart.SectionOutputCell, TalmeVio.Data.ReportDefinition.Axes.Sections, cells);

                    // Screen updating is resumed only while the linked sheet and cell are
                    // activated; any exception from activation is swallowed, so the cell writes
                    // already made are kept.
                    if (Chart.LinkToCell != null)
                    {
                        try
                        {
                            using (hideUpdate.ResumeScreenUpdating())
                            {
                                ((TalmeVio.Excel.Model.Worksheet)Chart.LinkToCell.Worksheet).Activate();
                                Chart.LinkToCell.Activate();
                            }
                        }
                        catch { }
                    }
                }
            }

            // The activation request is raised whether or not any cells were written, but only
            // after the CanUpdateExcel check has passed.
            if (Chart.ActivateRangeOnSelection != null)
            {
                OnLinkActivateRequired(Chart.ActivateRangeOnSelection);
            }
        }

        /// <summary>
        /// Gives the base the writer to use: each output value is assigned to the target range's
        /// Value.
        /// </summary>
        private void OutputCell(TalmeVio.Model.Range rng, TalmeVio.Data.ReportDefinition.Axes axis, List<GridMemberCell> cells)
        {
            base.OutputCells(rng, axis, cells, (r, s) => r.Value = s);
        }

        #region Event Requests

        /// <summary>
        /// Raised by OutputCells when the chart names a range to activate on selection; the event
        /// args carry that range and null.
        /// </summary>
        public event System.EventHandler<LinkActivateRequiredEventArgs> LinkActivateRequired;
        protected void OnLinkActivateRequired(TalmeVio.Model.Range rng)
        {
            LinkActivateRequired?.Invoke(this, new LinkActivateRequiredEventArgs(rng, null));
        }

        #endregion Event Requests
    }
}
