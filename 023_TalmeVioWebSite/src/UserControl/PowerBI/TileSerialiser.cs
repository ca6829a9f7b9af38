/*
 * Specialises DisplayObjectSerialiser for PowerBI tiles, which render as a div with class
 * xl3-powerbi-tile and pbitype "tile".
 */
using System.Web.UI;
using System.Web.UI.HtmlControls;

using TalmeVio.Web.Mvc;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Mvc.Model.PowerBI;

namespace TalmeVio.Web.Site.UserControl.PowerBI
{
    public class TileSerialiser : DisplayObjectSerialiser<Tile>
    {
        public TileSerialiser(WebBook Book, int Zoom, Tile dispObj) : base(Book, Zoom, dispObj) { }
        protected override string DivCssClass { get { return "xl3-powerbi-tile"; } }
        protected override string PowerBIType { get { return "tile"; } }
    }
}
