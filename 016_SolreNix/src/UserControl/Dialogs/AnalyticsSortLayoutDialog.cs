/*
 * Fills a layout dialog with a split orientation choice, a drill mode choice, chart paging fields
 * and one labelled icon per panel. Page_Load tags the two drill mode radio buttons with their
 * numeric DrillModes values. Page_PreRender then runs SetupLayout, SetupProperties and
 * SetupChartProperties, each of which reads Layout, so it must be set before pre-render.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

using TalmeVio.Data;
using TalmeVio.Model;
using TalmeVio.Model.Analytics;
using TalmeVio.Web.Site;
using TalmeVio.Web.Site.WebControls;
using DrillModes = TalmeVio.Data.ReportDefinition.DrillModes;

namespace SolreNix.UserControl.Dialogs {
	public partial class AnalyticsSortLayoutDialog : Dialog {
		protected HtmlGenericControl tabs;
		protected HtmlGenericControl chartPropsTab;
		protected HtmlGenericControl orientationDiv;
		protected HtmlImage horizbutton;
		protected HtmlInputRadioButton rdHorizontal;
		protected HtmlImage vertbutton;
		protected HtmlInputRadioButton rdVertical;
		protected HtmlGenericControl layout;
		protected HtmlInputRadioButton rdDrillInto;
		protected HtmlInputRadioButton rdDrillExpand;
		protected HtmlInputText pagemaxmembers;
		protected HtmlInputText sectionmaxmembers;
		protected HtmlInputCheckBox wrapchartareas;

		public Layout Layout { get; set; }

		protected void Page_Load(object sender, EventArgs e) {
			FixImageUrls(horizbutton, vertbutton);

			// The "dm" attribute carries the integer value of the drill mode that each radio
			// button stands for.
			rdDrillInto.Attributes["dm"] = ((int)DrillModes.Replace).ToString();
			rdDrillExpand.Attributes["dm"] = ((int)DrillModes.Expand).ToString();
		}

		protected void Page_PreRender(object sender, EventArgs e) {
			SetupLayout();
			SetupProperties();
			SetupChartProperties();
		}

		private void SetupProperties() {
			var ctrl = Layout.Controls.FirstOrDefault();
			var report = ctrl == null ? null : ctrl.GetReport();

			// Only the first control's report decides the drill mode. No control, no report, or
			// any mode other than Replace leaves Expand checked.
			if (report != null && report.DrillMode == DrillModes.Replace) {
				rdDrillInto.Checked = true;
			} else {
				rdDrillExpand.Checked = true;
			}
		}

		private void SetupChartProperties() {
			//If there is at least one grid (of any kind) then there are no properties to display.
			var grid = Layout.Controls.OfType<Grid>().FirstOrDefault();
			// Any Grid hides the chart properties tab, even when a chart is also present. Both
			// page-size fields are reset to "1".
			if (grid != null) {
				pagemaxmembers.Value = sectionmaxmembers.Value = "1";
				chartPropsTab.Style["display"] = "none";
				return;
			}

			var chart = Layout.Controls.OfType<SmallMultipleChart>().FirstOrDefault();
			// A layout with neither a grid nor a small-multiple chart gets the same "1" defaults
			// and hidden tab.
			if (chart == null) {
				pagemaxmembers.Value = sectionmaxmembers.Value = "1";
				chartPropsTab.Style["display"] = "none";
				return;
			}

			// The page and section fields take the page sizes of the first chart's column and row
			// chart-area axes.
			pagemaxmembers.Value = chart.ChartAreaColumnAxis.Paging.PageSize.ToString();
			sectionmaxmembers.Value = chart.ChartAreaRowAxis.Paging.PageSize.ToString();
			wrapchartareas.Checked = chart.WrapChartAreas;
		}

		private void SetupLayout() {
			// The orientation choice is shown only for split panel layouts; other layouts hide it.
			if (Layout is SplitPanelLayout) {
				orientationDiv.Visible = true;
				if (((SplitPanelLayout)Layout).SplitOrientation == Directions.Horizontal) {
					rdHorizontal.Checked = true;
				} else {
					rdVertical.Checked = true;
				}
			} else {
				orientationDiv.Visible = false;
			}

			var icons = new List<Tuple<int, string, string>>();
			var idx = 0;
			foreach (var panel in Layout.GetPanels()) {
				// The ForControl callbacks give a label and image file for each panel's control. A
				// small-multiple chart is labelled "Dynamic Chart" when either chart-area axis is
				// defined, and plain "Chart" otherwise. It uses the scatter icon for XY charts and
				// the line icon for all others.
				var nameicon = panel.Control.ForControl(_ => Tuple.Create("Grid", "Grid32.png"), _ => Tuple.Create("Table", "Grid32.png"),
						_ => Tuple.Create("Slicer", "Slicer32.png"),
					smc => Tuple.Create(
						SmallMultipleChart.AxisDefined(smc.ChartAreaColumnAxis) || SmallMultipleChart.AxisDefined(smc.ChartAreaRowAxis)
						? "Dynamic Chart"
						: "Chart", smc.IsXYChart ? "SmallMultScatter32.png" : "SmallMultLine32.png"),
						_ => Tuple.Create("Treemap", "Treemap32.png"));

				// idx is the panel's position in GetPanels order, counted from 0. The icon path is
				// built as ApplicationUrl + "/Images/" + file name.
				icons.Add(Tuple.Create(idx, nameicon.Item1, ApplicationUrl + "/Images/" + nameicon.Item2));
				idx++;
			}
			foreach (var ico in icons) {
				HtmlGenericControl div = new HtmlGenericControl("div");
				HtmlImage img = new HtmlImage();
				HtmlGenericControl p = new HtmlGenericControl("p");
				// Each icon div stores its panel index in an "idx" attribute, with the image
				// placed above a "label" paragraph.
				div.Attributes["idx"] = ico.Item1.ToString();
				img.Src = ico.Item3;
				p.Attributes["class"] = "label";
				p.InnerText = ico.Item2;
				div.Controls.Add(img);
				div.Controls.Add(p);
				layout.Controls.Add(div);
			}
		}
	}
}
