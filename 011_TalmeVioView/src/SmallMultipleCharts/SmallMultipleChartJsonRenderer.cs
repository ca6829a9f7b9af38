/*
 * Builds the JSON description of a small multiple chart for the client-side chart script, reading
 * the chart model, its template and its retrieved members. GetJsonChart drives the whole path, and
 * GetJsonObject, GetJson and WriteJson each reach it. It fills one Json.Chart section by section:
 * members, layout, legend, interactivity, chart areas, appearance, map, series, overlays, title,
 * categories and footnotes. X axis line formats come first from business rules and then from
 * customised tuples. GetSeries fills the shared all-areas minimum and maximum fields before any
 * series asks GetMinMax for them. RenderInfoFromJson goes the other way, turning render
 * information reported by the client into model values that MatchAxis later reads.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using Newtonsoft.Json;
using TalmeVio.Collections;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Extensions;
using TalmeVio.Model;
using TalmeVio.Model.BusinessRules;
using TalmeVio.Model.Charting;
using TalmeVio.Resources;
using TalmeVio.View.Charting;
using TalmeVio.View.Charting.Json;
using Border = TalmeVio.View.Charting.Json.Format.Border;
using Member = TalmeVio.View.Charting.Json.Member;
using MemberAxis = TalmeVio.View.Charting.Json.MemberAxis;
using Axis = TalmeVio.Model.Charting.Axis;
using SeriesChartType = TalmeVio.Model.Charting.SeriesChartType;

namespace TalmeVio.View.SmallMultipleCharts
{
	using Json = TalmeVio.View.Charting.Json;
	/// <summary>
	/// Holds the chart being rendered plus undo/redo flags and DPI values that the caller sets
	/// before asking for JSON; none of these are computed here.
	/// </summary>
	public class SmallMultipleChartJsonRenderer : JsonChartRenderer
	{
		public SmallMultipleChart Chart { get; private set; }
		/// <summary>
		/// Copied as-is into the interactivity section so the client can enable or disable its back
		/// and forward controls.
		/// </summary>
		public bool CanUndo { get; set; }
		public bool CanRedo { get; set; }
		/// <summary>
		/// Converts chart sizes from points (1/72 inch) to pixels, for example a Width of 360 at
		/// DpiX 96 gives 480; if left at 0 the chart and legend sizes come out as 0.
		/// </summary>
		public double DpiX { get; set; }
		public double DpiY { get; set; }

		/// <summary>
		/// The constructor is internal, so outside callers get a renderer here: business charts get
		/// the business subclass and every other custom type gets this class.
		/// </summary>
		public static SmallMultipleChartJsonRenderer Create(DataEngine de, Workbook book, SmallMultipleChart chart)
		{
			if(chart.CustomChartType == TalmeVio.Model.SmallMultipleChart.CustomChartTypes.Business)
				return new SmallMultipleBusinessChartJsonRenderer(de, book, chart);

			return new SmallMultipleChartJsonRenderer(de, book, chart);
		}

		// drag selection works per category, so this has to include all chart areas
		private double AllAreasYMin = double.MaxValue;
		/// <summary>
		/// The minimums start at double.MaxValue and the maximums at double.MinValue so the first
		/// Math.Min/Math.Max in GetSeries takes the area's own value; they keep these extremes if
		/// GetSeries never folds any area in.
		/// </summary>
		private double AllAreasYMax = double.MinValue;
		private double AllAreasZMin = double.MaxValue;
		private double AllAreasZMax = double.MinValue;
		/// <summary>
		/// Pixel width sent as the right member label panel when there is no Y2 axis.
		/// </summary>
		private const int DefaultRightPadding = 5;
		/// <summary>
		/// Sent as the xaxis index of reference series, which sets them apart from every other
		/// series kind here, all of which send 0.
		/// </summary>
		private const int ReferenceSeriesXAxis = 999;
		/// <summary>
		/// Upper bound on the tick count MatchAxis allows on a matched axis.
		/// </summary>
		private const int MaxTicksWhenMatching = 100;

		internal SmallMultipleChartJsonRenderer(DataEngine de, Workbook book, SmallMultipleChart chart) : base(de, book)
		{
			Chart = chart;
		}

		/// <summary>
		/// Returns an empty div that carries the chart guid and the data source type as an integer
		/// in attributes, plus a CSS class; the chart content itself is supplied separately as
		/// JSON.
		/// </summary>
		public Control GetControl(int smallMultipleIndex)
		{
			var rp = new HtmlGenericControl("div");
			// A border style is added only when the template sets a border colour.
			if(Chart.Template.BorderColor != Color.Empty)
				rp.Style["border"] = "1px solid " + ColorTranslator.ToHtml(Chart.Template.BorderColor);
			rp.Attributes["class"] = "xl3-new-smallmultiple";
			rp.Attributes["guid"] = Chart.Guid.ToString();
			rp.Attributes["dst"] = ((int)Chart.DataSourceType).ToString();
			return rp;
		}

		/// <summary>
		/// Used to create a new rich presentation where the chart panel always needs to be created from scratch
		/// </summary>
		public object GetJsonObject()
		{
			// Returns the Json.Chart object unserialized, so the caller can embed it in a larger
			// object before serializing.
			return GetJsonChart();
		}

		/// <summary>
		/// Used to create a new rich presentation where the chart panel always needs to be created from scratch.
		/// Also used to create snapshots
		/// </summary>
		public string GetJson()
		{
			var json = GetJsonChart();
			// Serialized with default Json.NET settings, unlike WriteJson, which sets float
			// handling explicitly.
			return JsonConvert.SerializeObject(json);
		}

		/// <summary>
		/// Used to update an existing rich presentation on refreshes
		/// </summary>
		public void WriteJson(TextWriter textWriter)
		{
			var json = GetJsonChart();

			var ser = new JsonSerializer();
			ser.FloatFormatHandling = FloatFormatHandling.Symbol; // Infinity, -Infinity, NaN

			using(var w = new JsonTextWriter(textWriter))
			{
				// Keeps the caller's TextWriter open when the JsonTextWriter is disposed at the
				// end of the using block.
				w.CloseOutput = false;
				ser.Serialize(w, json);
			}
		}

		/// <summary>
		/// Virtual so the business subclass can extend the result; each Get call fills one section.
		/// GetSeries also folds chart area ranges into the AllAreas fields, and running it again on
		/// the same instance leaves those minimums and maximums unchanged.
		/// </summary>
		internal virtual Json.Chart GetJsonChart()
		{
			var json = new Json.Chart();

			json.guid = Chart.Guid;
			json.isXY = Chart.IsXYChart;
			json.hasY2 = HasY2Axis;
			json.members = GetMembers();
			json.layout = GetLayout();
			json.legend = GetLegend();
			json.interactivity = GetInteractivity();
			json.chartAreas = GetChartAreas();
			json.appearance = GetAppearance();
			json.map = GetMap();
			json.series = GetSeries();
			json.customType = (int)Chart.CustomChartType;
			if(Chart.CustomChartType == TalmeVio.Model.SmallMultipleChart.CustomChartTypes.Business)
			{
				// Business charts are read through their first part only, so a business chart
				// needs at least one part here.
				json.businessChartType = (int)Chart.BusinessChart.Parts[0].ChartType;
			}
			json.overlays = GetOverlays();
			json.title = GetTitle(Chart.ChartTitle, Book);
			json.categories = GetCategories();
			json.categorySpaceAfterIndexes = GetCategorySpacers();

			json.footnotes = GetFootnotes(Book);

			// Converts the chart size from points to pixels, for example Height 300 at DpiY 120
			// gives 500.
			json.size = new()
			{
				x = (int)(Chart.Width * DpiX / 72),
				y = (int)(Chart.Height * DpiY / 72)
			};

			json.isoCurrencySymbol = NumberFormatConvertor.GetISOCurrencySymbol(Book.CurrentCulture);

			return json;
		}

		/// <summary>
		/// Resolves workbook placeholders in footnote HTML and keeps only the body markup; the
		/// resolver is always created with the TableQuery data source type, whatever the chart's
		/// own type is.
		/// </summary>
		private string ResolveHTML(string htmlIn, Workbook book)
		{
			var renderer = new HtmlTextResolver(book.CurrentCulture, DataSourceTypes.TableQuery);
			var html = renderer.ResolveExcelPlaceholders(book, htmlIn, "HTML");
			return renderer.GetBodyHtml(html);
		}

		/// <summary>
		/// Returns null when there are no footnotes; otherwise each footnote's position in the list
		/// is passed with the label style to GetLabel to build its marker label.
		/// </summary>
		private Footnotes GetFootnotes(Workbook book)
		{
			if(Chart.Footnotes.Count > 0)
			{
				return new Footnotes
				{
					floating = Chart.Footnotes.Floating,
					items = Chart.Footnotes
						.Select((f, i) => new Footnote
						{
							backcolor = ToHtml(f.Backcolour, Color.Empty, 0),
							label = GetLabel(i, Chart.Footnotes.LabelStyle),
							html = ResolveHTML(f.Html, book),
							x = f.X,
							y = f.Y,
							labelx = f.LabelX,
							labely = f.LabelY
						})
						.ToArray()
				};
			}
			return null;
		}

		/// <summary>
		/// Builds one category per point of the first series, using the point's axis label, and
		/// returns null when the chart has no series. Business rule formats are applied first and
		/// customised tuple formats second, so a tuple format replaces a rule format on the same
		/// category.
		/// </summary>
		internal virtual Category[] GetCategories()
		{
			var first = Chart.Chart.Series.FirstOrDefault();

			if(first == null)
				return null;

			var cats = first.Points
						.Select(p => new Category
						{
							name = p.AxisLabel
						})
						.ToArray();

			// Business Rules
			if(Chart.UseBusinessRules && Chart.DataSourceType == DataSourceTypes.Cube)
				UpdateCategoriesFromBusinessRules(cats);

			// Axis Appearance
			UpdateCategoriesFromCustomTuples(cats);

			return cats;
		}

		/// <summary>
		/// Returns the indexes of categories that are followed by a gap on the client. It only
		/// applies to non-XY cube charts that have client calculated members and exactly one
		/// hierarchy on the category axis. It collects the single linked member of each
		/// Maximum-type calculated member that is not inserted before its target. For example,
		/// categories A, B, C with such a member linked to B give [1]; no match gives null.
		/// </summary>
		private int[] GetCategorySpacers()
		{
			if(Chart.IsXYChart || Chart.DataSourceType != DataSourceTypes.Cube || Chart.Report.ClientCalculatedMembers.Count == 0 || Chart.RetrievedMembers[0].Count != 1)
				return null;

			var maxim = Chart.Report.ClientCalculatedMembers.Where(c => !c.InsertBefore && c.LinkedMemberType == LinkedMemberType.Maximum && c.LinkedMembers.Count == 1).Select(c => c.LinkedMembers[0]).ToHashSet();
			var cats = Chart.RetrievedMembers[0][0];
			var spacers = new List<int>();
			for(var i = 0; i < cats.Count; i++)
			{
				if(maxim.Contains(cats[i].UniqueName))
				{
					spacers.Add(i);
				}
			}

			spacers.Sort();

			return spacers.Count == 0 ? null : spacers.ToArray();
		}


		/// <summary>
		/// Reads the first hierarchy on the category axis. The Current rule runs before the
		/// Subtotal rule, so a category matched by both ends up with the Subtotal format.
		/// </summary>
		private void UpdateCategoriesFromBusinessRules(Category[] cats)
		{
			var cat = Chart.RetrievedMembers[0][0];

			// Highlight all selected members.
			UpdateCategoriesFromBusinessRules(cats, cat, RuleTypes.Current);

			// Highlight all bookmark members.
			UpdateCategoriesFromBusinessRules(cats, cat, RuleTypes.Subtotal);

		}

		/// <summary>
		/// Looks up the rule of the given type for the hierarchy by its unique name and acts only
		/// on formatting rule actions. A match is shown as bold text with a hairline solid bottom
		/// border in the axis line colour.
		/// </summary>
		private void UpdateCategoriesFromBusinessRules(Category[] cats, MemberInfoList memberInfos, RuleTypes ruleType)
		{
			// Try and find highlight rule for category axis.
			var ruleAll = Book.BusinessRuleManager.FindRule(DataEngine, Chart.Report.Connection, ruleType, memberInfos.UniqueName);
			if(ruleAll?.Action is IIbcsFormattingRuleAction)
			{
				var highlightAll = new CellFormat();
				highlightAll = new() { Bold = TalmeVio.Model.CellFormat.DoFormatting.On };
				// The border is taken from highlightAll's own Borders collection, so setting its
				// colour, style and weight changes highlightAll before GetFormat converts it.
				var border = highlightAll.Borders[TalmeVio.Model.Borders.BorderPositions.Bottom];
				border.Color = ChartBuilder.AxisLineColor;
				border.Style = TalmeVio.Model.Borders.BorderStyles.Solid;
				border.Weight = TalmeVio.Model.Borders.BorderWeights.Hairline;

				// Get lst of visible member.
				var cm = memberInfos.Select(m => m.UniqueName);

				// Check whether the member applies to the rule.
				ruleAll.Scope.CheckMembers(DataEngine, Chart.Report.Connection, cm);
				// Member i is matched to category i, so the members of this hierarchy must come in
				// the same order and number as the first series' points.
				for(var i = 0; i < memberInfos.Count; i++)
				{
					if(ruleAll.Scope.Applies(memberInfos[i].UniqueName))
					{
						cats[i].format = GetFormat(highlightAll);
					}
				}
			}
		}

		/// <summary>
		/// Only ChartArea tuples with exactly one coordinate, stored under key 0, and with a format
		/// are used; the coordinate is a one-based category offset.
		/// </summary>
		private void UpdateCategoriesFromCustomTuples(Category[] cats)
		{
			foreach(var ct in Chart.CustomisedTuples)
			{
				if(ct.Type == SmallMultipleChart.CustomisedTuple.Types.ChartArea && ct.TupleCoordinates?.Count == 1 && ct.TupleCoordinates.TryGetValue(0, out var tupleOffset) && ct.Format != null)
				{
					var categoryIdx = tupleOffset.Value - 1; // zero-based indexes
					// Offsets that fall outside the categories are ignored, for example offset 3
					// formats cats[2] and offset 0 is skipped.
					if(categoryIdx >= 0 && categoryIdx < cats.Length)
					{
                        var f = ct.Format;

                        cats[categoryIdx].format = GetFormat(f);
					}
				}
			}
		}

		private bool HasY2Axis
		{
			// True only when the template enables Y2 and the first model chart area's Y2 axis is
			// explicitly enabled; a chart with no areas has no Y2 axis.
			get { return Chart.Template.ChartArea.AxisY2.Enabled && Chart.Chart.ChartAreas.Count > 0 && Chart.Chart.ChartAreas[0].AxisY2.Enabled == AxisEnabled.True; }
		}

		/// <summary>
		/// Collects chart-wide styling: colours, axis appearances, category colours, tooltip
		/// formats and an optional grid of area back colours.
		/// </summary>
		private Json.Appearance GetAppearance()
		{
			var app = new Json.Appearance
			{
				backColor = ToHtml(Chart.Template.BackColor, Color.White),
				areaBackColor = ToHtml(Chart.Template.ChartArea.BackColor),
				customChartType = Chart.CustomChartType.ToString(),
				useCategoryColors = Chart.Template.ChartArea.AxisY.SeriesTemplate.UseColourByCategory,
				xAxis = GetXAxisAppearance(Chart.Template.ChartArea.AxisX),
				yAxis = GetYAxisAppearance(Chart.Template.ChartArea.AxisY),
				y2Axis = GetYAxisAppearance(Chart.Template.ChartArea.AxisY2),
				animateNewData = Chart.JsOptions.AnimateNewData,
				useV10FontSizeConversion = Chart.UseV10FontSizeConversion,
				areaSepLineColor = ToHtml(Chart.Template.ChartAreaSeparatorLineColor, Color.Empty),
				fillBehindSeries = Chart.Template.ChartArea.AxisY.SeriesTemplate.FillBehindSeries,
			};

			if(app.useCategoryColors)
			{
				// One colour per member of the first category hierarchy, cycling through the
				// series colours, so five categories with three colours use indexes 0, 1, 2, 0, 1.
				app.categoryColors = Enumerable
						.Range(0, Chart.RetrievedMembers[0][0].Count)
						.Select(i => ToHtml(Chart.Template.SeriesColors[i % Chart.Template.SeriesColors.Count]))
						.ToArray();
				// Border colours share the same array as the fill colours.
				app.categoryBorderColors = app.categoryColors;
			}

			// tooltip formats
			var highlight = Book.GridFormats.GetSliceHighlightBestMatch(Chart.Title, new[] { "SmallMultipleChart" }, new[] { "Tooltip" });

			if(highlight != null)
			{
				app.tooltipFormat = GetFormat(highlight.MemberFormat, scale: 0.9f);
				app.tooltipDataFormat = GetFormat(highlight.DataFormat, scale: 0.9f);
			}

			// The grid is copied only when the template range is valid and the first model area
			// has a computed grid; the 2-D array becomes a jagged array indexed [x][y] of HTML
			// colours.
			if(Chart.Template.ChartArea.BackColorGridRange != null && Chart.Template.ChartArea.BackColorGridRange.IsValid && Chart.Chart.ChartAreas.Count > 0 && Chart.Chart.ChartAreas[0].BackColorGrid != null)
			{
				var grid = Chart.Chart.ChartAreas[0].BackColorGrid;
				var sizeX = grid.GetUpperBound(0) + 1;
				var sizeY = grid.GetUpperBound(1) + 1;

				var path = new string[sizeX][];
				for(var x = 0; x < sizeX; x++)
				{
					path[x] = new string[sizeY];
					for(int y = 0; y < sizeY; y++)
					{
						path[x][y] = ToHtml(grid[x, y]);
					}
				}
				app.areaBackColorGrid = path;
			}

			return app;
		}

        /// <summary>
        /// Returns null when no map type is set. Otherwise it picks a geocoding hint and sends it
        /// with the map type.
        /// </summary>
        private Json.Map GetMap()
        {
			if(Chart.JsOptions.MapType == SmallMultipleChart.JavascriptChartOptions.MapPlotTypes.None)
				return null;

			string geocodingPrefix = null;
			// try and use the parent of the drilled member as a geocoding hint
			if(Chart.DataSourceType == DataSourceTypes.Cube && Chart.JsOptions.UseDrilledParentAsGeocodeingHint && Chart.CategoryAxis.Hierarchies.Count == 1)
			{
				var dim = Chart.Report.FindDimension(Chart.CategoryAxis.Hierarchies[0]);
				// Drill-and-replace selections take priority over the plain selections of the
				// dimension.
				var sels = dim.DrillAndReplaceMembers.MemberSelections.Count > 0 ? dim.DrillAndReplaceMembers.MemberSelections : dim.MemberSelections;
				if(sels.Count == 1)
				{
					var sel = sels[0];
					// The hint is set only when there is exactly one selection and it is a member
					// other than the dimension's All member.
					if(sel.Item is TalmeVio.Data.ReportDefinition.Member m && m.UniqueName != dim.AllMember)
					{
						geocodingPrefix = m.Caption;
					}
				}
			}

			// otherwise use default hint
			if(geocodingPrefix == null)
			{
				// The fallback hint may itself be absent, in which case the client receives null.
				geocodingPrefix = Chart.JsOptions.DefaultGeocodeingHint?.Value;
			}

			return new Json.Map
			{
				mapType = (int)Chart.JsOptions.MapType,
				geocodeLocationHint = geocodingPrefix,
			};
		}

		/// <summary>
		/// Returns null when neither business rules nor customised tuples add anything. Line
		/// formats are sorted by category index, and crossing positions keep the order they were
		/// added in.
		/// </summary>
		private AxisAppearance GetXAxisAppearance(AxisTemplate axis)
		{
			var lineFmts = new List<AxisLineFormat>();
			var crossingPositions = new List<int>();

			AddXAxisBusinessRulesAppearance(lineFmts, crossingPositions);
			AddXAxisCustomisedAppearance(lineFmts, crossingPositions);

			AxisAppearance ret = null;
			if(lineFmts.Count > 0 || crossingPositions.Count > 0)
			{
				ret = new AxisAppearance();
				if(lineFmts.Count > 0)
					ret.lineFormats = lineFmts.OrderBy(lf => lf.value).ToArray();
				if(crossingPositions.Count > 0)
					ret.crossingPositions = crossingPositions.ToArray();
			}
			return ret;
		}

		/// <summary>
		/// Only runs for cube charts with business rules on. A future-month rule on the first
		/// category hierarchy is tried first; if it adds formats, nothing else runs.
		/// </summary>
		private void AddXAxisBusinessRulesAppearance(List<AxisLineFormat> lineFmts, List<int> crossingPositions)
		{
			if(!Chart.UseBusinessRules || Chart.DataSourceType != DataSourceTypes.Cube)
				return;

			// future overrides all
			var cat = Chart.RetrievedMembers[0].FirstOrDefault();
			if(cat != null)
			{
				var future = Book.BusinessRuleManager.FindRule(DataEngine, Chart.Report.Connection, RuleTypes.FutureMonth, cat.UniqueName);
				if(future?.Action is IIbcsFormattingRuleAction)
				{
					if(ApplyFutureRule(lineFmts, crossingPositions, cat, future))
						return;
				}
			}

			// plan variance
			if(Chart.CustomChartType == TalmeVio.Model.SmallMultipleChart.CustomChartTypes.Business)
			{
				var cht = Chart.BusinessChart.Parts[0].ChartType;
				if(!(cht == TalmeVio.Model.BusinessChartPart.ChartTypes.ClusteredColumn || cht == TalmeVio.Model.BusinessChartPart.ChartTypes.ClusteredBar || cht == TalmeVio.Model.BusinessChartPart.ChartTypes.ValueComparisonLines || cht == TalmeVio.Model.BusinessChartPart.ChartTypes.Value || cht == TalmeVio.Model.BusinessChartPart.ChartTypes.Bullet))
					return;

				// The series checks read the first hierarchy on the series axis, and a past-year
				// rule that matches takes precedence over the actual, plan and forecast rules.
				var ser = Chart.RetrievedMembers[1].FirstOrDefault();
				if(ser != null)
				{
					var prevYear = Book.BusinessRuleManager.FindRule(DataEngine, Chart.Report.Connection, RuleTypes.PastYear, ser.UniqueName);
					if(prevYear?.Action is IIbcsFormattingRuleAction)
					{
						if(ApplyYearVarianceRule(lineFmts, crossingPositions, ser, prevYear))
							return;
					}

					var actual = Book.BusinessRuleManager.FindRule(DataEngine, Chart.Report.Connection, RuleTypes.Actual, ser.UniqueName);
					var plan = Book.BusinessRuleManager.FindRule(DataEngine, Chart.Report.Connection, RuleTypes.Plan, ser.UniqueName);
					var forecast = Book.BusinessRuleManager.FindRule(DataEngine, Chart.Report.Connection, RuleTypes.Forecast, ser.UniqueName);

					// If any of the three is a formatting rule, the method returns after
					// ApplyPlanVarianceRule whether or not it added a format.
					if(actual?.Action is IIbcsFormattingRuleAction || plan?.Action is IIbcsFormattingRuleAction || forecast?.Action is IIbcsFormattingRuleAction)
					{
						ApplyPlanVarianceRule(lineFmts, crossingPositions, ser, actual, plan, forecast);
						return;
					}
				}
			}
		}

		/// <summary>
		/// Gets the thin, thick, and double formats based on the axis in the user selected
		/// </summary>
		private void GetSemanticAxisBorderFormats(out Border thinFormat, out Border thickFormat, out Border doubleFormat)
		{
			var normalBorder = new TalmeVio.Model.Border()
			{
				Color = Color.Black,
				Weight = TalmeVio.Model.Borders.BorderWeights.Thin,
				Style = TalmeVio.Model.Borders.BorderStyles.Solid
			};
			var thickBorder = new TalmeVio.Model.Border()
			{
				Color = Color.Black,
				Weight = TalmeVio.Model.Borders.BorderWeights.Thick,
				Style = TalmeVio.Model.Borders.BorderStyles.Solid
			};
			var doubleBorder = new TalmeVio.Model.Border()
			{
				Color = Color.Black,
				Weight = TalmeVio.Model.Borders.BorderWeights.Thick,
				Style = TalmeVio.Model.Borders.BorderStyles.Double
			};

			thinFormat = GetBorder(normalBorder);
			thickFormat = GetBorder(thickBorder);
			doubleFormat = GetBorder(doubleBorder);

			thinFormat.color = thickFormat.color = doubleFormat.color = null;   // use css classes instead
		}

		/// <summary>
		/// Adds back style to show the future portion of the chart.
		/// </summary>
		private bool ApplyFutureRule(List<AxisLineFormat> lineFmts, List<int> crossingPositions, MemberInfoList catHier, IRule futureRule)
		{
			// add style on when the member in the category is the future portion
			var unamesList = catHier.Select(m => m.UniqueName);

			futureRule.Scope.CheckMembers(DataEngine, Chart.Report.Connection, unamesList);
			var idx = catHier.FindIndex(m => futureRule.Scope.Applies(m.UniqueName));
			if(idx > -1)
			{
				GetSemanticAxisBorderFormats(out var borderNoborderstyle, out var borderNoborderstyle2, out var borderNoborderstyle3);

				if(idx > 0)
				{
					lineFmts.Add(new AxisLineFormat
					{
						value = 0,
						format = borderNoborderstyle2,
					});
					crossingPositions.Add(idx);
				}

				lineFmts.Add(new AxisLineFormat
				{
					value = idx,
					format = borderNoborderstyle3,
				});

				return true;
			}

			return false;
		}

		/// <summary>
		/// Adds back style to show the the previous year portion of the chart.
		/// </summary>
		private bool ApplyYearVarianceRule(List<AxisLineFormat> lineFmts, List<int> crossingPositions, MemberInfoList serHier, IRule prevYearRule)
		{
			// A lazy query over serHier, enumerated again by CheckMembers and by each Any call.
			var unamesList = serHier.Select(m => m.UniqueName);

			// Add fromat style on before the previous year members and don't change the format style on the previous year memebers.
			prevYearRule.Scope.CheckMembers(DataEngine, Chart.Report.Connection, unamesList);

			// Styling is added only when the series members mix previous-year members with other
			// members; all-or-nothing sets add nothing and return false.
			if(unamesList.Any(un => prevYearRule.Scope.Applies(un)) && unamesList.Any(un => !prevYearRule.Scope.Applies(un)))
			{
				// Despite their names, the first out variable receives the thin border and the
				// second the thick one, so the line at 0 is thick.
				GetSemanticAxisBorderFormats(out var borderNoborderstyle2, out var borderNoborderstyle3, out var _);

				lineFmts.Add(new AxisLineFormat
				{
					value = 0,
					format = borderNoborderstyle3,
				});

				return true;
			}

			return false;
		}

		/// <summary>
		/// Adds back style to show plan versus variance portion of the chart.
		/// </summary>
		private bool ApplyPlanVarianceRule(List<AxisLineFormat> lineFmts, List<int> crossingPositions, MemberInfoList serHier, IRule actualRule, IRule planRule, IRule forecastRule)
		{
			if(serHier.Count <= 0)
				return false;

			var unamesList = serHier[0].UniqueName;
			var appliesToActual = false;
			var appliesToPlan = false;
			var appliesToForecast = false;

			if(actualRule is not null)
			{
				actualRule.Scope.CheckMembers(DataEngine, Chart.Report.Connection, new[] { unamesList });
				if(actualRule.Scope.Applies(unamesList))
				{
					appliesToActual = true;
				}
			}
			if(planRule is not null)
			{
				planRule.Scope.CheckMembers(DataEngine, Chart.Report.Connection, new[] { unamesList });
				if(planRule.Scope.Applies(unamesList))
				{
					appliesToPlan = true;
				}
			}
			if(forecastRule is not null)
			{
				forecastRule.Scope.CheckMembers(DataEngine, Chart.Report.Connection, new[] { unamesList });
				if(forecastRule.Scope.Applies(unamesList))
				{
					appliesToForecast = true;
				}

			}
			if(appliesToActual || appliesToPlan || appliesToForecast)
			{
				GetSemanticAxisBorderFormats(out _, out var borderNoborderstyle2, out var borderNoborderstyle3);

				Border borderStyleToSet = default;

				if(appliesToActual)
					borderStyleToSet = borderNoborderstyle2;
				else if(appliesToForecast || appliesToPlan)
					borderStyleToSet = borderNoborderstyle3;

				if(borderStyleToSet is not null)
				{

					lineFmts.Add(new AxisLineFormat
					{
						value = 0,
						format = borderStyleToSet,
					});
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Additional formatting (and offsets) from customised tuples.
		/// (Mainly used by business charts for separating the scenarios and plan/actual/variance values.)
		/// </summary>
		private void AddXAxisCustomisedAppearance(List<AxisLineFormat> lineFmts, List<int> crossingPositions)
		{
			foreach(var tuple in Chart.CustomisedTuples)
			{
				if(tuple.Type == SmallMultipleChart.CustomisedTuple.Types.ChartArea && tuple.TupleCoordinates?.Count == 1 && tuple.TupleCoordinates.TryGetValue(0, out var tupleOffset) && tuple.Format != null)
				{
					var catIdx = tupleOffset.Value - 1; // zero-based indexes

					var lef = GetBorder(tuple.Format.Borders[TalmeVio.Model.Borders.BorderPositions.Left]);
					var rtF = GetBorder(tuple.Format.Borders[TalmeVio.Model.Borders.BorderPositions.Bottom]);

					if(lef != null)
						lineFmts.Add(new AxisLineFormat
						{
							value = catIdx,
							format = lef
						});

					if(rtF != null)
						crossingPositions.Add(catIdx);
				}
			}
		}

		/// <summary>
		/// Only the series template of the axis is read; the label format gets 0 as its second
		/// GetFormat argument when it has no back colour and 0.9 otherwise.
		/// </summary>
		private Json.AxisAppearance GetYAxisAppearance(AxisWithScaleTemplate axis)
		{
			var serTemplate = axis.SeriesTemplate;
			var labelBackcolor = serTemplate.LabelFormat.BackColor == Color.Empty ? 0 : 0.9f;
			var ax = new Json.AxisAppearance
			{
				tooltipEnabled = serTemplate.ToolTipVisible,
				datalabelEnabled = serTemplate.LabelVisible,
				datalabelFormat = GetFormat(serTemplate.LabelFormat, labelBackcolor),
				datalabelDisplaySelector = (int)serTemplate.LabelDisplaySelector,
				datalabelDisplayOverlap = serTemplate.LabelDisplayOverlap,
			};

			return ax;
		}

		private Json.Interactivity GetInteractivity()
		{
			// The controller is created only to read FireOutputs.
			var controller = new SmallMultipleChartController(DataEngine, Book, Chart);
			return new Json.Interactivity
			{
				showBackForward = Chart.DisplayBackForwardControls,
				canUndo = CanUndo,
				canRedo = CanRedo,
				showClearSelections = Chart.ShowClearSelection,
				fireOutputs = controller.FireOutputs,
				syncPointsByCategory = Chart.JsOptions.SyncPointsByCategory,
				showZoomReset = Chart.JsOptions.ShowZoomReset,
				permissions = new Json.Permissions
				{
					menus = Chart.Permissions.IsPermissionAllowed(Model.SmallMultiplePermissions.Menus, true),
					dimNavigation = Chart.Permissions.IsPermissionAllowed(Model.SmallMultiplePermissions.DimNavigation, true),
					design = Chart.Permissions.IsPermissionAllowed(Model.SmallMultiplePermissions.Design, true),
					axes = (new int[0]).ToArray(),
				}
			};
		}

		/// <summary>
		/// Converts panel padding from points to pixels with the client DPI, rounding each side, so
		/// a top padding of 12 at 96 dpi gives 16. The padding becomes the member label panel sizes
		/// around the grid.
		/// </summary>
		private Layout GetLayout()
		{
			float scale = Book.ClientDpi / 72f;
			int titleHeightPx = (int)Chart.TitleHeightPx;
			int topPad = (int)Math.Round(Chart.ChartPanelPadding.Top * scale);
			int leftPad = (int)Math.Round(Chart.ChartPanelPadding.Left * scale);
			int rightPad = (int)Math.Round(Chart.ChartPanelPadding.Right * scale);
			int bottomPad = (int)Math.Round(Chart.ChartPanelPadding.Bottom * scale);

			var l = new Json.Layout
			{
				gridSize = new Json.Size
				{
					x = Chart.GridSize.Width,
					y = Chart.GridSize.Height
				},
				isWrapOn = Chart.IsWrappingOn,
				yMemberLabelPanelWidth = leftPad,
				yMemberLabelFont = GetFont(Chart.SectionTitles.Format),
				yLabelWidth = SmallMultipleChartBuilder.HasYAxis(Chart) ? (int)Chart.YAxisTextWidthPx : 0,
				titleHeight = titleHeightPx,
				topPaddingPx = (int)Chart.TopPaddingPx,
				bottomPaddingPx = (int)Chart.BottomPaddingPx,
				xMemberLabelPanelHeight = topPad,
				xMemberLabelFont = GetFont(Chart.PageTitles.Format),
				xTitleAlignment = (int)Chart.PageTitles.Format.TextAlignment,
				xLabelHeight = SmallMultipleChartBuilder.HasXAxis(Chart) ? (int)Chart.XAxisTextHeightPx : 0,
				xAxisLabelPanelHeight = bottomPad,
				gapBetweenCharts = new Json.Size
				{
					x = (int)Chart.XChartAreaPaddingPx,
					y = (int)Chart.YChartAreaPaddingPx
				},
				zoomMode = Chart.JsOptions.ZoomMode.ToString(),
				zoomHeight = Chart.JsOptions.ZoomMode == TalmeVio.Model.SmallMultipleChart.JavascriptChartOptions.ZoomModes.None ? 0 : Chart.JsOptions.ZoomAreaHeight,
				zoomOnSlide = Chart.JsOptions.ZoomOnSlide,
				zoomOnCharts = Chart.JsOptions.ZoomOnCharts,
				zoomOnCategoryChartsZoomValues = Chart.JsOptions.CategoryValueZoomMode.ToString(),
				dragMultiSelect = !Chart.JsOptions.ZoomOnCharts && Chart.IsXYChart && Chart.HasOutputRange,
				animated = SmallMultipleChart.AxisDefined(Chart.AnimationAxis),
				animationDuration = Chart.JsOptions.AnimationDuration,
				animationType = Chart.JsOptions.AnimationType.ToString()
			};

			if(HasY2Axis)
			{
				l.y2MemberLabelPanelWidth = rightPad;
				l.y2LabelWidth = SmallMultipleChartBuilder.HasYAxis(Chart) ? (int)Chart.Y2AxisTextWidthPx : 0;
			}
			else
			{
				l.y2MemberLabelPanelWidth = DefaultRightPadding;
			}

			// A fixed 50 pixels is reserved for the animation controls whenever an animation axis
			// is defined.
			l.animationHeight = l.animated ? 50 : 0;

			return l;
		}

		/// <summary>
		/// Sizes are converted from points with the renderer's DPI. The legend items are collected
		/// from the shared SmallMultipleChartRenderer, which calls the first callback for data
		/// entries and the second for trendlines; items keep the order of those calls.
		/// </summary>
		private Json.Legend GetLegend()
		{
			var leg = new Json.Legend
			{
				enabled = Chart.Template.Legend.Enabled,
				position = (int)Chart.Template.Legend.Position,
				width = (int)(Chart.Template.Legend.Width * DpiX / 72),
				height = (int)(Chart.Template.Legend.Height * DpiY / 72),
				font = GetFont(Chart.Template.Legend.Format),
				autoLayout = Chart.Template.Legend.AutoLayout,
				integrated = Chart.IsIntegratedLegendOn
			};
			var items = new List<LegendItem>();

			var ren = new SmallMultipleChartRenderer(DataEngine, Book, Chart);
			ren.CreateLegend(
				(axis, pos, caption, color) =>
				{
					// These defaults (solid fill, no border) stay in place when pos has no
					// matching model series.
					string fillType, borderStyle, borderColour = null;
					int borderWidth = 0;

					fillType = "Solid";
					borderStyle = "none";
					borderColour = "";
					borderWidth = 0;

					if(Chart.Chart.Series.Count > pos)
					{
						var pointSery = Chart.Chart.Series[pos];
						// Point template properties are stored in Series.

						fillType = pointSery.FillPattern.ToString();

						// Border details are sent only for chart types that CanHaveBorder accepts;
						// other series keep the no-border defaults.
						if(CanHaveBorder(pointSery.ChartType))
						{
							switch(pointSery.BorderDashStyle)
							{
								// Unlisted border styles fall through to "none" as well.
								default:
								case TalmeVio.Model.Borders.BorderStyles.None:
									borderStyle = "none";
									break;
								case TalmeVio.Model.Borders.BorderStyles.Solid:
									borderStyle = "solid";
									break;
								case TalmeVio.Model.Borders.BorderStyles.Dashed:
									borderStyle = "dashed";
									break;
								case TalmeVio.Model.Borders.BorderStyles.Dotted:
									borderStyle = "dotted";
									break;
								case TalmeVio.Model.Borders.BorderStyles.Double:
									borderStyle = "double";
									break;
							}
							borderWidth = pointSery.BorderWidth;
							borderColour = ToHtml(pointSery.BorderColor);
						}
					}
					items.Add(new LegendItem
					{
						type = SeriesTypes.Data.ToString(),
						color = ToHtml(color),
						text = caption,
						index = pos,
						borderstyle = borderStyle,
						bordercolor = borderColour,
						borderwidth = borderWidth,
						fillstyle = fillType,
					});
				},
				(tl) =>
				{
					items.Add(new LegendItem
					{
						type = SeriesTypes.Trendline.ToString(),
						color = ToHtml(tl.Color),
						text = tl.Caption,
						index = Chart.Trendlines.IndexOf(tl)
					});
				}
			);
			leg.items = items.ToArray();

			return leg;
		}

		/// <summary>
		/// XYZ members are read in a fixed order: Y first, then X only for XY charts, then Z only
		/// when the chart has Z values; the axis counter moves past each one used.
		/// </summary>
		private Json.RetrievedMembers GetMembers()
		{
			var builder = new SmallMultipleChartBuilder(Book, Chart);

			// create json members from retrieved XYZ Axis members
			var members = new Json.RetrievedMembers();

			if(Chart.RetrievedMembers?.XYZMembers.Count > 0)
			{
				var axis = 0;

				members.yMember = CreateMember(Chart.RetrievedMembers.XYZMembers[axis], builder);
				axis++;

				if(Chart.IsXYChart)
				{
					members.xMember = CreateMember(Chart.RetrievedMembers.XYZMembers[axis], builder);
					axis++;
				}

				if(Chart.HasZValues)
				{
					members.zMember = CreateMember(Chart.RetrievedMembers.XYZMembers[axis], builder);
					axis++;
				}

				// Rank Charts, always make a zMember - default to Sales
				if(members.zMember == null && Chart.CustomChartType == TalmeVio.Model.SmallMultipleChart.CustomChartTypes.Bump)
				{
					var def = GetDefaultMeasure(builder, Model.Charting.AxisName.X);
					members.yMember.cap = TextResources.GetString("Rank");
					members.zMember = CreateMember(def, builder);
				}
			}
			else
			{
				// the axes have been cleared
				var ymem = GetDefaultMeasure(builder, Model.Charting.AxisName.Y);
				members.yMember = CreateMember(ymem, builder);
			}

			// tooltip measures
			if(Chart.RetrievedMembers?.TooltipMembers.Count > 0)
			{
				members.tooltipMembers = Chart.RetrievedMembers.TooltipMembers.Select(m => CreateMember(m, builder)).ToArray();
			}

			// Retrieved axes 0 to 4 map to categories, series, columns, rows and animations;
			// missing axes come back null.
			members.categories = GetAxis(0);
			members.series = GetAxis(1);
			members.columns = GetAxis(2);
			members.rows = GetAxis(3);
			members.animations = GetAxis(4);   // the animation axis members, need a value for each for DataInfo

			return members;
		}

		/// <summary>
		/// Gets the builder's measure for the axis and pairs it with a caption. For cube charts a
		/// missing measure falls back to the measures hierarchy's default member, and the caption
		/// falls back to the unique name when the metadata lookup fails. For other sources the
		/// caption comes from the query column with that field name, if one exists.
		/// </summary>
		private MemberInfo GetDefaultMeasure(SmallMultipleChartBuilder builder, TalmeVio.Model.Charting.AxisName axis)
		{
			var mem = builder.GetMeasure(DataEngine, axis);
			var mc = mem;

			if(Chart.DataSourceType == DataSourceTypes.Cube)
			{
				// if mem == blank, then use the default member.
				if(mem == null)
				{
					mem = DataEngine.GetHierProp(Chart.Report.Connection, Chart.Report.MeasuresHierarchyUniqueName, "DEFAULT_MEMBER");
				}


				try
				{
					mc = DataEngine.GetMemberOrColonCalculationCaption(Chart.Report.Connection, mem);
				}
				catch(MetadataException)
				{
					mc = mem;   // if the default member was deleted in a different pivot table, you get an exception here
				}
			}
			else
			{
				var rpc = Chart.QueryColumns?.FirstOrDefault(c => c.FieldName == mem);
				if(rpc != null)
				{
					mc = rpc.Caption;
				}
			}

			return new(mem, mc, 0, default, null);
		}

		/// <summary>
		/// Unformatted member, used for members of non-measure hierarchies in GetAxis.
		/// </summary>
		private Json.Member CreateMember(MemberInfo mem)
		{
			return
				new Json.Member
				{
					un = mem.UniqueName,
					cap = mem.Caption,
				};
		}


		/// <summary>
		/// Adds the builder's number format for the member's unique name, so measures carry their
		/// display format to the client.
		/// </summary>
		internal virtual Json.MemberWithFormat CreateMember(MemberInfo mem, SmallMultipleChartBuilder builder)
		{
			return new Json.MemberWithFormat
			{
				un = mem.UniqueName,
				cap = mem.Caption,
				format = builder.GetNumberFormat(DataEngine, mem.UniqueName, true)
			};
		}

		/// <summary>
		/// Minimums and maximums across all areas are only gathered for charts with Z values or a
		/// map, and only when ranges are not kept per chart; GetMinMax reads them later in this
		/// same call. Each model series is then sent to the builder for its series type, and null
		/// results are dropped.
		/// </summary>
		internal virtual Json.Series[] GetSeries()
		{
			if(Chart.HasZValues || Chart.JsOptions.MapType != SmallMultipleChart.JavascriptChartOptions.MapPlotTypes.None)
			{
				if(!Chart.ZValueMinMaxPerChart)
				{
					// cache these so only min/max once
					foreach(var m in Chart.ChartAreaInfos.Values)
					{
						AllAreasYMin = Math.Min(AllAreasYMin, m.YMinimum);
						AllAreasYMax = Math.Max(AllAreasYMax, m.YMaximum);
						AllAreasZMin = Math.Min(AllAreasZMin, m.ZMinimum);
						AllAreasZMax = Math.Max(AllAreasZMax, m.ZMaximum);
					}
				}
			}

			var sers = new List<Json.Series>(Chart.Chart.Series.Count);

			for(var i = 0; i < Chart.Chart.Series.Count; i++)
			{
				var s = Chart.Chart.Series[i];
				var yser = s as SmallMultipleChart.IYSmallMultipleSeries;
				if(ChartSupportSeries(yser))
				{
					if(yser.SeriesType == SeriesTypes.Data)
					{
						var ser = GetStandardSeries(s, yser);
						if(ser != null)
						{
							sers.Add(ser);
						}
					}
					else if(yser.SeriesType == SeriesTypes.Trendline)
					{
						var tl = GetTrendlineSeries(s, yser);
						if(tl != null)
						{
							sers.Add(tl);
						}
					}
					else if(yser.SeriesType == SeriesTypes.Reference)
					{
						// A reference series can yield a second series for its second Y value, and
						// that series is added right after the first.
						var ser = GetReferenceSeries(s, yser, out var ser2);
						if(ser != null)
						{
							sers.Add(ser);
							if(ser2 != null)
							{
								sers.Add(ser2);
							}
						}
					}
					else if(yser.SeriesType == SeriesTypes.Comparison)
					{
						var ser = GetComparisonSeries(s, yser);
						if(ser != null)
						{
							sers.Add(ser);
						}
					}
					else if(yser.SeriesType == SeriesTypes.Dummy)
					{
						var ser = GetDummySeries(s, yser);
						if(ser != null)
						{
							sers.Add(ser);
						}
					}
				}
			}

			return sers.ToArray();
		}

		/// <summary>
		/// Map charts drop dummy, trendline and reference series; data, comparison and any other
		/// series types pass, and every series passes on non-map charts.
		/// </summary>
		private bool ChartSupportSeries(TalmeVio.Model.SmallMultipleChart.IYSmallMultipleSeries yser)
		{
			if(Chart.CustomChartType == TalmeVio.Model.SmallMultipleChart.CustomChartTypes.Map)
			{
				// only standard and comparison series are supported
				switch(yser.SeriesType)
				{
					case SeriesTypes.Data:
						break;
					case SeriesTypes.Dummy:
					case SeriesTypes.Trendline:
					case SeriesTypes.Reference:
						return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Dummy series carry only type, name, area, values and axis, with no colours or markers.
		/// </summary>
		internal Json.Series GetDummySeries(Model.Charting.Series s, TalmeVio.Model.SmallMultipleChart.IYSmallMultipleSeries yser)
		{
			var xser = s as SmallMultipleChart.IXYSmallMultipleSeries;
			var zser = s as SmallMultipleChart.IZSmallMultipleSeries;

			var ser = new Json.Series
			{
				seriesType = yser.SeriesType.ToString(),
				type = s.ChartType.ToString(),
				name = s.Name,
				chartarea = s.ChartArea,
				yvalues = yser?.YValues,
				xvalues = xser?.XValues,
				zvalues = zser?.ZValues,
				yaxis = (int)s.YAxisType,
				xaxis = 0,
			};

			return ser;
		}

		/// <summary>
		/// Returns null for a series with no points. The number of Y values on the first point
		/// decides the output: more than one adds a second series built from index 1. For example,
		/// a band with lower and upper values becomes two series ending "_0" and "_1".
		/// </summary>
		internal Json.Series GetReferenceSeries(Model.Charting.Series s, TalmeVio.Model.SmallMultipleChart.IYSmallMultipleSeries yser, out Json.Series ser2)
		{
			if(s.Points.Count == 0)
			{
				ser2 = null;
				return null;
			}

			var ser1 = GetReferenceSeries(s, yser, 0);

			if(s.Points[0].YValues.Length > 1)
			{
				ser2 = GetReferenceSeries(s, yser, 1);
				return ser1;
			}

			ser2 = null;
			return ser1;
		}

		/// <summary>
		/// Builds a line from one Y index of every point, with the point position 0..n-1 as X.
		/// Every point must have at least yIdx + 1 Y values, and only the first point's count is
		/// checked by the caller.
		/// </summary>
		private Json.Series GetReferenceSeries(Model.Charting.Series s, TalmeVio.Model.SmallMultipleChart.IYSmallMultipleSeries yser, int yIdx)
		{
			SmallMultipleChart.ParseReferenceName(s.Name, out var row, out var col);

			// the ref chart uses the y1 reference charts
			// (y2 or d2 reference charts will be ignored for now)
			var ser = new Json.Series
			{
				seriesType = yser.SeriesType.ToString(),
				type = s.ChartType.ToString(),
				label = s.Name + "_" + yIdx,
				name = s.Name + "_" + yIdx,
				chartarea = s.ChartArea,
				index = yser.SeriesRow,
				color = ToHtml(s.Color),
				borderColor = ToHtml(s.BorderColor),
				borderStyle = s.BorderDashStyle.ToString(),
				borderWidth = s.BorderWidth,
				markerStyle = MarkerStyle.None.ToString(),
				markerStyleEx = MarkerStyleEx.None.ToString(),
				markerColor = ToHtml(Color.Transparent),
				markerSize = 0,
				yvalues = null,
				xvalues = null,
				zvalues = null,
				tooltipvalues = null,
				yaxis = (int)s.YAxisType,
				xaxis = ReferenceSeriesXAxis,
			};

			ser.yvalues = new double?[s.Points.Count];
			ser.xvalues = new double?[s.Points.Count];
			for(var j = 0; j < s.Points.Count; j++)
			{
				ser.xvalues[j] = j;
				ser.yvalues[j] = s.Points[j].YValues[yIdx];
			}

			UpdateSeries(s, ser, null);

			return ser;
		}

		internal Json.Series GetTrendlineSeries(Model.Charting.Series s, TalmeVio.Model.SmallMultipleChart.IYSmallMultipleSeries yser)
		{
			var xser = s as SmallMultipleChart.IXYSmallMultipleSeries;
			var zser = s as SmallMultipleChart.IZSmallMultipleSeries;
			int rowIdx = 0, colIdx = 0;
			var guid = Guid.Empty;
			// The trendline guid is recovered from the series name and used to look up the
			// trendline whose caption becomes the label.
			SmallMultipleChart.ParseTrendlineName(s.Name, out rowIdx, out colIdx, out guid);
			var tl = Chart.Trendlines[guid];

			var ser = new Json.Series
			{
				seriesType = yser.SeriesType.ToString(),
				type = s.ChartType.ToString(),
				label = tl.Caption,
				name = s.Name,
				chartarea = s.ChartArea,
				index = yser.SeriesRow,
				color = ToHtml(s.Color),
				borderColor = ToHtml(s.BorderColor),
				borderStyle = s.BorderDashStyle.ToString(),
				borderWidth = s.BorderWidth,
				markerStyle = MarkerStyle.None.ToString(),
				markerStyleEx = MarkerStyleEx.None.ToString(),
				markerColor = ToHtml(Color.Transparent),
				markerSize = 0,
				yvalues = yser?.YValues,
				xvalues = xser?.XValues,
				zvalues = zser?.ZValues,
				tooltipvalues = null,
				yaxis = (int)s.YAxisType,
				xaxis = 0,
			};

			if(SmallMultipleChart.AxisDefined(Chart.AnimationAxis))
			{
				// When an animation axis is defined the series is cast to IAnimatedSeries, so
				// every series must implement it in that case.
				var aser = (SmallMultipleChart.IAnimatedSeries)s;
				ser.animation = new Json.Animation
				{
					yvalues = yser == null ? null : aser.YValues,
					xvalues = xser == null ? null : aser.XValues,
				};
			}

			UpdateSeries(s, ser, null);

			return ser;
		}

		/// <summary>
		/// Comparison series are used when showing the difference between two categories in a category chart
		/// </summary>
		internal Json.Series GetComparisonSeries(Model.Charting.Series s, TalmeVio.Model.SmallMultipleChart.IYSmallMultipleSeries yser)
		{
			var xser = s as SmallMultipleChart.IXYSmallMultipleSeries;
			var zser = s as SmallMultipleChart.IZSmallMultipleSeries;
			var ser = new Json.Series
			{
				seriesType = yser.SeriesType.ToString(),
				type = s.ChartType.ToString(),
				name = s.Name,
				chartarea = s.ChartArea,
				index = yser.SeriesRow,
				color = ToHtml(s.Color),
				borderColor = ToHtml(s.BorderColor),
				borderStyle = s.BorderDashStyle.ToString(),
				borderWidth = s.BorderWidth,
				markerStyle = MarkerStyle.None.ToString(),
				markerStyleEx = MarkerStyleEx.None.ToString(),
				markerColor = ToHtml(Color.Transparent),
				markerSize = 0,
				yvalues = yser?.YValues,
				xvalues = xser?.XValues,
				zvalues = zser?.ZValues,
				yaxis = (int)s.YAxisType,
				xaxis = 0,
			};

			if(SmallMultipleChart.AxisDefined(Chart.AnimationAxis))
			{
				var aser = (SmallMultipleChart.IAnimatedSeries)s;
				ser.animation = new Json.Animation
				{
					yvalues = yser == null ? null : aser.YValues,
					xvalues = xser == null ? null : aser.XValues,
				};
			}

			UpdateSeries(s, ser, null);

			return ser;
		}

		/// <summary>
		/// Builds a data series and applies colour and marker adjustments. The template comes from
		/// the primary or secondary Y axis to match the series, and the series' lightness
		/// adjustment is applied to every colour. Map charts take the map branch, which sizes and
		/// colours markers from value ranges and never calls UpdateSeries. Other charts adjust
		/// markers for the client and finish with UpdateSeries.
		/// </summary>
		private Json.Series GetStandardSeries(Model.Charting.Series s, TalmeVio.Model.SmallMultipleChart.IYSmallMultipleSeries yser)
		{
			var xser = s as SmallMultipleChart.IXYSmallMultipleSeries;
			var zser = s as SmallMultipleChart.IZSmallMultipleSeries;

			var template = s.YAxisType == TalmeVio.Model.Charting.AxisType.Primary ?
				Chart.Template.ChartArea.AxisY.SeriesTemplate :
				Chart.Template.ChartArea.AxisY2.SeriesTemplate;

			var adjust = s.LightnessAdjustment;


			var ser = new Json.Series
			{
				seriesType = yser.SeriesType.ToString(),
				type = s.ChartType.ToString(),
				label = yser is null || Chart.SeriesNames.Count == 0 ? "" : Chart.SeriesNames[yser.SeriesRow],
				name = s.Name,
				chartarea = s.ChartArea,
				index = yser.SeriesRow,
				color = ToHtml(s.Color, adjust),
				borderColor = ToHtml(s.BorderColor, adjust),
				borderStyle = s.BorderDashStyle.ToString(),
				borderWidth = s.BorderWidth,
				markerStyle = s.MarkerStyle.ToString(),
				markerStyleEx = template.MarkerStyleEx.ToString(),
				markerColor = ToHtml(s.MarkerColor, adjust),
				markerBorderColor = ToHtml(s.MarkerBorderColor, s.MarkerColor, adjust),
				markerBorderWidth = s.MarkerBorderWidth,
				markerSize = s.MarkerSize,
				fillPattern = (int)s.FillPattern,
				fillColor = ToHtml(s.FillColor, adjust),
				backStyle = CanHaveBackStyle(s.ChartType) ? template.BackStyle.ToString() : null,
				yvalues = GetBindableValues(yser),
				xvalues = xser?.XValues,
				zvalues = zser?.ZValues,
				tooltipvalues = yser?.TooltipValues,
				tooltipMembers = GetTooltipMembers(yser?.TooltipMembers, Book.CurrentCulture),
				yaxis = (int)s.YAxisType,
				xaxis = 0,
				tooltipText = SmallMultipleChartBuilder.UnconvertToolTip(s.ToolTip),
				datalabelText = SmallMultipleChartBuilder.UnconvertToolTip(s.Label),
				datalabelHideZero = template.LabelHideZero,
				datalabelHideNull = template.LabelHideNull,
				dataLabelStackedTotals = template.StackedTotalLabelVisible,
			};

			// HTML tooltips replace the plain tooltip text, so the client receives only one of the
			// two.
			if(s.ToolTipIsHtml)
			{
				ser.tooltipText = null;
				ser.tooltipHtml = SmallMultipleChartBuilder.UnconvertToolTip(s.ToolTip);
				ser.tooltipHtmlBackColor = ColorTranslator.ToHtml(s.ToolTipBackColor);
			}

			if(s.HasPointOverrides)
			{
				PopulatePointOverrides(s, ser);
			}

			// When data points are highlighted, per-point colours go only to series named in those
			// points; highlighted categories are only used when no points are highlighted, and
			// then colour every series.
			if(Chart.HighlightedDataPoints.Count > 0)
			{
				if(Chart.HighlightedDataPoints.FirstOrDefault(p => p.Series == s.Name) != null)
				{
					SetColourByPoint(s, ser);
				}
			}
			else if(Chart.HighlightedCategories.Count > 0)
			{
				SetColourByPoint(s, ser);
			}

			if(Chart.CustomChartType == TalmeVio.Model.SmallMultipleChart.CustomChartTypes.Map)
			{
				SetupMapSeries(s, yser, template, ser);

				var hasSizes = Chart.JsOptions.HasMapSizes;
				var hasColors = Chart.JsOptions.HasMapColors || Chart.HasZColors;

				if(SmallMultipleChart.AxisDefined(Chart.AnimationAxis))
				{
					var aser = (SmallMultipleChart.IAnimatedSeries)s;
					ser.animation = new Json.Animation
					{
						yvalues = yser == null ? null : GetBindableValues(aser),
						xvalues = xser == null ? null : aser.XValues,
						zvalues = zser == null ? null : aser.ZValues,
						tooltipvalues = aser.TooltipValues
					};
					// Each animation frame gets marker sizes from its Y values, scaled with the Y
					// range from GetMinMax.
					if(hasSizes && ser.animation.yvalues != null)
					{
						GetMinMax(yser, false, out var min, out var max);

						ser.animation.markerSizes = new int[ser.animation.yvalues.Length][];
						for(var j = 0; j < ser.animation.yvalues.Length; j++)
						{
							ser.animation.markerSizes[j] = GetMarkerSizes(min, max, ser.animation.yvalues[j], template);
						}
					}
					if(hasColors)
					{
						// When map sizes are on, Y already drives marker size, so colours are
						// taken from Z; otherwise colours come from Y.
						var useZValues = Chart.JsOptions.HasMapSizes;
						var values = useZValues ? ser.animation.zvalues : ser.animation.yvalues;

						GetMinMax(yser, useZValues, out var min, out var max);

						ser.animation.markerColors = new string[values.Length][];
						for(var j = 0; j < values.Length; j++)
						{
							ser.animation.markerColors[j] = GetMarkerColors(min, max, values[j]);
						}
					}
				}
			}
			else
			{
				// A bubble series with ring or flag markers is sent as a point series.
				if(s.ChartType == SeriesChartType.Bubble)
				{
					if(template.MarkerStyleEx == MarkerStyleEx.Ring || template.MarkerStyleEx == MarkerStyleEx.Flag)
					{
						// the client does not support that combination
						ser.type = SeriesChartType.Point.ToString();
					}
				}

				// Client doesn't support ring markers for bubble charts, so the ring marker has to be replicated as point marker with the same border style
				if(template.MarkerStyleEx == MarkerStyleEx.Ring)
				{
					SetMarkersToRing(ser);
				}

				var minz = 0.0;
				var maxz = 0.0;
				var variableSize = false;
				// Z handling only applies to series with Z values and is skipped for combination
				// and bump charts.
				if(zser != null)
				{
					GetMinMax(yser, true, out minz, out maxz);

					if(Chart.CustomChartType != TalmeVio.Model.SmallMultipleChart.CustomChartTypes.Combination && Chart.CustomChartType != TalmeVio.Model.SmallMultipleChart.CustomChartTypes.Bump)
					{
						if(Chart.HasZValues && Chart.HasZColors && template.MarkerStyleEx != MarkerStyleEx.Flag)
						{
							// if the series does not support points then render the z points
							GetSeriesZColors(s, ser);
						}

						// Flag markers get a size per point from the Z values, scaled between the
						// template's minimum and maximum marker sizes over the Z range.
						if(template.MarkerStyleEx == MarkerStyleEx.Flag)
						{
							variableSize = true;
							ser.markerSizes = GetMarkerSizes(minz, maxz, ser.zvalues, template);
						}

						// the client does not support this marker type and return a blank image, use the ring type instead
						if(template.MarkerStyleEx != MarkerStyleEx.None)
						{
							// Any extended marker style on a non-circle marker is drawn as a ring.
							if(s.MarkerStyle != MarkerStyle.Circle)
							{
								SetMarkersToRing(ser);
							}
						}
					}
				}

				if(SmallMultipleChart.AxisDefined(Chart.AnimationAxis))
				{
					var aser = (SmallMultipleChart.IAnimatedSeries)s;
					ser.animation = new Json.Animation
					{
						yvalues = yser == null ? null : GetBindableValues(aser),
						xvalues = xser == null ? null : aser.XValues,
						zvalues = zser == null ? null : aser.ZValues,
						tooltipvalues = aser.TooltipValues
					};
					// Per-frame marker sizes are only computed when flag sizing was set up above.
					if(variableSize && zser != null && ser.animation.zvalues != null)
					{
						ser.animation.markerSizes = new int[ser.animation.zvalues.Length][];
						for(var j = 0; j < ser.animation.zvalues.Length; j++)
						{
							ser.animation.markerSizes[j] = GetMarkerSizes(minz, maxz, ser.animation.zvalues[j], template);
						}
					}
				}

				UpdateSeries(s, ser, template);
			}

			return ser;
		}

		/// <summary>
		/// Both overloads pass the chart's blank value handling to the base conversion.
		/// </summary>
		private double?[] GetBindableValues(TalmeVio.Model.SmallMultipleChart.IYSmallMultipleSeries yser)
		{
			return GetBindableValues(yser, Chart.BlankValueHandling);
		}

		private double?[][] GetBindableValues(TalmeVio.Model.SmallMultipleChart.IAnimatedSeries animser)
		{
			return GetBindableValues(animser, Chart.BlankValueHandling);
		}

		/// <summary>
		/// The range check depends on the declaration order of SeriesChartType: every type from
		/// Column through Candlestick counts, plus FastLine, RangeColumn and RangeBar.
		/// </summary>
		private bool CanHaveBorder(TalmeVio.Model.Charting.SeriesChartType type)
		{
			if(type == SeriesChartType.FastLine ||

			   (type >= SeriesChartType.Column && type <= SeriesChartType.Candlestick) ||
			   type == SeriesChartType.RangeColumn ||
			   type == SeriesChartType.RangeBar)
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Also relies on enum order; only the types from Column through Doughnut get a back style.
		/// </summary>
		private bool CanHaveBackStyle(TalmeVio.Model.Charting.SeriesChartType type)
		{
			if(
				(type >= SeriesChartType.Column && type <= SeriesChartType.Doughnut))
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Map colours come from per-point colours when map colours or Z colours are on; map sizes
		/// are scaled from the series Y values over the Y range.
		/// </summary>
		private void SetupMapSeries(TalmeVio.Model.Charting.Series s, TalmeVio.Model.SmallMultipleChart.IYSmallMultipleSeries yser, TalmeVio.Model.Charting.SeriesTemplate template, Json.Series ser)
		{
			if(Chart.JsOptions.HasMapColors || Chart.HasZColors)
			{
				PopulatePointColours(s, ser);
			}

			if(Chart.JsOptions.HasMapSizes)
			{
				var sizeValues = ser.yvalues;
				var useZValues = false;

				GetMinMax(yser, useZValues, out var min, out var max);

				ser.markerSizes = GetMarkerSizes(min, max, sizeValues, template);
			}
		}

		/// <summary>
		/// With per-chart ranges, the limits come from the area info keyed by the series' (page,
		/// section) point. Otherwise they come from the AllAreas fields. For example, areas with Y
		/// ranges [0, 10] and [-5, 4] give -5 and 10.
		/// </summary>
		private void GetMinMax(TalmeVio.Model.SmallMultipleChart.IYSmallMultipleSeries ser, bool useZValues, out double min, out double max)
		{
			if(Chart.ZValueMinMaxPerChart)
			{
				var area = Chart.ChartAreaInfos[new Point(ser.ChartAreaPage, ser.ChartAreaSection)];

				min = useZValues ? area.ZMinimum : area.YMinimum;
				max = useZValues ? area.ZMaximum : area.YMaximum;
			}
			else
			{
				min = useZValues ? AllAreasZMin : AllAreasYMin;
				max = useZValues ? AllAreasZMax : AllAreasYMax;
			}
		}

		private void SetColourByPoint(TalmeVio.Model.Charting.Series s, Json.Series ser)
		{
			PopulatePointColours(s, ser);
		}

		/// <summary>
		/// Finishes border settings by chart type; each branch that matches returns at once, so
		/// only one applies.
		/// </summary>
		private void UpdateSeries(TalmeVio.Model.Charting.Series s, Json.Series ser, SeriesTemplate template)
		{
			if(s.ChartType == SeriesChartType.Bubble || s.ChartType == SeriesChartType.FastPoint)
			{
				// Bubble and fast point series without an extended marker copy their fill colours,
				// and per-point colours, to the border.
				if(template == null || template.MarkerStyleEx == MarkerStyleEx.None)
				{
					// the border is colored, but the chart always draws a black border
					// the black border will block out the fill color completely and the entire point will just be a black dot
					// easy solution, set the border to match the fill color
					ser.borderColor = ser.color;
					ser.borderColors = ser.colors;
					return;
				}
			}

			if(s.ChartType == SeriesChartType.BoxPlot || s.ChartType == SeriesChartType.Candlestick)
			{
				// Box plots and candlesticks always get a border width of 1 with no per-point
				// widths.
				ser.borderWidth = 1;
				ser.borderWidths = null;
				return;
			}


			if(Model.Charting.Chart.IsSeriesColumnOrBar(s.ChartType) && Chart.TurnOffBordersWhenStyleIsNone)
			{
				// When the style is None, or no border colour is set, the border width is turned off.
				if(ser.borderStyle is null || (ser.borderStyle == "None" && ser.borderStyles is null || (ser.borderColor is null && ser.borderColors is null)))
				{
					ser.borderWidth = 0;
					ser.borderWidths = null;
				}
			}
		}

		private void GetSeriesZColors(Model.Charting.Series s, Json.Series ser)
		{
			PopulatePointColours(s, ser);
		}

		private void SetMarkersToRing(Json.Series ser)
		{
			// sets the series markers to the same as a ring marker
			const int ringBorder = 1;

			// The marker colour must be copied to the borders before the next line makes it
			// transparent, or the ring would lose its colour.
			ser.markerBorderColor = ser.borderColor = ser.markerColor;
			ser.markerBorderWidth = ser.borderWidth = ringBorder;
			ser.markerColor = ser.color = ToHtml(Color.Transparent);
		}

		/// <summary>
		/// Points without a value keep size 0, the array default; other points are interpolated
		/// with the template's sizing mode between MarkerMinSize and MarkerSize.
		/// </summary>
		private int[] GetMarkerSizes(double min, double max, double?[] values, SeriesTemplate template)
		{
			int[] sizes = new int[values.Length];
			var method = template.SizingMode;
			var zeroAtMin = template.MinAtZero;
			for(var l = 0; l < values.Length; l++)
			{
				if(values[l].HasValue)
				{
					sizes[l] = SizeGenerator.Interpolate(method, zeroAtMin, min, max, values[l].Value, template.MarkerMinSize, template.MarkerSize);
				}
			}
			return sizes;
		}

		/// <summary>
		/// Missing values get the null colour, and so does a zero that lies outside [min, max];
		/// everything else is placed on the chart's value gradient. For example, with a range of 5
		/// to 20 a value of 0 gets the null colour, while with a range of -3 to 20 it gets a
		/// gradient colour.
		/// </summary>
		private string[] GetMarkerColors(double min, double max, double?[] values)
		{
			string[] colors = new string[values.Length];
			for(var l = 0; l < values.Length; l++)
			{
				Color color;
				if(!values[l].HasValue)
				{
					color = SmallMultipleChartBuilder.NullColor;
				}
				else
				{
					var val = values[l]!.Value;
					if(val == 0 && (val < min || val > max))
					{
						color = SmallMultipleChartBuilder.NullColor;
					}
					else
					{
						color = ColorGenerator.InterpolateColor(min, max, values[l].Value, Chart.ValueColorGradient);
					}
				}
				colors[l] = ToHtml(color);
			}
			return colors;
		}

		/// <summary>
		/// Note: very similar ChartRenderer
		/// </summary>
		private Json.ChartArea[] GetChartAreas()
		{
			var c = new Json.ChartArea[Chart.Chart.ChartAreas.Count];
			for(var i = 0; i < Chart.Chart.ChartAreas.Count; i++)
			{
				var area = Chart.Chart.ChartAreas[i];
				SmallMultipleChart.ParseChartAreaName(area.Name, out var page, out var section);
				var jsonArea = new Json.ChartArea
				{
					name = area.Name,
					page = page,
					section = section,
					xAxis = GetAxis(area.AxisX, Chart.Template.ChartArea.AxisX),
					yAxis = GetAxis(area.AxisY, Chart.Template.ChartArea.AxisY),
					y2Axis = GetAxis(area.AxisY2, Chart.Template.ChartArea.AxisY2)
				};

				if(Chart.CustomAreaPositions.TryGetValue(new(page, section), out var pos))
				{
					jsonArea.rect = (Json.Rectangle)pos;
				}

				// Fills the measure caption of each axis of this area.
				SmallMultipleChartRenderer.GetMeasureLabels(DataEngine, Chart, out jsonArea.yAxis.measure, out jsonArea.xAxis.measure, out jsonArea.y2Axis.measure);

				c[i] = jsonArea;
			}

			if(Chart.CustomChartType == SmallMultipleChart.CustomChartTypes.Bump)
			{
				AddBumpInfo(c);
			}

			return c;
		}

		/// <summary>
		/// For cube charts that do not use cube formats and have no label format string, the axis
		/// borrows the data's Excel number format; scale matching then runs on every axis.
		/// </summary>
		internal override ChartAxis GetAxis(Axis axis, AxisTemplate template)
		{
			var ax = base.GetAxis(axis, template);

			// If using a measure from the Mdx2Sql connection get the Excel number format
			if(Chart.DataSourceType == DataSourceTypes.Cube && !Chart.UseCubeFormats)
			{
				// if formatting man is not on, then use same format as data.
				if(template.LabelStyle.FormatString == null)
				{
					var builder = new SmallMultipleChartBuilder(Book, Chart);
					ax.formatStringExcel = builder.GetExcelNumberFormat(DataEngine, axis.Type);
				}
			}

			MatchAxis(ax, axis, template);

			return ax;
		}

		/// <summary>
		/// Runs scale matching on a fresh axis and returns only its value per pixel and interval;
		/// with no matched chart these keep whatever a fresh ChartAxis holds.
		/// </summary>
		public (double? valuePerPixel, double interval) GetMatchAxisInfo(Axis axis, AxisTemplate template)
		{
			var ax = new Json.ChartAxis();
			MatchAxis(ax, axis, template);
			return (ax.valuePerPixel, ax.interval);
		}

		/// <summary>
		/// Only runs when the template names another chart to match. If that chart exists, its
		/// scale is taken from client render info when valid, or else estimated from its model
		/// size. The tick cap at the end applies whether or not the chart was found.
		/// </summary>
		private void MatchAxis(Json.ChartAxis ax, Axis axis, AxisTemplate template)
		{
			if(template.MatchScaleTo != Guid.Empty)
			{
				var chart = Book.FindSmallMultipleChart(template.MatchScaleTo);

				if(chart != null)
				{
					ax.matchScaleTo = template.MatchScaleTo.ToString();

					// re-set the min/max values for any referenced chart
					// renderinfo may not be set when doing service-side rendering of category charts
					var isReferencedChart = chart.JsOptions.RenderInfo?.Valid == true;
					if(isReferencedChart)
					{
						// Uses the render info entry whose axis type matches this axis; none
						// leaves the values unset.
						var re = chart.JsOptions.RenderInfo.AxisInfos.FirstOrDefault(a => a.Type == axis.Type);
						if(re != null)
						{
							ax.valuePerPixel = chart.JsOptions.RenderInfo.GetValuePerPixel(re);
							ax.interval = re.Interval;
						}
					}
					else
					{
						if(chart.ChartAreaSize != SizeF.Empty)
						{
							var isBar = TalmeVio.Model.Charting.Chart.IsSeriesBar(chart.Template.ChartArea.AxisY.SeriesTemplate.Type);
							var axis1 = chart.Chart.ChartAreas[0].GetAxis(axis.Type);

							float size;
							// Bar charts lay the value axis out horizontally, so the width is
							// used; others use the height.
							if(isBar)
							{
								// Points times 4/3 gives pixels at 96 dpi, scaled by the area's
								// percentage size. For example, Height 300 with an 80% area gives
								// 320 pixels, and an axis from 0 to 160 then gives 0.5 per pixel.
								size = (float)(chart.Width * 4.0 / 3.0 * chart.ChartAreaSize.Width / 100.0);
							}
							else
							{
								size = (float)(chart.Height * 4.0 / 3.0 * chart.ChartAreaSize.Height / 100.0);
							}

							ax.valuePerPixel = ((axis1.Maximum - axis1.Minimum) / size);
							ax.interval = axis1.Interval;
						}
					}
				}

				// don't get too many ticks, don't show more than a hundred
				if(ax.max > ax.min && (ax.max - ax.min) / ax.interval > MaxTicksWhenMatching)
				{
					// For example, min 0, max 1000 and interval 1 would give 1000 ticks, so the
					// interval becomes 10.
					ax.interval = (ax.max - ax.min) / MaxTicksWhenMatching;
				}
			}
		}

		/// <summary>
		/// Replaces each area's X axis with its secondary X axis data built from the X template,
		/// forces it on, and attaches row labels. Labels are keyed by area name, with the first
		/// item giving the Y labels and the second the Y2 labels.
		/// </summary>
		private void AddBumpInfo(Json.ChartArea[] chartAreas)
		{
			// bump chart axis are below the chart area (client side can't render second axis except Hc)
			var builder = new SmallMultipleChartBuilder(Book, Chart);
			var labels = builder.GetBumpChartLabels();   // row, col

			foreach(var j in chartAreas)
			{
				var area = Chart.Chart.ChartAreas[j.name];

				// must overwrite it because of the different format settings class and the AxisTemplate doesn't support Text or HTML
				j.xAxis = GetAxis(area.AxisX2, Chart.Template.ChartArea.AxisX);
				j.xAxis.enabled = true;

				if(labels.TryGetValue(j.name, out var chartLabels))
				{
					j.bumpInfo = new()
					{
						yLabels = GetBumpLabels(chartLabels.Item1),
						y2Labels = GetBumpLabels(chartLabels.Item2),
					};
				}
			}
		}

		/// <summary>
		/// Keys are category positions, truncated to int, and values are series indexes. The list
		/// is padded with nulls up to each position, so {0: 2, 3: 0} gives [name 2, null, null,
		/// name 0].
		/// </summary>
		private string[] GetBumpLabels(Dictionary<double, int> labelsIndexes)
		{
			var list = new List<string>(labelsIndexes.Count);
			foreach(var p in labelsIndexes)
			{
				var cat = (int)p.Key;
				var msr = Chart.SeriesNames[p.Value];

				while(list.Count < cat + 1)
				{
					list.Add(null);
				}
				list[cat] = msr;
			}
			return list.ToArray();
		}

		private MemberAxis GetAxis(int index)
		{
			// Returns null when no members were retrieved, when the index is beyond the retrieved
			// axes or when that axis is null; a null RetrievedMembers makes the first test false
			// and the second true.
			if(Chart.RetrievedMembers?.Count <= index || Chart.RetrievedMembers?[index] == null)
			{
				return null;
			}

			var hmem = Chart.RetrievedMembers[index];

			var a = new MemberAxis();
			a.labels = new string[hmem.Count];
			a.members = new Member[hmem.Count][];

			for(var i = 0; i < hmem.Count; i++)
			{
				var hmems = hmem[i];

				a.labels[i] = hmems.UniqueName;
				if(Chart.DataSourceType == DataSourceTypes.Cube)
				{
					// Cube hierarchies are labelled with their caption property, and other sources
					// use the matching query column caption, keeping the unique name when no
					// column matches.
					a.labels[i] = DataEngine.GetHierProp(Chart.Report.Connection, a.labels[i], "HIERARCHY_CAPTION");
				}
				else
				{
					var col = Chart.QueryColumns.FirstOrDefault(c => c.FieldName == hmems.UniqueName);
					if(col != null)
					{
						a.labels[i] = col.Caption;
					}
				}

				var mems = new Member[hmems.Count];
				a.members[i] = mems;

				SmallMultipleChartBuilder builder = null;
				// Only members of the measures hierarchy get number formats, so a builder is
				// created just for that hierarchy.
				if(hmems.UniqueName == Chart.Report?.MeasuresHierarchyUniqueName)
					builder = new SmallMultipleChartBuilder(Book, Chart);
				for(var j = 0; j < hmems.Count; j++)
				{
					mems[j] = builder == null ? CreateMember(hmems[j]) : CreateMember(hmems[j], builder);
				}
			}
			return a;
		}

		/// <summary>
		/// Returns an empty array when there are no overlays. Overlays whose chart area cannot be
		/// resolved are skipped, and so are labels without text or a category/value position and
		/// lines missing either end point.
		/// </summary>
		private Json.Overlay[] GetOverlays()
		{
			if(Chart.Overlays.Count == 0)
			{
				return new Json.Overlay[0];
			}

			IList<string> filterUNames = null;
			if(Chart.DataSourceType == DataSourceTypes.Cube)
			{
				// Filter member names are only gathered for cube charts where at least one overlay
				// uses the filter tuple, and they are flattened across dimensions.
				if(Chart.Overlays.Any(o => o.UseFilterTuple))
				{
					var dims = new SmallMultipleChartController(DataEngine, Book, Chart).GetFilterMembers();
					filterUNames = dims.SelectMany(dim => dim, (dim, mem) => mem).ToArray();
				}
			}

			var ren = new SmallMultipleChartRenderer(DataEngine, Book, Chart);
			var res = new List<Json.Overlay>();

			foreach(var o in Chart.Overlays)
			{
				if(ren.TryGetChartArea(o, filterUNames, out var chartName))
				{
					Json.Overlay oj = null;
					if(o is SmallMultipleChart.Label l)
					{
						if(l.Text is not null && !l.Text.Value.IsNullOrEmpty() && l.Position.Category != null && l.Position.Value != null)
						{
							oj = new Json.LabelOverlay
							{
								type = "label",
								guid = l.Guid.ToString(),
								chartName = chartName,
								positionType = (int)l.Position.Type,
								text = l.Text.Value,
								format = GetFormat(l.Format),
								position = GetOverlayPosition(l.Position)
							};
						}
					}
					else if(o is SmallMultipleChart.Line ln)
					{
						if(ln.Start.Category != null && ln.Start.Value != null && ln.End.Category != null && ln.End.Value != null)
						{
							oj = new Json.LineOverlay
							{
								type = "line",
								guid = ln.Guid.ToString(),
								chartName = chartName,
								positionType = (int)ln.Start.Type,
								text = ln.Text.Value,
								textAtStart = ln.TextAttachedToStartPoint,
								format = GetFormat(ln.TextFormat),
								start = GetOverlayPosition(ln.Start),
								end = GetOverlayPosition(ln.End),
								lineColor = ToHtml(ln.LineColor),
								lineStyle = (int)ln.LineStyle,
								lineWidth = ln.LineWidth
							};
						}
					}

					if(oj != null)
					{
						oj.guid = o.Guid.ToString();

						res.Add(oj);
					}
				}
			}

			return res.ToArray();
		}

		/// <summary>
		/// Missing coordinates are sent as 0.0.
		/// </summary>
		private OverlayPosition GetOverlayPosition(SmallMultipleChart.Overlay.OverlayPosition pos)
		{
			return new OverlayPosition
			{
				type = (int)pos.Type,
				category = pos.Category?.Value ?? 0.0,
				value = pos.Value?.Value ?? 0.0,
				valuex = pos.ValueX?.Value ?? 0.0
			};
		}

		/// <summary>
		/// Reads the client's render report. Empty input or the literal "null" gives null, and so
		/// does a missing yAxis or a missing min, max or interval, even if the size was read. For
		/// example,
		/// {"size":{"width":400,"height":300},"yAxis":{"min":0,"max":100,"interval":20,"isHorizontal":false}}
		/// gives a 400x300 area and one Y axis entry.
		/// </summary>
		public static SmallMultipleChart.JavascriptChartOptions.ChartRenderInformation RenderInfoFromJson(string json)
		{
			if(json.IsNullOrEmpty() || json == "null")
			{
				return null;
			}

			dynamic info = Newtonsoft.Json.Linq.JObject.Parse(json);
			var o = new SmallMultipleChart.JavascriptChartOptions.ChartRenderInformation();

			// The size is optional; without it ChartAreaSize keeps its default.
			if(info.size != null)
			{
				o.ChartAreaSize = new SizeF((float)info.size.width, (float)info.size.height);
			}

			// assumes only one value axis
			o.AxisInfos = new();
			var yAxis = info["yAxis"];
			if(yAxis == null || yAxis.min == null || yAxis.max == null || yAxis.interval == null)
			{
				return null;
			}

			o.AxisInfos.Add(new()
			{
				Type = TalmeVio.Model.Charting.AxisName.Y,
				Horizontal = (bool)yAxis.isHorizontal,
				Minimum = (double)yAxis.min,
				Maximum = (double)yAxis.max,
				Interval = (double)yAxis.interval
			});

			return o;
		}
	}
}
