/*
 * Base renderer for PowerBI display objects. It emits one positioned div per object, tagged with
 * the object's Guid, a pbitype value and CSS classes. Subclasses supply only the extra class and
 * type name.
 */
using System;

using System.Web.UI;
using System.Web.UI.HtmlControls;

using TalmeVio.Web.Mvc;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Mvc.Model.PowerBI;

namespace TalmeVio.Web.Site.UserControl.PowerBI
{
    public abstract class DisplayObjectSerialiser<T> : TalmeVio.Web.Site.UserControl.SpreadsheetControls.FloatingObjectSerialiser where T : TalmeVio.Model.PowerBI.DisplayObject, IFloatingWebObject, IDisplayObject
    {
        protected T _displayObject;

        public DisplayObjectSerialiser(WebBook Book, int Zoom, T dispObj) : base(Book, Zoom) { _displayObject = dispObj; }

        protected override IFloatingWebObject FloatingObject { get { return _displayObject; } }
        abstract protected string DivCssClass { get; }
        abstract protected string PowerBIType { get; }

        protected override void Render(HtmlTextWriter writer)
        {
            HtmlGenericControl reportDiv = new HtmlGenericControl("div");
            reportDiv.Attributes["guid"] = _displayObject.Guid.ToString();
            reportDiv.Attributes["pbitype"] = PowerBIType;
            
            // The shared classes come first and the subclass's class is appended after a space.
            reportDiv.Attributes["class"] = "borderbox xl3-powerbi-displayobject " + DivCssClass;

            // The positioning itself comes from FloatingObjectSerialiser, using the object that
            // FloatingObject returns.
            AddPositionAttributes(reportDiv);

            Controls.Add(reportDiv);

            base.Render(writer);
        }
    }
}
