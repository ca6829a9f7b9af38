using System;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using TalmeVio.Extensions;
using TalmeVio.Model;
using TalmeVio.Web.Mvc.Model;

namespace TalmeVio.Web.Site.UserControl.SpreadsheetControls
{
    /// <summary>
    /// Renders an empty, clipped div placeholder for a map, whose id is the map guid without its
    /// dashes.
    /// </summary>
    public class MapSerialiser : FloatingObjectSerialiser
    {
        private TalmeVio.Web.Mvc.Model.Map m_Map;

        private string m_SheetName;
        private int m_MapIndex;

        public MapSerialiser(WebBook Book, int Zoom, TalmeVio.Web.Mvc.Model.Map Map, string SheetName, int MapIndex)
            : base(Book, Zoom)
        {
            // The constructor throws when the licence does not allow maps, so no map serialiser
            // can exist without that permission.
            if (!TalmeVio.Web.Licensing.LicenseCheck.CanMap)
            {
                throw new Exception("Maps not enabled.");
            }

            m_Map = Map;

            m_SheetName = SheetName;
            m_MapIndex = MapIndex;
            // The book DPI is passed to the map when the serialiser is built, before any rendering
            // happens.
            m_Map.SetDpi((float)Book.WindowInfo.Dpi);
        }

        protected override IFloatingWebObject FloatingObject
        {
            get { return m_Map; }
        }

        public string BaseUrl { get; set; }

        protected override void Render(System.Web.UI.HtmlTextWriter writer)
        {
            HtmlGenericControl container = new HtmlGenericControl("div");
            container.Attributes["id"] = m_Map.Guid.ToString().Replace("-", "");
            container.Attributes["class"] = "xl3-smallmultiplemap borderbox";

            AddPositionAttributes(container);

            container.Style[HtmlTextWriterStyle.Overflow] = "hidden";

            // The border is added only when a border colour is set, and it is drawn one pixel
            // wide.
            if (m_Map.BorderColor != System.Drawing.Color.Empty)
            {
                container.Style["border"] = "1px solid " + System.Drawing.ColorTranslator.ToHtml(m_Map.BorderColor);
            }

            Controls.Add(container);

            base.Render(writer);
        }

        public override int WidthAdjustment
        {
            get
            {
                return 1; //Need it by one to stop grid lines going over the image. Or Excel does some rounding weirdness on image placement.
            }
        }

        public override int HeightAdjustment
        {
            get
            {
                return 1; //Need it by one to stop grid lines going over the image. Or Excel does some rounding weirdness on image placement.
            }
        }
    }

}
