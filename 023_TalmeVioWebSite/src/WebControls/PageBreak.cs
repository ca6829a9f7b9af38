/*
 * Renders an empty div styled with page-break-after:always, forcing a print page break after its
 * position.
 */
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

using DE = TalmeVio.Data.DataEngine;
using TalmeVio.Data;


using TalmeVio.Model;


namespace TalmeVio.Web.Site.WebControls
{
    public class PageBreak : Control 
    {
        protected override void Render(HtmlTextWriter writer)
        {
            writer.WriteLine("<div class=\"PageBreak\" style=\"page-break-after:always;\">&nbsp;</div>");
        }
    }
}
