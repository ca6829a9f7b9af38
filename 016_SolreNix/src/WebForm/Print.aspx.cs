/*
 * Serves a printable view of an open workbook, either as a PDF download or as an HTML page of
 * spreadsheet views, chosen by the "type" query value. Page_Load first clears the caching headers
 * and picks a PDF renderer from the application setting. It then hands the "area", "imgquality"
 * and "id" query values to RenderPdf or RenderHtml. The HTML path finds the workbook by id in
 * OpenWorkbooks, can prepare the whole report, and adds one SpreadsheetView per page area to
 * form1, with page breaks between them. Failures are logged and written back to the response
 * rather than thrown on.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Extensions;
using PageBreak = TalmeVio.Web.Site.WebControls.PageBreak;
using TalmeVio.Web;
using TalmeVio.Web.Core;
using TalmeVio.Web.Site;
using TalmeVio.Web.Site.WebControls;
using SpreadsheetGear;
using TalmeVio.Web.Mvc;
using TalmeVio.Web.Mvc.View;
using static TalmeVio.Web.Browser;
using TalmeVio.Web.Site.MvcShim;

namespace SolreNix.WebForm {
    public class WorkbookPrint : IFramePage {
        protected HtmlForm form1;
        protected HtmlInputButton PrintButton;

        protected void Page_Load(object sender, EventArgs e) {
            try {
                // Clear any HTTP headers which we will not be using for
                // this aspx.
                Response.ClearHeaders();
                // Expire the printed content immediately.
                Response.ExpiresAbsolute = DateTime.Now.Subtract(new TimeSpan(1, 0, 0, 0));
                Response.Expires = 0;
                Response.CacheControl = "no-cache";

                // Determine if we should redirect the content, or provide the PDF directly
                string outputType = Request.QueryString["type"];
                string area = Request.QueryString["area"];
                string imageQuality = Request.QueryString["imgquality"];

                TalmeVio.Web.Site.PdfRenderer.PdfRenderers pdfRenderer;

                // The match ignores case, and any setting other than the three known names falls
                // back to SpreadsheetGear.
                switch (AppSettings.PdfRenderer.ToLower()) {
                    case "spreadsheetgear": pdfRenderer = TalmeVio.Web.Site.PdfRenderer.PdfRenderers.SpreadsheetGear; break;
                    case "fastpdf": pdfRenderer = TalmeVio.Web.Site.PdfRenderer.PdfRenderers.FastPdf; break;
                    case "abcpdf": pdfRenderer = TalmeVio.Web.Site.PdfRenderer.PdfRenderers.AbcPdf; break;
                    default: pdfRenderer = TalmeVio.Web.Site.PdfRenderer.PdfRenderers.SpreadsheetGear; break;
                }

                // Only the exact value "pdf" produces a download. A missing type or any other
                // value, including "PDF", renders HTML.
                switch (outputType) {
                    case "pdf":
                        RenderPdf(area, imageQuality, pdfRenderer);
                        break;
                    default:
                        RenderHtml(area, imageQuality);
                        break;
                }
            }
            catch (System.Threading.ThreadAbortException) { /*not really an exception*/ }
            catch (LoggedException ex) {
                ex.LogException();
                WriteIFrameException(ex);
            }
            catch (Exception ex) {
                new LoggedException(ex).LogException();
                WriteIFrameException(ex);
            }
        }

        /// <summary>
        /// Only the "print" quality maps to 300 DPI. Any other value, including null, returns null,
        /// and that null is assigned as the book's microchart DPI.
        /// </summary>
        private int? ImageQualityToDpi(string ImageQuality) {
            if (ImageQuality == "print") {
                return 300;
            }
            return null;
        }

        private void RenderPdf(string area, string imageQuality, TalmeVio.Web.Site.PdfRenderer.PdfRenderers pdfRenderer) {
            try {
                DateTime now = DateTime.Now;
                // The id query value must be a GUID, because new Guid throws on a missing or
                // malformed value and the catch below turns that into a logged error response. The
                // renderer also returns the report name that is used for the attachment file name.
                byte[] pdfBuffer = TalmeVio.Web.Site.PdfRenderer.RenderPdf(this, ApplicationUrl, OpenWorkbooks, now, area, imageQuality, new Guid(Request.QueryString["id"]), pdfRenderer, out string reportName);
                TalmeVio.Web.Response.WriteAttachment(Response, "application/pdf", reportName, ".pdf", pdfBuffer);
            }
            catch (System.Threading.ThreadAbortException) { /*not really an exception*/ }
            catch (Exception ex) {
                TalmeVio.Web.Site.ExceptionHandler.LogAndWriteError(ex, Response);
            }
        }

        private void RenderHtml(string Area, string ImageQuality) {
            try {
                RenderModes renderMode = RenderModes.Standards;
                string reportId = Request.QueryString["id"];
                if (String.IsNullOrEmpty(reportId)) {
                    throw new Exception("Book not found.");
                }
                // With forpdf=1 the page swaps in the workbook collection stored in application
                // state under the same id, hides the print button and skips the screen stylesheet.
                bool forPdf = Request.QueryString["forpdf"] == "1";
                if (forPdf) {
                    OpenWorkbooks = (DisposableObjectDictionary<MvcWorkbook>)Application[reportId];
                    PrintButton.Visible = false;
                    RegisterPdfCss();
                }
                else {
                    RegisterScreenCss();
                }

                // The indexer takes the same id parsed as a GUID, so a non-GUID id throws here and
                // lands in the catch.
                MvcWorkbook mvcBook = OpenWorkbooks[new Guid(reportId)];
                WebBook book = mvcBook.Book;

                book.WindowInfo.MicrochartRenderDpi = ImageQualityToDpi(ImageQuality);

                // All sheets are rendered only when the caller asks for "book" and the workbook's
                // render area type is also Book. Otherwise AllSheets stays false for
                // GetPagesToRender.
                bool AllSheets = false;
                if ((Area == "book") && (book.RenderAreaType == WebBook.RenderAreaTypes.Book)) {
                    AllSheets = true;
                    if (!forPdf) {
                        // The report is prepared only for the screen view. The forpdf path uses
                        // the book as it was found in application state.
                        PrepareReport(mvcBook);
                    }
                }
                AddControlsForPrinterFriendlyView(mvcBook, AllSheets, renderMode, forPdf);
            }
            catch (System.Exception ex) {
                TalmeVio.Web.Site.ExceptionHandler.LogAndWriteError(ex, Response);
            }
        }

        private void PrepareReport(MvcWorkbook book) {
            // A fresh renderer is bound to the book, and the event helper stays attached only
            // inside the using block while PrepareReport(true) runs.
            WebRenderer renderer = new WebRenderer(this);
            renderer.Book = book.Book;
            using (RendererEventHelper.AttachRendererEventHelper(book, renderer, this)) {
                renderer.PrepareReport(true);
            }

        }

        private void RegisterScreenCss() {
            // The block is registered under the ".PageBreak" key. On screen each page break shows
            // a dashed rule with spacing, and in print the rule and the margin are removed.
            this.Page.ClientScript.RegisterClientScriptBlock(typeof(WorkbookPrint), ".PageBreak", "<style media=\"screen\">.PageBreak{border-bottom:1px dashed silver;margin-bottom:10px}</style><style media=\"print\">.PageBreak{border-bottom:0px;margin-bottom:0px}</style>");
        }

        private void RegisterPdfCss() {
        }

        private void AddControlsForPrinterFriendlyView(MvcWorkbook mvcBook, bool AllSheets, RenderModes renderMode, bool ForPdf) {
            WebBook book = mvcBook.Book;
            List<RenderArea> pages = TalmeVio.Web.Site.PdfRenderer.GetPagesToRender(book, AllSheets, ForPdf);
            bool first = true;

            // A PageBreak goes between consecutive pages but not before the first, so three pages
            // yield view, break, view, break, view.
            foreach (RenderArea page in pages) {
                if (!first) {
                    form1.Controls.Add(new PageBreak());
                }

                TalmeVio.Web.Site.UserControl.SpreadsheetControls.SpreadsheetView ss;
                ss = new TalmeVio.Web.Site.UserControl.SpreadsheetControls.SpreadsheetView(mvcBook);
                ss.RenderMode = renderMode;
                // The page's range text is evaluated on the worksheet of the same name, so that
                // sheet must exist in the workbook.
                ss.Range = book.Workbook.Worksheets[page.Sheet.Name].EvaluateRange(page.Range);
                ss.Zoom = page.Zoom;
                ss.BaseUrl = ApplicationUrl;
                ss.SupressScript = true;
                ss.WriteInteractiveElements = true;

                ss.Style["overflow"] = "hidden";
                // Page sizes are in points and are scaled by the book's point-to-pixel ratio. For
                // example, a width of 600 at a ratio of 1.3333 gives "800px".
                ss.Style["width"] = (page.Width * book.WindowInfo.PointToPixelRatio).ToString("0") + "px";
                // The height also adds one pixel per row of the range. For example, 450 points at
                // a ratio of 1.3333 with 30 rows is 600 + 30, written as "630px".
                ss.Style["height"] = (page.Height * book.WindowInfo.PointToPixelRatio + ss.Range.RowCount).ToString("0") + "px";

                this.form1.Controls.Add(ss);
                first = false;
            }
        }
    }
}
