/*
 * Renders a small multiple chart in a web view and exposes formatting of its parts to the ribbon.
 * SmallMultipleFormats maps the selected element key to a CellFormat on the chart template, reads
 * values from it and sends changes through the controller. It keeps chart-wide fallback values for
 * when no element format applies. UpdateChart validates the chart, fills data through a builder
 * when needed, then either loads a full HTML page or passes fresh JSON to the page's updateChart
 * script. The inited flag picks between those two paths, and PopulatingChart makes nested calls
 * return early while an update runs.
 */
using Microsoft.AspNetCore.SignalR.Client;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Threading;
using TalmeVio.Controller;
using TalmeVio.Excel.Controller;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.Publication;
using TalmeVio.Excel.Publication.Advanced;
using TalmeVio.Excel.UserInterface.Wpf.Controls;
using TalmeVio.Model;
using TalmeVio.Model.Charting;
using TalmeVio.Resources;
using TalmeVio.View;
using TalmeVio.View.SmallMultipleCharts;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.Interfaces;
using SmallMultipleChart = TalmeVio.Model.SmallMultipleChart;

namespace TalmeVio.Excel.UserInterface.Wpf.Controls.Excel
{
	/// <summary>
	/// Provides the UI for a small multiple chart.
	/// </summary>
	public partial class NewSmallmultipleView : WebViewControl, INewSmallMultipleChart
	{
		#region inner classes

		/// <summary>
		/// Formatting state for whichever chart element is selected; every font property reads from
		/// ActiveFormat first and falls back to a chart-wide field.
		/// </summary>
		public class SmallMultipleFormats
		{
			/// <summary>
			/// Must be set before the colour properties or a named element are used, since those
			/// paths dereference smc.Template without a null check.
			/// </summary>
			internal SmallMultipleChart smc;
			/// <summary>
			/// These keys are compared by exact string against Element in ActiveFormat and
			/// Orientation; the element key "chartarea" is not among them and maps to no format.
			/// </summary>
			public const string Legend = "legend";
			public const string RowTitle = "rowTitle";
			public const string ColumnTitle = "columnTitle";
			public const string XAxis = "x0axis";
			public const string YAxis = "y0axis";
			public const string Y2Axis = "y1axis";
			public const string DataLabel = "datalabel";

			#region Element properties

			/// <summary>
			/// "chartarea" or an empty value means chart-wide, so ActiveFormat is null and setters
			/// also update the fallback fields.
			/// </summary>
			public string Element { get; internal set; }

			public TalmeVio.Excel.Controller.SmallMultipleChartController Controller { get; internal set; }

			// stored when no active format is selected
			private string _chartFontFamily = null;
			/// <summary>
			/// Setting always goes to the controller, even with a null format; the fallback changes
			/// only for chart-wide selection, e.g. setting "Arial" with Element "legend" leaves
			/// _chartFontFamily as it was.
			/// </summary>
			public string FontFamily
			{
				get { return ActiveFormat?.FontFamily ?? _chartFontFamily; }
				set
				{
					Controller.SetFontFamily(ActiveFormat, value);
					if (Element == "chartarea" || Element.IsNullOrEmpty())
					{
						_chartFontFamily = value;
					}
				}
			}

			/// <summary>
			/// Returned as 10 while no element format is active and no chart-wide size has been
			/// set.
			/// </summary>
			private int _chartFontSize = 10;
			public int FontSize
			{
				get { return ActiveFormat?.FontSize ?? _chartFontSize; }
				set
				{
					Controller.SetFontSize(ActiveFormat, value);
					if (Element == "chartarea" || Element.IsNullOrEmpty())
					{
						_chartFontSize = value;
					}
				}
			}

			private CellFormat.DoFormatting _chartBold = CellFormat.DoFormatting.Automatic;
			public CellFormat.DoFormatting Bold
			{
				get { return ActiveFormat?.Bold ?? _chartBold; }
				set
				{
					Controller.SetFontStyle(ActiveFormat, "bold", value);
					if (Element == "chartarea" || Element.IsNullOrEmpty())
					{
						_chartBold = value;
					}
				}
			}

			private CellFormat.DoFormatting _chartItalic = CellFormat.DoFormatting.Automatic;
			public CellFormat.DoFormatting Italic
			{
				get { return ActiveFormat?.Italic ?? _chartItalic; }
				set
				{
					Controller.SetFontStyle(ActiveFormat, "italic", value);
					if (Element == "chartarea" || Element.IsNullOrEmpty())
					{
						_chartItalic = value;
					}
				}
			}

