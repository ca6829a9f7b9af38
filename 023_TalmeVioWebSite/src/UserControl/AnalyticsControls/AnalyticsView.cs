/*
 * Turns the active sheet's layout of an analytics book into nested HTML divs, with one leaf
 * control per panel, and gathers the matching client script as JSON. Render walks the layout tree:
 * AddLayoutControls emits one div per panel and AddControl either recurses into a nested layout or
 * asks GetControlImpl for a leaf control. GetControlImpl builds grids, small multiple charts and
 * treemaps, and throws for any other kind. The grid and small multiple serialisers share one
 * SpreadsheetViewState. RenderParts produces the HTML first and the JSON second, after the script
 * has been given the language.
 */
using System;
using System.Globalization;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using TalmeVio;
using TalmeVio.Controller;
using TalmeVio.Model;
using TalmeVio.Model.Analytics;
using TalmeVio.Model.Freestyle;
using TalmeVio.Model.PowerBI;
using TalmeVio.View;
using TalmeVio.Web.Core;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Mvc.View;
using TalmeVio.Web.Site.UserControl.SpreadsheetControls;
using TalmeVio.Web.Site.WebControls;

namespace TalmeVio.Web.Site.UserControl.AnalyticsControls
{
    public class AnalyticsView : Site.WebControls.UserControl
    {

        /// <summary>
        /// Produces the JSON half of RenderParts. It is created in the constructor because the
        /// MvcBook and WriteSlicers accessors forward to it.
        /// </summary>
        ScriptSerialiser script;
        /// <summary>
        /// One view state instance is shared by every grid and small multiple chart serialiser that
        /// this view creates.
        /// </summary>
        SpreadsheetViewState m_ssvState;
        public AnalyticsMvcBook _mvcbook;

        public AnalyticsMvcBook MvcBook
        {
            get { return _mvcbook; }
            // Setting the book also hands it to the script serialiser, so both work from the same
            // book.
            set
            {
                _mvcbook = value;
                script.MvcBook = _mvcbook;
            }

        }

        public string BaseUrl { get; set; }

        public AnalyticsView()
        {
            m_ssvState = new SpreadsheetViewState();
            script = new ScriptSerialiser();
            script.EnableViewState = false;
            
        }

        public bool WriteSlicers
        {
            get { return script.WriteSlicers; }
            set { script.WriteSlicers = value; }
        }

        protected override void Render(HtmlTextWriter writer)
        {
            // The layout controls are built here at render time rather than earlier, so they
            // reflect the book's active sheet as it is when rendered.
            this.EnableViewState = false;

            var lo = ((Model.Analytics.Book)MvcBook.Book).ActiveSheet.Layout;
            // Expects the book behind MvcBook to be an analytics book. Any other type makes the
            // cast throw.
            AddLayoutControls(lo,Controls);

            base.Render(writer);
        }

        private void AddLayoutControls(Model.Analytics.Layout lo, ControlCollection controls)
        {
            // A single panel fills its whole container. Layout types other than the two handled
            // here add no controls.
            if (lo is SinglePanelLayout)
            {
                var spLo = (SinglePanelLayout)lo;
                var pnl = GetPanel(spLo.Panel);
                pnl.Style["width"] = pnl.Style["height"] = "100%";

                AddControl(spLo.Panel, 0, pnl.Controls);

                controls.Add(pnl);
            }
            else if (lo is SplitPanelLayout)
            {
                // Each panel's Percentage sets its share of the split direction, and the other
                // dimension stays at 100%.
                var sLo = (SplitPanelLayout)lo;
                float totalSize = 0;

                for (int i=0; i < sLo.Panels.Count; i++ )
                {
                    var panel = (LayoutPanelWithSize)sLo.Panels[i];

                    var pnl = GetPanel(panel, sLo.SplitOrientation);
                    float size = panel.Percentage;
                    if (sLo.SplitOrientation == Directions.Vertical)
                    {
                        pnl.Style["width"] = "100%";
                        // A vertical split stacks panels top to bottom. A Percentage of 33.333 is
                        // written as "33.33%", and the invariant culture keeps the decimal point a
                        // dot.
                        pnl.Style["height"] = size.ToString("0.00", CultureInfo.InvariantCulture) + "%";
                    }
                    else
                    {
                        // Any other orientation places the panels side by side. Floating each one
                        // left lets their percentage widths sit on one row.
                        pnl.Style["width"] = size.ToString("0.00", CultureInfo.InvariantCulture) + "%";
                        pnl.Style["height"] = "100%";
                        pnl.Style["float"] = "left";
                    }

                    
                    

                    // The panel's position in the split is passed as the index. A single panel
                    // always gets 0.
                    AddControl(panel, i, pnl.Controls);

                    controls.Add(pnl);

                    totalSize += size;
                }
                
            }
        }

