/*
 * Hosts a small multiple chart drawn by a web page and talks to that page's script through
 * ExecuteJavaScript. GetRenderedObjects reads what the page drew as JSON and deserializes it, and
 * ClearHighlights asks the page to drop its highlights. On a right-click, the nested menu handler
 * asks the page which element was hit and stores that element's type and indices. It then turns
 * the click pixel into category and value coordinates using the controller chart's axes. Finally
 * it queues work on the view's dispatcher that enables, hides and fills the WPF context menu from
 * that state before opening it.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json.Linq;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.Model.Analysis;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Interfaces;
using Action = System.Action;


namespace TalmeVio.Excel.UserInterface.Wpf.Controls.Excel
{
    /// <summary>
    ///   <para>View of an area that can be rendered to use small multiple chart data</para>
    /// </summary>
    public partial class NewSmallmultipleView : WebViewControl, INewSmallMultipleChart
    {
        /// <summary>
        /// The panels, titles and legend as the page drew them, for exporting the chart.
        /// </summary>
        public async System.Threading.Tasks.Task<TalmeVio.View.Charting.Json.RenderedObjects.SmallMultipleChart> GetRenderedObjects()
        {
            string json = await ExecuteJavaScript("getRenderedObjectsJson()");
            // An empty or null reply gives a null result instead of a deserialization attempt.
            return string.IsNullOrEmpty(json) ? null : Newtonsoft.Json.JsonConvert.DeserializeObject<TalmeVio.View.Charting.Json.RenderedObjects.SmallMultipleChart>(json);
        }

        public async System.Threading.Tasks.Task ClearHighlights()
        {
            await ExecuteJavaScript("clearHighlights()");
        }

        private partial class ChartContextMenuHandler : IWebViewContextMenuHandler
        {
            /// <summary>
            /// This is async void, so the caller does not wait for it; the menu is only prepared
            /// after the page has answered the script call.
            /// </summary>
            public async void Show(WebViewControl control)
            {
                // The data context is captured before the await, and the queued menu code later
                // applies this captured value.
                this.dataContext = control.DataContext;



                TargetType = null;
                // Resetting to -1 means any index the matched branch does not set stays -1, which
                // later hides the format category and format point items.
                CategoryIndex = SeriesIndex = RowIndex = ColumnIndex = TrendlineIndex = -1;
                string contextIt = await control.ExecuteJavaScript("getContextMenuElementJson()");
                // A null reply leaves no target, and JSON that is not an object skips all target
                // and pixel handling.
                JToken jsonContextTarget = contextIt == null ? null : JToken.Parse(contextIt);

                if (jsonContextTarget is JObject jObj)
                {
                    dynamic contextTarget = jObj;
                    TargetType = contextTarget.type;

                    // The branches are tested in order, so only the first match assigns indices.
                    if (IsLegendItemStandard)
                    {
                        // A standard legend item without a seridx keeps SeriesIndex at -1.
                        if (contextTarget.seridx != null)
                        {
                            SeriesIndex = contextTarget.seridx;
                        }
                    }
                    else if (IsPoint)
                    {
                        CategoryIndex = contextTarget.point;
                        SeriesIndex = contextTarget.seridx;
                        ColumnIndex = contextTarget.column;
                        RowIndex = contextTarget.row;
                    }
                    else if (IsAreaSelected)
                    {
                        ColumnIndex = contextTarget.column;
                        RowIndex = contextTarget.row;
                    }
                    else if (IsTitle)
                    {
                        // A title's index is read as a column index on the column axis and as a
                        // row index otherwise.
                        Axes axis = Axis.AxisFromInt((int)contextTarget.axis);
                        if (axis == Axes.Columns)
                        {
                            ColumnIndex = contextTarget.index;
                        }
                        else
                        {
                            RowIndex = contextTarget.index;
                        }
                    }
                    else if (IsLegendItemTrendline)
                    {
                        // A trendline legend item reuses the seridx field as the trendline index.
                        TrendlineIndex = contextTarget.seridx;
                    }
                    else if (IsCategoryLabel)
                    {
                        CategoryIndex = contextTarget.index;
                    }


                    // Get the ChartXY
                    var allProperties = jObj;
                    // These stay zero when the reply lacks position or chartarea, or when the
                    // chart has no series or areas.
                    double x = 0;
                    double y = 0;
                    double valueX = 0;

                    if (allProperties.ContainsKey("position") && allProperties.ContainsKey("chartarea"))
                    {
                        dynamic position = contextTarget.position;
                        dynamic chartArea = contextTarget.chartarea;

                        float position_X = (float)position.x;
                        float position_Y = (float)position.y;
                        PointF clicklocationOnImage = new PointF(position_X, position_Y);


                        float chartarea_left = (float)chartArea.left;
                        float chartarea_right = (float)chartArea.right;
                        float chartarea_top = (float)chartArea.top;
                        float chartarea_bottom = (float)chartArea.bottom;

                        // The rectangle is built from edges, so width is right minus left and
                        // height is bottom minus top.
                        RectangleF _javaScriptRenderChartAreaDimensions = new RectangleF(chartarea_left, chartarea_top, chartarea_right - chartarea_left, chartarea_bottom-chartarea_top);

                        var chart = ((SmallMultipleChartController)smcView.Controller).Chart;
                        // This makes the click relative to the chart area; a click at (150, 80) in
                        // an area with left 50 and top 30 becomes (100, 50).
                        clicklocationOnImage.X -= _javaScriptRenderChartAreaDimensions.Left;
                        clicklocationOnImage.Y -= _javaScriptRenderChartAreaDimensions.Top;

                        // Guards the Series[0] and ChartAreas[0] lookups below.
                        if (chart.Chart.Series.Count > 0 && chart.Chart.ChartAreas.Count > 0)
                        {
                            if (chart.Chart.IsBar)
                            {
                                if (chart.Chart.ChartAreas[0].AxisX.IsReversed)
                                {
                                    // Bar charts lay categories out vertically. With height 200, Y
                                    // 50 and 4 points, the reversed axis gives 50/200*4+0.5 = 1.5,
                                    // and the normal axis gives (1-0.25)*4+0.5 = 3.5.
                                    x = (((float)clicklocationOnImage.Y / _javaScriptRenderChartAreaDimensions.Height)) * chart.Chart.Series[0].Points.Count + (0.5);
                                }
                                else
                                {
                                    x = ((1.0f - ((float)clicklocationOnImage.Y / _javaScriptRenderChartAreaDimensions.Height))) * chart.Chart.Series[0].Points.Count + (0.5);
                                }
                                // Values run horizontally from the Y axis minimum; with width 400,
                                // X 100, minimum 0 and maximum 100 this gives 25.
                                y = chart.Chart.ChartAreas[0].AxisY.Minimum + ((float)clicklocationOnImage.X / _javaScriptRenderChartAreaDimensions.Width) * (chart.Chart.ChartAreas[0].AxisY.Maximum - chart.Chart.ChartAreas[0].AxisY.Minimum);
                            }
                            else
                            {
                                // With width 400, X 100 and 4 points the category is 100/400*4+0.5
                                // = 1.5.
                                x = ((float)clicklocationOnImage.X / _javaScriptRenderChartAreaDimensions.Width) * chart.Chart.Series[0].Points.Count + (0.5);
                                // Pixel Y grows downward, so it is subtracted from the maximum; Y
                                // 50 in height 200 on a 0 to 100 axis gives 75.
                                y = chart.Chart.ChartAreas[0].AxisY.Maximum - ((float)clicklocationOnImage.Y / _javaScriptRenderChartAreaDimensions.Height) * (chart.Chart.ChartAreas[0].AxisY.Maximum - chart.Chart.ChartAreas[0].AxisY.Minimum);

                                if (chart.IsXYChart)
                                {
                                    // XY charts also map the horizontal pixel onto the X axis
                                    // range, using the same ratio as the category.
                                    valueX = chart.Chart.ChartAreas[0].AxisX.Minimum + ((float)clicklocationOnImage.X / _javaScriptRenderChartAreaDimensions.Width) * (chart.Chart.ChartAreas[0].AxisX.Maximum - chart.Chart.ChartAreas[0].AxisX.Minimum);
                                }
                            }
                        }
                    }

                    // These are assigned only when the page returned an object.
                    CategoryFromPixel = x;
                    ValueFromPixel = y;
                    ValueXFromPixel = valueX;

                }



                // Menu changes are queued on the view's dispatcher, which owns the WPF controls.
                view.Dispatcher.BeginInvoke(new Action(() =>
                {
                    ContextMenu contextMenu = smcView.ContextMenu;
                    contextMenu.DataContext = this.dataContext;

                    smcView.CategoryDrillMenu.IsEnabled = IsCategoryLabel;

                    smcView.AnalyseMenuItem.IsEnabled = IsPoint;
                    smcView.AnalyseMenuItem.Visibility = Visibility.Visible;
                    // Clearing first keeps analysis items from piling up across openings.
                    smcView.AnalyseMenuItem.Items.Clear();
                    if (smcView.AnalyseMenuItem.IsEnabled)
                    {
                        MenuItem mmit;
                        AnalysisController analysisController = new AnalysisController(smcView._ctx.Workbook);
                        var chart = smcView.Chart;
                        // One item is added per analysis setting for the report's connection,
                        // tagged with the setting's Guid. The separator is added only when at
                        // least one setting exists.
                        if (chart.Report != null)
                        {
                            var settings = analysisController.GetSettings(chart.Report.Connection);
                            if (settings.Any())
                            {
                                foreach (AnalysisSettings setting in settings)
                                {
                                    mmit = new MenuItem() { Tag = setting.Guid.ToString(), Header = setting.Caption, IsEnabled = true };
                                    mmit.Click += smcView.analyseDataToolStripMenuItem_Click;
                                    smcView.AnalyseMenuItem.Items.Add(mmit);
                                }

                                smcView.AnalyseMenuItem.Items.Add(new Separator());
                            }
                        }
                        // The Auto and Custom items are always added after any settings and share
                        // the settings' click handler, with only their Tag differing.
                        mmit = new MenuItem() { Tag = "Auto", Header = "gridmnuAnalyseAuto", IsEnabled = true };
                        mmit.Click += smcView.analyseDataToolStripMenuItem_Click;
                        smcView.AnalyseMenuItem.Items.Add(mmit);

                        mmit = new MenuItem() { Tag = "Custom", Header = "gridmnuAnalyseCustom", IsEnabled = true };
                        mmit.Click += smcView.analyseDataToolStripMenuItem_Click;
                        smcView.AnalyseMenuItem.Items.Add(mmit);
                    }

                    smcView.SeriesMenu.IsEnabled = IsSeriesSelected;

                    // Row type and row edit need a selected area, a non-empty RetrievedMembers[3],
                    // no custom chart type, and a column, line or area chart.
                    smcView.RowTypeMenu.IsEnabled =
                      smcView.RowEditMenu.IsEnabled = IsAreaSelected && smcView.Chart.RetrievedMembers[3].Count > 0 && smcView.Chart.CustomChartType == SmallMultipleChart.CustomChartTypes.None && smcView.Chart.Chart.IsColumnLineArea;

                    if (smcView.Chart.CanHaveTrendlines)
                    {
                        // Every trendline item is enabled first, then edit and delete are narrowed
                        // to a clicked trendline legend item.
                        SetAllTrendlineMenuItemsIsEnabled(true);

                        smcView.TrendlineEdit.IsEnabled =
                          smcView.TrendlineDelete.IsEnabled = IsLegendItemTrendline;
                    }
                    else
                    {
                        SetAllTrendlineMenuItemsIsEnabled(false);
                    }

                    smcView.AddLabel.IsEnabled =
                      smcView.AddLine.IsEnabled = IsAreaSelected;

                    smcView.FormatColumnOrRowMenuItem.Visibility = IsTitle && !smcView.HideDesignItems ? Visibility.Visible : Visibility.Collapsed;
                    // CategoryIndex is still -1 unless a point or category label was hit, so the
                    // item collapses for other targets.
                    smcView.FormatCategoryMenuItem.Visibility = CategoryIndex == -1 || smcView.HideDesignItems ? Visibility.Collapsed : Visibility.Visible;
                    smcView.FormatPointMenuItem.Visibility = CategoryIndex == -1 || SeriesIndex == -1 || smcView.HideDesignItems ? Visibility.Collapsed : Visibility.Visible;
                    // Category gap settings are shown only for cube data sources.
                    smcView.CategoryGapAfter.Visibility = smcView.Chart.DataSourceType == DataSourceTypes.Cube ? Visibility.Visible : Visibility.Collapsed;
                    // Waterfall options need the WaterfallBar custom type with a first part that
                    // is a clustered bar or waterfall variance, and design items not hidden.
                    smcView.WaterfallMenuItem.Visibility = smcView.Chart.CustomChartType == SmallMultipleChart.CustomChartTypes.WaterfallBar && !smcView.HideDesignItems &&
                        (smcView.Chart.BusinessChart.Parts[0].ChartType == BusinessChartPart.ChartTypes.ClusteredBar || smcView.Chart.BusinessChart.Parts[0].ChartType == BusinessChartPart.ChartTypes.WaterfallVariance) ? Visibility.Visible : Visibility.Collapsed;
                    smcView.WaterfallMenuItem.IsEnabled = IsPoint;

                    BusinessChartPart.PointInfo point;
                    // The boolean result is not checked; whatever point comes back is passed on
                    // with CategoryIndex.
                    smcView.TryGetBusinessChartPartPointInfo(false, out point);
                    smcView.ViewModel.SetSelectedPoint(CategoryIndex, point);

                    // The captured data context is cast to SmallMultipleViewModel, and the menu
                    // opens only when its ShowContextMenu is set.
                    if (((SmallMultipleViewModel)this.dataContext).ShowContextMenu)
                    {
                        contextMenu.IsOpen = true;

                    }
                }));
            }
        }



    }
}
