/*
 * Builds a databar PNG from query-string settings. Page_Load reads the colours (OLE colour
 * integers), the size and the axis position into fields. The Render override runs later in the
 * page life cycle, so those fields are already set, and it replaces the normal HTML output with
 * the image drawn by DatabarSerialiser.Render.
 */
using System;
using System.Drawing;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using TalmeVio.Web.Site.WebControls;
using TalmeVio.Web.Site.UserControl.SpreadsheetControls;

namespace SolreNix.WebForm {
    public partial class Databar : System.Web.UI.Page {
        protected void Page_Load(object sender, EventArgs e) {
            this.color = Convert.ToInt32(Request.QueryString["c"]);
            this.width = Convert.ToInt32(Request.QueryString["w"]);
            this.height = Convert.ToInt32(Request.QueryString["h"]);
            // Only the first character of "ap" is kept, and a missing or empty value throws here.
            this.axisPos = this.Request.QueryString["ap"][0];
            this.axisColor = Convert.ToInt32(Request.QueryString["ac"]);
            this.borderColor = Convert.ToInt32(Request.QueryString["bc"]);

            Response.ContentType = "image/png";
        }

        protected override void Render(HtmlTextWriter writer) {
            using (Bitmap bmp = DatabarSerialiser.Render(ColorTranslator.FromOle(this.color), ColorTranslator.FromOle(this.borderColor), ColorTranslator.FromOle(this.axisColor), false, false, this.axisPos, this.width, this.height)) {
                using (System.IO.MemoryStream ms = new System.IO.MemoryStream()) {
                    // PNG encoding needs a seekable stream, so the bitmap is buffered in memory
                    // first and then copied to the response.
                    bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                    ms.WriteTo(Response.OutputStream);
                }
            }
        }

        private int color;
        private int width;
        private int height;
        private char axisPos;
        private int axisColor;
        private int borderColor;
    }
}
