/*
 * Renders an annotated viewport as a div that holds a single inline PNG image.
 * AnnotatedViewSerialiser draws the viewport to PNG bytes, which are base64-encoded into a data
 * URI and sized from the base class's Size. The base class then positions the div and renders it.
 */
namespace TalmeVio.Web.Site.UserControl.SpreadsheetControls
{
    using System;
    using System.Security.Principal;
    using System.Web.UI;
    using System.Web.UI.HtmlControls;
    using TalmeVio.Model;
    using TalmeVio.View;
    using TalmeVio.Web.Mvc.Model;

    /// <summary>
    /// Serialises annotated view ports. You can 'draw' in this viewport
    /// </summary>
    public class AnnotatedViewportSerialiser : FloatingObjectSerialiser
    {
        private WebAnnotatedViewport _vp;
        private SpreadsheetViewState _ssvState;

        public AnnotatedViewportSerialiser(WebBook Book, int Zoom, WebAnnotatedViewport vp, SpreadsheetViewState ssvState) : base(Book, Zoom)
        {
            _vp = vp;
            _ssvState = ssvState;
        }

        protected override IFloatingWebObject FloatingObject => _vp;

        protected override void Render(HtmlTextWriter writer)
        {
            var div = new HtmlGenericControl("div");

            div.Attributes["guid"] = _vp.Guid.ToString();

            var avs = new AnnotatedViewSerialiser(_vp);
          
            // Passing IntPtr.Zero reverts any thread impersonation until the using block ends, so
            // the PNG is drawn under the process identity rather than the request's.
            using (WindowsIdentity.Impersonate(IntPtr.Zero))
            {
                var content = avs.RenderAsPng();

                var img = new HtmlImage();
                div.Controls.Add(img);

                img.Src = "data:image/png;base64," + Convert.ToBase64String(content);

                // The cast truncates rather than rounds, so a width of 120.9 becomes 120 pixels.
                img.Width = (int)Size.Width;
                img.Height = (int)Size.Height;
            }
            AddPositionAttributes(div);
            Controls.Add(div);
            base.Render(writer);
        }
    }
}
