/*
 * Serves one chart cell of an open workbook as an uncached PNG. The workbook GUID, chart name, row
 * and column come from the query string. The workbook is looked up first in the session's
 * OpenWorkbooks, then in application state, and its function runtime writes the image straight to
 * the response. Any exception is logged and a small "Charting Error" image is returned instead.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using TalmeVio.Web;
using TalmeVio.Web.Site;
using System.Drawing;
using System.Drawing.Imaging;
using TalmeVio.Web.Site.WebControls;
using TalmeVio.Web.Site.MvcShim;

namespace SolreNix.WebForm {
    public partial class MicrochartRenderer : TalmeVio.Web.Site.WebControls.Page {
        protected void Page_Load(object sender, EventArgs e) {
            try {
                // Setup date so expiry works OK (for older IEs)
                Response.ExpiresAbsolute = System.DateTime.Now.Subtract(new System.TimeSpan(1, 0, 0, 0));
                // Together with the absolute expiry set a day in the past, these settings make
                // every request fetch a fresh image.
                Response.Expires = 0;
                Response.CacheControl = "no-cache";

                Guid workbookID = new Guid(Request.QueryString["guid"]);
                string chartName = Request.QueryString["s"];
                int row = Convert.ToInt32(Request.QueryString["r"]);
                int col = Convert.ToInt32(Request.QueryString["c"]);

                Response.ContentType = "image/png";

                MvcWorkbook wf;
                // If this is dragging and dropping into Excel please read from cache
                if (!this.OpenWorkbooks.TryGetValue(workbookID, out wf)) {
                    // Fallback lookup: application state holds a dictionary under the GUID's
                    // string form. A hit is copied into OpenWorkbooks so later requests find it
                    // directly.
                    var unqWorkbooks = (DisposableObjectDictionary<MvcWorkbook>) this.Application[workbookID.ToString()];
                    if (unqWorkbooks != null && unqWorkbooks.TryGetValue(workbookID, out wf)) {
                        this.OpenWorkbooks[workbookID] = wf;
                    }
                }
                // If neither lookup found the workbook, wf is null, this call throws and the catch
                // below handles it. Column is passed before row.
                wf.Book.FuncRuntime.RenderImage(chartName, col, row, Response.OutputStream, ImageFormat.Png);
            }
            catch (Exception ex) {
                // Used when using old function
                new LoggedException(ex).LogException();

                // Any failure, including a malformed guid, produces a 100 by 20 pixel white image
                // with black text.
                using (Bitmap bmp = new Bitmap(100, 20))
                using (Font font = new Font("Arial", 8)) {
                    using (SolidBrush brush = new SolidBrush(System.Drawing.Color.Black)) {
                        using (Graphics g = System.Drawing.Graphics.FromImage(bmp)) {
                            g.Clear(System.Drawing.Color.White);
                            g.DrawString("Charting Error", font, brush, new PointF(2, 2));
                        }
                    }

                    using (System.IO.MemoryStream memStream = new System.IO.MemoryStream()) {
                        bmp.Save(memStream, ImageFormat.Png);
                        memStream.WriteTo(this.Response.OutputStream);
                    }
                }
            }
        }
    }
}