			private CellFormat.DoFormatting _chartUnderline = CellFormat.DoFormatting.Automatic;
			public CellFormat.DoFormatting Underline
			{
				get { return ActiveFormat?.Underline ?? _chartUnderline; }
				set
				{
					Controller.SetFontStyle(ActiveFormat, "underline", value);
					if (Element == "chartarea" || Element.IsNullOrEmpty())
					{
						_chartUnderline = value;
					}
				}
			}

			/// <summary>
			/// Starts as the default Color struct until a chart-wide colour is set.
			/// </summary>
			private Color _chartFontColor;
			public Color FontColor
			{
				get { return ActiveFormat?.ForeColor ?? _chartFontColor; }
				set
				{
					Controller.SetFontColor(ActiveFormat, value);
					if (Element == "chartarea" || Element.IsNullOrEmpty())
					{
						_chartFontColor = value;
					}
				}
			}

			/// <summary>
			/// In bar charts the axes are drawn crossed, so the x-axis key reads the AxisY label
			/// format and the y-axis key reads AxisX; other cases use the active format or 0.
			/// </summary>
			public int Orientation
			{
				get
				{
					if (smc?.Chart?.IsBar ?? false)
					{
						if (Element == XAxis)
						{
							return ((AxisTemplate)smc.Template.ChartArea.AxisY).LabelStyle.Format.Orientation;
						}
						else if (Element == YAxis)
						{
							return smc.Template.ChartArea.AxisX.LabelStyle.Format.Orientation;
						}
					}

					return ActiveFormat?.Orientation ?? 0;
				}
				set
				{
					// Nothing is written for chart-wide selection; in a bar chart the write
					// follows the same crossed axis mapping as the getter.
					if (ActiveFormat != null)
					{
						if (smc.Chart.IsBar)
						{
							if (Element == XAxis)
							{
								((AxisTemplate)smc.Template.ChartArea.AxisY).LabelStyle.Format.Orientation = value;
							}
							else if (Element == YAxis)
							{
								smc.Template.ChartArea.AxisX.LabelStyle.Format.Orientation = value;
							}
						}
						else
						{
							ActiveFormat.Orientation = value;
						}
					}
				}
			}

			/// <summary>
			/// Each colour below reads straight from the template while writes go through a
			/// dedicated controller method.
			/// </summary>
			public Color ChartColor
			{
				get => smc.Template.BackColor;
				set => Controller.SetChartBackground(value);
			}

			public Color ChartAreaColor
			{
				get => smc.Template.ChartArea.BackColor;
				set => Controller.SetChartAreaBackground(value);
			}

			public Color BorderColor
			{
				get => smc.Template.BorderColor;
				set => Controller.SetChartBorder(value);
			}

			public Color AxisColor
			{
				get => smc.Template.ChartArea.AxisX.LineColor;
				set => Controller.SetChartAxisColor(value);
			}

			public Color GridlineColor
			{
				get => smc.Template.ChartArea.AxisX.MajorGrid.LineColor;
				set => Controller.SetChartGridLineColor(value);
			}

			public List<Color> ColorPalette
			{
				get => smc.Template.SeriesColors;
				set => Controller.SetChartColorPalette(value);
			}

			/// <summary>
			/// Resolves Element to the CellFormat it edits; the y axes are cast to AxisTemplate to
			/// reach their label style, and data labels use the AxisY series template label format.
			/// </summary>
			private CellFormat ActiveFormat
			{
				get
				{
					if (Element == Legend)
						return smc.Template.Legend.Format;
					else if (Element == RowTitle)
						return smc.SectionTitles.Format;
					else if (Element == ColumnTitle)
						return smc.PageTitles.Format;
					else if (Element == XAxis)
						return smc.Template.ChartArea.AxisX.LabelStyle.Format;
					else if (Element == YAxis)
						return ((AxisTemplate)smc.Template.ChartArea.AxisY).LabelStyle.Format;
					else if (Element == Y2Axis)
						return ((AxisTemplate)smc.Template.ChartArea.AxisY2).LabelStyle.Format;
					else if (Element == DataLabel)
						return smc.Template.ChartArea.AxisY.SeriesTemplate.LabelFormat;
					else
						return null; // chartarea, graph design area

				}
			}

			#endregion

			#region Ribbon API handlers

			public void Undo()
			{
				Controller.Undo();
			}

			public void Redo()
			{
				Controller.Redo();
			}

			/// <summary>
			/// Filled by GetCanDos; when Controller is null the call is skipped and the last
			/// values, initially false, are returned.
			/// </summary>
			bool canUndo;

