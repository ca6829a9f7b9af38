/*
 * Writes a floating spreadsheet control's client-side event handlers as HTML attributes.
 * Subclasses supply Control, and the overloads for WebControl and HtmlControl both pass their
 * attribute collection to the AttributeCollection overload.
 */
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.WebControls;
using TalmeVio.Model;
using TalmeVio.Web.Mvc;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Site.WebControls;

namespace TalmeVio.Web.Site.UserControl.SpreadsheetControls
{
    public abstract class ExportedExcelControlSerialiser : FloatingObjectSerialiser
    {
        public ExportedExcelControlSerialiser(WebBook Book, int Zoom)
            : base(Book, Zoom)
        { }

        protected abstract TalmeVio.Web.Mvc.Model.ExportedExcelControl Control { get; }

        protected void AddControlAttributes(WebControl ctrl)
        {
            AddControlAttributes(ctrl.Attributes);
        }

        protected void AddControlAttributes(System.Web.UI.HtmlControls.HtmlControl ctrl)
        {
            AddControlAttributes(ctrl.Attributes);
        }

        /// <summary>
        /// Each client event key becomes an attribute name and overwrites any attribute already set
        /// under that name; nothing is written when HasClientEvents is false.
        /// </summary>
        protected void AddControlAttributes(AttributeCollection attrs)
        {
            if (Control.HasClientEvents)
                foreach (KeyValuePair<string, string> clientEvent in Control.ClientEvents)
                    attrs[clientEvent.Key] = clientEvent.Value;
        }
    }
}
