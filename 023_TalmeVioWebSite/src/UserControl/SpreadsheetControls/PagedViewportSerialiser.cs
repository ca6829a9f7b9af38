/*
 * Renders a paged viewport as an HTML div with a dashed border and an optional background. If a
 * ViewportSerialiser with a viewport has been assigned, it resizes that viewport to fill the frame
 * and nests it inside the div. Image and label overlays are then layered on top, each placed by
 * its alignment and margins. Render changes the shared viewport's Width and Height in place. The
 * finished div is added to Controls before base.Render writes it out.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using TalmeVio.Model;
using static TalmeVio.Model.Borders;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Site.UserControl.DashboardControls;

namespace TalmeVio.Web.Site.UserControl.SpreadsheetControls
{
    public class PagedViewportSerialiser : FloatingObjectSerialiser
    {
        private readonly WebPagedViewport _pagedviewport;

        protected override IFloatingWebObject FloatingObject
        {
            get { return _pagedviewport; }
        }

        /// <summary>
        /// The setter is internal, so the owner assigns this after construction. If it is still
        /// null at Render time, only the frame and the overlays are output.
        /// </summary>
        public ViewportSerialiser ViewportSerialiser { get; internal set; }

        public Viewport ActiveViewport
        {
            get { return ViewportSerialiser.m_Viewport; }
        }

        public PagedViewportSerialiser(WebBook book, int zoom, WebPagedViewport pagedviewport)
            : base(book, zoom)
        {
            _pagedviewport = pagedviewport;
        }

        protected override void Render(HtmlTextWriter writer)
        {
            var div = new HtmlGenericControl("div");
            div.Attributes["class"] = "xl3-ViewportPaged";
            ViewportSerialiser.SetBorder(div, _pagedviewport.BorderColor, _pagedviewport.BorderWidth, _pagedviewport.BorderRadius, BorderStyles.Dashed);

            // Color.Empty means no colour was chosen, so no background-color style is written.
            if (_pagedviewport.BackColor != Color.Empty)
            {
                div.Style["background-color"] = System.Drawing.ColorTranslator.ToHtml(_pagedviewport.BackColor);
            }

            if (ViewportSerialiser != null && ActiveViewport!=null)
            {
                // Sets RelativePosition to the viewport's own Left/Top offset within the paged
                // frame.
                ViewportSerialiser.RelativePosition = new PointF(ActiveViewport.Left, ActiveViewport.Top);
                // The width the actual viewport needs to be to fill in the display area
                // (BorderWidth==0? 1 : *2) is because the border is drawn inside the bounding box of the element
                // but the viewport is always 1px wide 
                var maxBorderWidth = _pagedviewport.BorderWidth == 0? 1 : _pagedviewport.BorderWidth * 2;
                // Example: a frame 400 wide, with Left 10 and BorderWidth 2, gives maxBorderWidth
                // 4 and a width of 400-10-4 = 386. With BorderWidth 0 the width would be 389.
                ActiveViewport.Width = _pagedviewport.Width - ActiveViewport.Left- maxBorderWidth;
                ActiveViewport.Height = _pagedviewport.Height - ActiveViewport.Top - maxBorderWidth;
                div.Controls.Add(ViewportSerialiser);
            }

            // Overlays are appended after the nested viewport, so they follow it in the div's
            // child order.
            AddOverlays(div);

            AddPositionAttributes(div);
            // The div must be in Controls before base.Render, which writes out the child controls.
            Controls.Add(div);
            base.Render(writer);
        }

        private void AddOverlays(HtmlContainerControl div)
        {
            for (int i = 0; i < _pagedviewport.Overlays.Count; i++)
            {
                var overlay = _pagedviewport.Overlays[i];
                HtmlControl c = null;
                if (overlay.IsImage)
                {
                    string imageData = null;
                    // The range bitmap is used only when the overlay is an image range and
                    // ImageRange exists and is valid. Otherwise the static Image is used.
                    Image img = overlay.IsImageRange && (overlay.ImageRange?.IsValid ?? false) ? overlay.ImageRange.GetBitmap() : overlay.Image;
                    if (img != null)
                    {
                        using (var memoryStream = new MemoryStream())
                        {
                            img.Save(memoryStream, ImageFormat.Png);
                            // The image is encoded as PNG bytes, then as base64, and placed in a
                            // data URI on the img element.
                            imageData = Convert.ToBase64String(memoryStream.ToArray());
                        }
                    }
                    c = new HtmlImage { Src = "data:image/png;base64," + imageData };
                }
                else
                {
                    var d = new HtmlGenericControl("div");
                    // A text overlay is rendered by a DashboardLabelSerialiser wrapped in its own
                    // div.
                    var label = new DashboardLabelSerialiser(Book, Zoom, overlay.Label);
                    d.Controls.Add(label);
                    c = d;
                }

                if (c != null)
                {
                    c.Attributes["class"] = "xl3-ViewportOverlay";
                    c.Style["width"] = ToPx(overlay.Width);
                    c.Style["height"] = ToPx(overlay.Height);

                    string t = overlay.Tooltip?.Value;
                    if (!t.IsNullOrEmpty())
                    {
                        c.Attributes["title"] = t;
                    }
                    
                    // Only overlays with an action or outputs are tagged. The tags are the paged
                    // viewport's Guid and the overlay's index i in Overlays, which tie the element
                    // back to its overlay.
                    if (overlay.Action != PagedViewportOverlayAction.None || overlay.Outputs.Count > 0)
                    {
                        c.Attributes["pvpguid"] = _pagedviewport.Guid.ToString();
                        c.Attributes["pvpolidx"] = i.ToString();
                    }

                    switch (overlay.HAlignment)
                    {
                        case PagedViewportOverlayHorizontalAlignment.Left:
                            c.Style["left"] = ToPx(overlay.LeftMargin);
                            break;
                        case PagedViewportOverlayHorizontalAlignment.Center:
                            // Center alignment adds half the leftover width to LeftMargin.
                            // Example: a frame 400 wide and an overlay 100 wide with margin 0 give
                            // left 150. Right alignment uses the CSS right property, so LeftMargin
                            // is ignored there.
                            c.Style["left"] = ToPx(overlay.LeftMargin + (_pagedviewport.Width - overlay.Width) / 2.0);
                            break;
                        case PagedViewportOverlayHorizontalAlignment.Right:
                            c.Style["right"] = ToPx(overlay.RightMargin);
                            break;
                    }

                    switch (overlay.VAlignment)
                    {
                        case PagedViewportOverlayVerticalAlignment.Top:
                            c.Style["top"] = ToPx(overlay.TopMargin);
                            break;
                        case PagedViewportOverlayVerticalAlignment.Center:
                            // Vertical centring follows the same rule: TopMargin plus half of
                            // (frame height - overlay height). Bottom alignment sets only the CSS
                            // bottom property from BottomMargin.
                            c.Style["top"] = ToPx(overlay.TopMargin + (_pagedviewport.Height - overlay.Height) / 2.0);
                            break;
                        case PagedViewportOverlayVerticalAlignment.Bottom:
                            c.Style["bottom"] = ToPx(overlay.BottomMargin);
                            break;
                    }
                    div.Controls.Add(c);
                }
            }
        }
    }
}