        private HtmlGenericControl GetPanel(LayoutPanel pnl)
        {
            var div = new HtmlGenericControl("div") { EnableViewState = false };
            div.Attributes.Add("class", "xl3-ab-pnl");
            // Tags the div with the Guid of the panel's control so that client code can find which
            // object the panel holds.
            div.Attributes.Add("panel", pnl.Control.Guid.ToString());
            return div;
        }
        private HtmlGenericControl GetPanel(LayoutPanel pnl, Directions orientation)
        {
            var hgc = GetPanel(pnl);
            // Writes the orientation as its numeric enum value.
            hgc.Attributes["orient"] = ((int)orientation).ToString();
            return hgc;
        }
        private void AddControl(LayoutPanel pnl, int index, ControlCollection controls)
        {
            var pnlCtrl = pnl.Control;
            // A panel may hold another layout. Its panels are then added inside this panel's div,
            // which nests the split.
            if (pnlCtrl is Model.Analytics.Layout)
            {
                AddLayoutControls((Model.Analytics.Layout)pnlCtrl, controls);
                return;
            }

            var ctrl = GetControlImpl(pnlCtrl, index);

            ctrl.EnableViewState = false;

            controls.Add(ctrl);
        }

        private Control GetControlImpl(IGuidObject pnlCtrl, int index)
        {
            if (pnlCtrl == null)
            {
                // An empty panel shows a placeholder div instead of failing.
                return new HtmlGenericControl("div") { InnerText = "no control :(" };
            }

            var sheetname = Model.Analytics.Book.GetSheetName(pnlCtrl);
            
            // Only the grid, small multiple chart and treemap handlers are supplied. Every other
            // slot is null.
            var ctrl = pnlCtrl.ForControl(grd => CreateGridView(grd, sheetname, index),
                                              null,
                                              null,
                                              smc => CreateSmallMultipleChartView(smc, sheetname, index),
                                              trm => CreateTreemapView(trm, sheetname, index),
                                              null,
                                              null,
                                              null,
                                              null,
                                              null,
                                              null,
                                              null,
                                              null,
                                              null,
                                              null,
                                              null);

            // A control kind with no handler yields null and is rejected here.
            if (ctrl == null)
            {
                throw new NotSupportedException();
            }

            return ctrl;
        }

        private Control CreateSmallMultipleChartView(Model.SmallMultipleChart smallMultipleChart, string sheetname, int index)
        {
            ((AnalyticsbookController)MvcBook.Controller).ClearHighlights(smallMultipleChart);
            // Highlights on the chart are cleared through the controller before the serialiser is
            // created.
            return new SmallMultipleSerialiser(MvcBook.Book, 100, (TalmeVio.Web.Mvc.Model.SmallMultipleChart)smallMultipleChart, sheetname, 0, m_ssvState)
                {
                    BaseUrl=BaseUrl
                };
        }
        private Control CreateTreemapView(Model.Treemap treemap, string sheetname, int index)
        {
            return new TalmeVio.Web.Site.UserControl.SpreadsheetControls.TreemapSerialiser(MvcBook.Book, 100, (TalmeVio.Web.Mvc.Model.Treemap)treemap, sheetname, 0);
        }


        private Control CreateGridView(Model.Grid grid, string sheetname, int index)
        {
            // The grid is looked up by sheet name on the web book's workbook, and its window
            // settings are changed below.
            var worksheet = MvcBook.Book.WebBook.Workbook.Worksheets[sheetname];

            var mvcGrid = grid;
            var viewport = new ViewportSerialiser(MvcBook.Book.WebBook, 100, m_ssvState, WebRendererWS.DefaultCssCellPadding)
            {
                RenderMode = TalmeVio.Web.Browser.RenderModes.Standards,
                WriteInteractiveElements=false,
                AllowHtmlColon = true
            };


            var fullDataOrigin = mvcGrid.LastSerialiseInfo.DataOuterArea;

            
            // Renders only the data area from the grid's last serialisation. Right and Bottom are
            // exclusive, so a rectangle with Y=2 and Height=5 has Bottom 7 and covers rows 2 to 6.
            viewport.Range = worksheet.Cells[mvcGrid.LastSerialiseInfo.DataOuterArea.Y, mvcGrid.LastSerialiseInfo.DataOuterArea.X, mvcGrid.LastSerialiseInfo.DataOuterArea.Bottom - 1,
                               mvcGrid.LastSerialiseInfo.DataOuterArea.Right - 1];
            var freeze = mvcGrid.GetDataOrigin();
            // A non-zero data origin becomes frozen panes on the worksheet. The origin's X gives
            // the frozen column count and its Y the frozen row count.
            if (freeze != System.Drawing.Point.Empty)
            {
                worksheet.WindowInfo.SplitColumns = freeze.X;
                worksheet.WindowInfo.SplitRows = freeze.Y;
                worksheet.WindowInfo.FreezePanes = true;
            }


            viewport.SupressContainerDiv = true;
            viewport.CanFreezePanes = true;
            viewport.CanDisplayGroupings = false;

            return viewport;
        }

		public void RenderParts(bool WriteBookLevelScript, out string html, out object json)
		{
			// The HTML is built first. The language is then set on the script serialiser before it
			// generates the JSON.
			html = this.ToHtml(2000);
			script.SetLangID(LangID);
			json = script.GenerateJson();
		}
    }
}