			bool canRedo;

			public bool CanUndo()
			{
				Controller?.GetCanDos(out canUndo, out canRedo);
				return canUndo;
			}

			public bool CanRedo()
			{
				Controller?.GetCanDos(out canUndo, out canRedo);
				return canRedo;
			}

			#endregion
		}

		private partial class ChartContextMenuHandler : IWebViewContextMenuHandler
		{
			/// <summary>
			/// The chained assignment sets edit and delete to the value, then the same value is
			/// copied to add, the submenu and add-new, so all five end up equal.
			/// </summary>
			private void SetAllTrendlineMenuItemsIsEnabled(bool enabled)
			{
				var addNew = smcView.TrendlineAddNew;
				var trendlines = smcView.TrendlineSubMenu;
				var add = smcView.TrendlineAdd;
				var edit = smcView.TrendlineEdit.IsEnabled = smcView.TrendlineDelete.IsEnabled = enabled;
				add.IsEnabled = edit;
				trendlines.IsEnabled = edit;
				addNew.IsEnabled = edit;
			}

			public void Hide()
			{
				smcView.ContextMenu.IsOpen = false;
			}
		}

		#endregion


		#region Design-util methods/properties

		/// <summary>
		/// Renders the chart either by a full page load or by an in-page data update; allowUpdate
		/// false forces the full path, populateValues forces a data repopulate, and jsonArgs is
		/// appended raw into the JSON object.
		/// </summary>
		private async Task UpdateChart(bool allowUpdate, bool useDataCache, bool populateValues, bool allowAnimation, string jsonArgs, bool fireChangedEvent)
		{
			// Before the web view is ready only the request is recorded in _webViewReadyRunRender
			// and nothing is rendered.
			if (!_webViewReady)
			{
				_webViewReadyRunRender = true;
				return;
			}

			// Skips rendering with no model, during another populate or edit, or when a
			// query-based chart has no category hierarchies yet.
			if ((ViewModel == null || ViewModel.SmallMultipleChart == null || PopulatingChart || EditingChart)
				|| (Chart.Query != null && (Chart.CategoryAxis.Hierarchies == null || Chart.CategoryAxis.Hierarchies.Count == 0)))
			{
				// Chart not displayable in it's current state.
				return;
			}

			if (!allowUpdate)
			{
				inited = false;
			}

			try
			{
				// Set before any await so a nested call hits the guard above; the finally block
				// clears it on every exit from the try.
				PopulatingChart = true;

				TalmeVio.Excel.Model.SmallMultipleChart smc = _smc = ViewModel.SmallMultipleChart as TalmeVio.Excel.Model.SmallMultipleChart;
				bool populated = false;
				var validationResult = Chart.Validate();
				// A failed validation clears inited so the next valid update reloads the whole
				// page, and the renderer's validation message is loaded as the page instead.
				if (validationResult != SmallMultipleChart.ValidationResults.OK)
				{
					inited = false;
					smc.ExcelChart = new TalmeVio.Excel.Model.Charting.Chart(ChartControl);
					var chartRenderer = new SmallMultipleChartRenderer(_ctx.DataEngine, _ctx.Workbook, Chart);
					var validationMessage = chartRenderer.GetValidationMessage(validationResult);

					await LoadHtml(validationMessage);
				}
				else
				{
					SmallMultipleChartBuilder smcBuilder = ServiceProvider.Current.GetInstance<SmallMultipleChartBuilder>(new ServiceProvider.TypedParameter(typeof(SmallMultipleChart), smc));
					smcBuilder.PopulateCache = useDataCache;
					// Besides turning caching off in the builder, any data already cached on the
					// model is dropped.
					if (!useDataCache)
					{
						// we are requesting that no data cache is used,
						// make sure that any existing data cache is completely cleared
						smc.CachedData = null;
					}

					Controller.SetupVariablePaddingIfRequired();

					// Undo and redo availability goes into the rendered JSON through the renderer.
					var canUndo = false;
					var canRedo = false;
					Controller?.GetCanDos(out canUndo, out canRedo);

					SmallMultipleChartJsonRenderer renderer = SmallMultipleChartJsonRenderer.Create(_ctx.DataEngine, _ctx.Workbook, smc);
					renderer.CanUndo = canUndo;
					renderer.CanRedo = canRedo;
					var dpi = GetBrowserDpi();
					renderer.DpiX = dpi.X;
					renderer.DpiY = dpi.Y;
					SmallMultipleChartBuilder.PopulateResult populateResult = new SmallMultipleChartBuilder.PopulateResult();
					// Data is repopulated only on a full load or on request; otherwise the builder
					// works from the data it already holds.
					if (!inited || populateValues)
					{
						smc.ExcelChart = new TalmeVio.Excel.Model.Charting.Chart(ChartControl); // need to happen here so dependencies are right after populate.
						Book.UpdateFormats();

						populateResult = smcBuilder.Populate(_ctx.DataEngine, SmallMultipleChartBuilder.ReportFinalState.MoveToLogicalPositions);
						populated = true;
					}

					// Redraw runs on every valid update, whether or not Populate ran.
					smcBuilder.Redraw(_ctx.DataEngine);

					// EscapeString(true) must yield a complete JSON literal, because no quotes are
					// added around it in the JSON below.
					var warning = populateResult.TruncatedDueToPaging ? TextResources.GetString("smTruncatedWarning") : "";

					// performing a "full refresh" of the chart
					if (!inited)
					{
						UpdateChartLabels();
						var helper = new ChartHelper(_ctx);

						var chartInternalCount = 0;
						var chart = renderer.GetControl(chartInternalCount);

						var div = (HtmlControl)chart;

						// The chart div is pinned to the top left and sized to the browser's
						// current size, rounded to whole pixels.
						div.Style["position"] = "absolute";
						div.Style["top"] = "0px";
						div.Style["left"] = "0px";
						div.Style["width"] = Math.Round(BrowserView.ActualWidth) + "px";
						div.Style["height"] = Math.Round(BrowserView.ActualHeight) + "px";

						// Despite its name this holds the original AnimateNewData value, which the
						// finally block restores after the JSON is built.
						var displayToolbar = smc.JsOptions.AnimateNewData;
						string json;
						try
						{
							if (!allowAnimation)
							{
								smc.JsOptions.AnimateNewData = false;
							}

							// The object is assigned to a page variable named chart; jsonArgs
							// follows the displayToolbar value directly, so it must be empty or
							// start with a comma, e.g. ", \"mode\": 1".
							json = "chart = { \"guid\":\"" + smc.Guid +
								"\", \"warning\":" + warning.EscapeString(true) +
								", \"data\": " +
								renderer.GetJson() +
								", \"displayToolbar\": " + DisplayToolbar.ToString().ToLower() +
								jsonArgs +
								"};";
						}
						finally
						{
							if (!allowAnimation)
							{
								// put it back how it was
								smc.JsOptions.AnimateNewData = displayToolbar;
							}
						}
						// Ask for an update now.  Since we're doing a re-init, the code will treat this call as if a new model had arrived.
						_excelProxy.WaitingForRender = true;
						// The page is built with the workbook culture name, the chart control and
						// the JSON.
						var js = helper.GetHtml(_provider, smc.CustomChartType, Book.CurrentCulture.Name, chart, json);

						await LoadHtml(js);

						// inited becomes true only after the page has loaded, so the next call
						// takes the data-only path.
						SetRefreshFormula();
						inited = true;
					}
					else
					{
						_excelProxy.WaitingForRender = true;

						// just update the data values - the scripts and graph have already been initialized by clickjs.
						string json = "{ \"guid\":\"" + smc.Guid +

						"\", \"width\":\"" + Math.Round(BrowserView.ActualWidth).ToString(CultureInfo.InvariantCulture) +
						"\", \"height\":\"" + Math.Round(BrowserView.ActualHeight).ToString(CultureInfo.InvariantCulture) +
						"\", \"warning\":" + warning.EscapeString(true) +
						", \"data\": " +
						renderer.GetJson() +
						jsonArgs +
						"}";
						// PostRender runs only after the page script has received the new data.
						await ExecuteJavaScript("updateChart(" + json + ")");
						await PostRender();
					}
				}
				// Also raised after a validation failure, when the message page was shown.
				if (fireChangedEvent)
				{
					OnChartChanged();
				}

				// Only set when Populate ran on the valid path.
				if (populated)
				{
					ChartRefreshedAfterUpdate();
				}

				// we've updated so the next time we want to setviewmodel
				// we'll need to refresh the view
				_refreshAfterSetViewModel = false;
			}
			catch (Exception err)
			{
				// Wraps any failure with the chart caption as message, or an empty message when
				// there is no caption.
				throw new Exception(Chart.GetCaption((TalmeVio.Excel.Model.Workbook)Book) ?? "", err);
			}
			finally
			{
				PopulatingChart = false;
			}
			// Reached only when the method did not return early and no exception escaped.
			ViewModel.InvalidateCanSetLegendIntegrated();
		}
		#endregion Design-util methods/properties
	}
}
