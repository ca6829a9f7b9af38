/*
 * Renders a dashboard sheet as absolutely positioned, optionally bordered and rotated item divs,
 * alongside the script and CSS serialisers it owns. The layout target is chosen from the pixel
 * size as a diagonal in DPI units plus a landscape flag, and DashboardBuilder turns each item's
 * config for that target into a rectangle in points. ResizeControls uses those rectangles to
 * shrink floating objects to fit their slots, and RedrawResizedControls then redraws the charts
 * and treemaps. Item serialisers come from a lazily created ControlFactory, apart from labels,
 * which are handled here. Width, Height, Zoom, BaseUrl and DataEngine need to be set before
 * anything positions or creates items, because the factory and the builder capture them once.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using TalmeVio;
using TalmeVio.Controller;
using TalmeVio.Model;
using TalmeVio.Model.Freestyle;
using TalmeVio.Model.PowerBI;
using TalmeVio.Model.Widgets;
using TalmeVio.Resources;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Mvc.View;
using TalmeVio.Web.Site.UserControl.SpreadsheetControls;
using TalmeVio.Web.Site.WebControls;
using TalmeVio.View;

namespace TalmeVio.Web.Site.UserControl.DashboardControls
{
    public class DashboardSerialiser : SheetSerialiserBase, IWorkbookPartSource
	{
		/// <summary>
		/// Extra shrink, in the floating objects' own units, applied to each floating object when
		/// the book is an iApp.
		/// </summary>
		private int _iAppOffset = 4;

		public WebSheet Sheet { get; set; }

        public double Width { get; set; }
        public double Height { get; set; }


        public double WidthInPoints
        {
            // Width is in pixels. With a PointToPixelRatio of 1.333, a width of 800 gives 600
            // points.
            get { return Width / Book.WindowInfo.PointToPixelRatio;}
        }
        public double HeightInPoints
        {
            get { return Height / Book.WindowInfo.PointToPixelRatio; }
        }

        private string m_BaseUrl;
        public string BaseUrl
        {
            get { return m_BaseUrl; }
            // The URL is pushed to the style and script serialisers as well, so that all three
            // agree.
            set { m_BaseUrl = value; styles.BaseUrl = value; script.BaseUrl = value; }
        }
        public int Zoom { get; set; }

        SpreadsheetViewState m_ssvState;

        /// <summary>
        /// Stored on the script serialiser, so the script and the control factory share one data
        /// engine.
        /// </summary>
        public override TalmeVio.Data.DataEngine DataEngine { get { return script.DataEngine; } set { script.DataEngine = value; } }
        ControlFactory _controlFactory;
        private ControlFactory ControlFactory { get
        {
            // Created on first use with the current DataEngine, Book, Sheet, Zoom, BaseUrl and
            // view state. Values assigned to these afterwards are not passed to it again.
            if (_controlFactory == null)
            {
                _controlFactory = new ControlFactory(DataEngine, Book,Sheet, Zoom, BaseUrl, m_ssvState);
            }
            return _controlFactory;
        }}

        private DashboardBuilder _builder;

        public bool IsLandscape
        {
            // A square surface counts as portrait.
            get { return Width > Height; }
        }

        public double DiagonalSize
        {
            get
            {
                // Pixel diagonal divided by the client DPI. A 1920×1080 surface at 96 DPI gives
                // √4852800 ≈ 2202.9, and 2202.9 / 96 ≈ 22.95.
                return (Math.Sqrt((Width*Width) + (Height*Height))) / ((TalmeVio.Model.Workbook)Book).ClientDpi;
            }
        }

		public ScriptSerialiser script { get; protected set; }

		public CssSerialiser styles { get; protected set; }

		public System.Web.UI.Control ctrl
		{
			get { return this; }
		}

		TalmeVio.Web.Site.UserControl.SpreadsheetControls.SpreadsheetViewState IWorkbookPartSource.ssView { get { return m_ssvState; } }

		#region IWorkbookPartSource Members

		TalmeVio.Web.Site.UserControl.SpreadsheetControls.ScriptSerialiser IWorkbookPartSource.script
		{
			get { return script; }
		}
		#endregion

		public DashboardSerialiser(MvcWorkbook mvcBook)
			: base(mvcBook)
		{
			m_ssvState = new SpreadsheetViewState();
			script = new ScriptSerialiser(mvcBook, m_ssvState);
			styles = new CssSerialiser(Book, WebRendererWS.DefaultCssCellPadding);

			script.EnableViewState = false;
			styles.EnableViewState = false;

			// Added as children in the constructor, so the script and styles render ahead of the
			// item divs that Render adds later.
			this.Controls.Add(script);
			this.Controls.Add(styles);

			// The dashboard shown is the book's active sheet at construction. Render and the
			// resize methods cast it to Worksheet.
			Sheet = Book.ActiveWebSheet;
		}

	    public void ResizeControls()
	    {
            var dashboard = (Sheet as Worksheet).Dashboard;

            // Uses the same target choice as Render, so the objects are sized for the slots they
            // will be drawn in.
            var tgt = dashboard.GetTarget(DiagonalSize, IsLandscape);
            foreach (var item in dashboard.Items)
            {
                var config = item.GetConfig(tgt.TargetID);
                if (config.Hidden == true) continue;
                var pos = GetPosition(tgt, config);
                var floating = item.ContainedObject as IFloatingWebObject;
                if (floating != null)
                {
                    double border = HasBorder(config) ? config.BorderThickness : 0;
                    floating.Left = floating.Top = 0;
                    // The object fills its slot less a border on each side and 2 pixels converted
                    // to points, and never goes below 0. For a 100-point slot with a 2-point
                    // border this gives 100 − 4 − PixelToPoint(2).
                    floating.Width = Math.Max(pos.Width - (float)(border * 2) - Book.WindowInfo.PixelToPoint(2), 0);
                    floating.Height = Math.Max(pos.Height - (float)(border * 2) - Book.WindowInfo.PixelToPoint((float)2), 0);

                    if (this.IsiApp == true)
                    {
	                    // The iApp offset is subtracted after the clamp.
	                    floating.Width -= _iAppOffset;
	                    floating.Height -= _iAppOffset;
	                }

                    if (config.ShowTitle == true)
                    {
                        // A shown title or footer takes its height from the object, plus one more
                        // border width when that title or footer draws a border.
                        floating.Height -= (float)item.Title.TitleHeight;
                        if (item.Title.ShowBorder)
                        {
                            floating.Height -= Book.WindowInfo.PixelToPoint((float)border);
                        }
                    }

                    if (config.ShowFooter == true)
                    {
                        floating.Height -= (float)item.Footer.TitleHeight;
                        if (item.Footer.ShowBorder)
                        {
                            floating.Height -= Book.WindowInfo.PixelToPoint((float)border);
                        }
                    }
                }
            }

	    }

        public void RedrawResizedControls()
        {
            (Sheet as Worksheet).Dashboard.Items
                .Select(item =>
                {
                    return item.ContainedObject;
                })
                .Where(obj =>
                {
                    // Null objects and dashboard labels are skipped. Among the rest, only small
                    // multiple charts and treemaps are redrawn, and every other kind is a no-op.
                    return IsFloatingGuidObject(obj);
                }).ForEachControl(
                    //DashboardLabel isnt IsFloatingGuidObject
                        grd => { },
                        tbl => { },
                        dsl => { },
                        smc => ControlFactory.Redraw(smc),
                        trm => ControlFactory.Redraw(trm),
                        vp => { },
                        pagedVp => { },
                        map => { },
                        pgr => { },
                        dsl => { },
                        qg => { },
                        r => { },
                        wdg => { },
                        ppbi => { },
                        bc => { },
                        fr => {}
                );

        }
        private static bool IsFloatingGuidObject(IGuidObject obj)
        {
            return
                obj != null && !(obj is DashboardLabel);
        }

        public void Redraw(IGuidObject obj)
        {
            ControlFactory.Redraw(obj);
        }
        public static bool HasBorder(DashboardItemConfig config)
        {
            // A border is drawn only when a colour is set and it is not transparent.
            return config.BorderColour != Color.Empty && !config.BorderColour.IsTransparent();
        }

        protected override void Render(HtmlTextWriter writer)
        {

            // The script is given the same size inputs that select the layout target, so the
            // client side sees the target used here.
            script.IsLandscape = IsLandscape;
            script.DiagonalSize = DiagonalSize;

            var dashboard = (Sheet as Worksheet).Dashboard;

            var tgt = dashboard.GetTarget(DiagonalSize,IsLandscape);
            foreach (var item in dashboard.Items)
            {
                var config = item.GetConfig(tgt.TargetID);
				if (config.Hidden == true) continue;
                var ctrl = CreateSerialiser(item);
                if (ctrl != null)
                {
                    var hgc = new HtmlGenericControl("div");
                    // The item's Guid goes on the wrapper div so that client code can map the div
                    // back to its item.
                    hgc.Attributes["dashitemguid"] = item.Guid.ToString();
                    hgc.Attributes["class"] = "borderbox xl3-dashitem";
                    if (HasBorder(config))
                    {
                        hgc.Style["border-style"] = @"solid";
                        // The thickness is emitted in points, formatted with the invariant
                        // culture.
                        hgc.Style["border-width"] = config.BorderThickness.ToString(CultureInfo.InvariantCulture) + "pt";
                        hgc.Style["border-color"] = ColorTranslator.ToHtml(config.BorderColour);
                    }
                    else
                    {
                        hgc.Style["border"] = "0px";
                    }
                    RectangleF pos = GetPosition(tgt, config);
                    // Positions are converted from points to whole pixels.
                    hgc.Style["left"] = Book.WindowInfo.PointToPixel(pos.Left).ToString("0") + "px";
                    hgc.Style["top"] = Book.WindowInfo.PointToPixel(pos.Top).ToString("0") + "px";
                    int orientation = GetOrientation(item);
                    if (orientation == 0)
                    {
                        hgc.Style["width"] = Book.WindowInfo.PointToPixel(pos.Width).ToString("0") + "px";
                        hgc.Style["height"] = Book.WindowInfo.PointToPixel(pos.Height).ToString("0") + "px";
                    }
                    else
                    {
                        hgc.Style["height"] = Book.WindowInfo.PointToPixel(pos.Width).ToString("0") + "px";
                        hgc.Style["width"] = Book.WindowInfo.PointToPixel(pos.Height).ToString("0") + "px";
                        // A rotated item swaps width and height, then shifts by half their
                        // difference. For a 200×50 pixel slot at 90°, the div is 50 wide and 200
                        // high, and the offset is (50 − 200) / 2 = −75, giving rotate(90deg)
                        // translate(-75px, -75px).
                        var offset = Book.WindowInfo.PointToPixel(pos.Height - pos.Width)/2 * Math.Sign(orientation);
                        hgc.Style["transform"] = "rotate(" + orientation.ToString(CultureInfo.InvariantCulture) + "deg) translate(" + offset.ToString(CultureInfo.InvariantCulture) + "px, " + offset.ToString(CultureInfo.InvariantCulture) + "px)";
                    }

                    Color backColor;
                    // Only viewports with a non-empty back colour add a background style.
                    if (TryGetBackColour(item.ContainedObject, out backColor))
                    {
                        hgc.Style["background-color"] = ColorTranslator.ToHtml(backColor);
                    }

                    float titleSize = 0;
                    if (config.ShowTitle == true)
                    {
                        titleSize = Book.WindowInfo.PointToPixel((float)item.Title.TitleHeight);
                        var titleSer = new DashboardTitleSerialiser(Book, Zoom, item.Title, config, item.Guid, false);
                        var fos = ctrl as FloatingObjectSerialiser;
                        if (fos != null)
                        {
                            // Pushes the floating object down by the title height so that it sits
                            // below the title.
                            fos.RelativePosition = new PointF(fos.RelativePosition.X, fos.RelativePosition.Y + (float)item.Title.TitleHeight);
                        }
                        hgc.Controls.Add(titleSer);
                    }

                    if (config.ShowFooter == true)
                    {
                        // When a footer is shown, its height replaces the title's height in
                        // titleSize.
                        titleSize = Book.WindowInfo.PointToPixel((float)item.Footer.TitleHeight);
                        var titleSer = new DashboardTitleSerialiser(Book, Zoom, item.Footer, config, item.Guid, true);
                        hgc.Controls.Add(titleSer);
                    }

	                ctrl.EnableViewState = false;
                    hgc.Controls.Add(ctrl);

                    if (config.DisplayZoomControls == true)
                    {
                        // titleSize sets the zoom button's vertical offset.
                        var zoomCtrl = CreateZoomControls(titleSize);
                        hgc.Controls.Add(zoomCtrl);
                    }

                    Controls.Add(hgc);
                }
            }

            // The item divs are added during Render, so they are drawn after the script and
            // styles.
            base.Render(writer);
        }

        internal RectangleF GetPosition(DashboardTarget tgt, DashboardItemConfig config)
        {
            // The builder is created once, using the first target and the point size at that time.
            // Later calls reuse it, whatever target they pass.
            if (_builder == null)
            {
                _builder = new DashboardBuilder(tgt, (float)WidthInPoints, (float)HeightInPoints);
            }
            return _builder.GetPosition(config);

        }

        bool TryGetBackColour(IGuidObject obj, out Color color)
        {
            var viewport = obj as Viewport;
            if (viewport != null)
            {
                if (viewport.BackColor.EqualsArgb(Color.Empty) == false)
                {
                    color = viewport.BackColor;
                    return true;
                }
            }

            color = Color.Empty;
            return false;
        }

        bool? _isIApp;
        protected bool IsiApp
        {
            get
            {
                if (_isIApp == null)
                {
                    // Looked up once and then cached for the serialiser's lifetime.
                    _isIApp = Book.IsiApp();
                }
                return _isIApp.Value;
            }
        }

        public Control CreateSerialiser(DashboardItem item)
        {
            return CreateSerialiser(item.ContainedObject);
        }
        public Control CreateSerialiser(IGuidObject obj)
        {
            // Returns null for a missing object or a hidden floating one, and Render then skips
            // that item.
            if (obj == null) return null;
            var floatingObj = obj as IFloatingWebObject;
            if (floatingObj != null)
            {
                if (floatingObj.Hidden == true) return null;
            }

            if (obj is DashboardLabel)
            {
                // Labels are serialised here. Every other object goes to the control factory.
                return new DashboardLabelSerialiser(Book, Zoom, obj as DashboardLabel);
            }

            return ControlFactory.CreateSerialiser(obj);
        }

        private Control CreateZoomControls(float titleSize)
        {
            var zoomButton = new HtmlButton();
            zoomButton.Attributes["class"] = "xl3-dashzoom";
            zoomButton.Attributes["title"] = TextResources.GetString("dashRibZoom");
            zoomButton.Attributes["type"] = "button";
            if (titleSize > 0)
            {
                // Places the button 1 pixel below the title or footer height passed in. With no
                // title the button keeps its CSS position.
                zoomButton.Style["top"] = (titleSize + 1).ToString("0") + "px";
            }

            var img = new HtmlImage();
            img.Attributes["class"] = "xl3-dashzoom-img";
            img.Src = Path.CombinePath("/Images/zoom_48px.png");
            zoomButton.Controls.Add(img);

            return zoomButton;
        }

        private int GetOrientation(DashboardItem item)
        {
            var lbl = item.ContainedObject as DashboardLabel;
            if( lbl != null)
            {
                // A label's orientation is read as degrees by Render. Every other item is
                // unrotated.
                return lbl.Orientation;
            }
            return 0;
        }
	}
}
