/*
 * Turns a workbook, or a part of it chosen by an area string, into print-to-file output in the
 * site's temp folder, one file per printed sheet. RenderXps sets PDF cookies, prepares the report
 * and calls PrintToSpreadsheetGearXps, which picks the sheets and may narrow one sheet's print
 * area. That method then calls ExtractXps for each sheet and can add a slicer page at the start or
 * end. For each sheet, a TalmeVioPrintController rewrites that sheet's header and footer codes and
 * restores them on disposal, while the PrintPage handler counts pages and draws header and footer
 * images.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Security.Principal;
using GemBox.Presentation;
using SpreadsheetGear;
using SpreadsheetGear.Drawing.Printing;
using TalmeVio.Web.Core;
using TalmeVio.Web.Mvc;
using TalmeVio.Web.Mvc.Controller;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Mvc.View;
using TalmeVio.Web.Site.FileRenderers;

namespace TalmeVio.Web.Site
{
    public class XpsRenderer : FileRendererBase
    {
        /// <summary>
        /// Convenience overload that passes no page offset and discards the page count.
        /// </summary>
        public static string[] RenderXps(IContext context, string applicationUrl, DisposableObjectDictionary<MvcWorkbook> openWorkbooks,
            DateTime printDateTime, MvcWorkbook book, string area, string imageQuality, bool forcePrepareReport, Guid reportId, out string name)
        {
            int _;
            return RenderXps(context, applicationUrl, openWorkbooks, printDateTime, book, area, imageQuality, forcePrepareReport, reportId, out name, null, out _);
        }

        /// <summary>
        /// pageOffset shifts the page numbers printed in headers and footers, and pageCount returns
        /// the pages printed across all sheets. name falls back to "My Report" when the publication
        /// has no name.
        /// </summary>
        public static string[] RenderXps(IContext context, string applicationUrl, DisposableObjectDictionary<MvcWorkbook> openWorkbooks,
            DateTime printDateTime, MvcWorkbook book, string area, string imageQuality, bool forcePrepareReport, Guid reportId, out string name, int? pageOffset, out int pageCount)
        {
            string _url, _cookieValue;
            bool _usingKerberos;

            SetPdfCookies(context, applicationUrl, out _url, out _cookieValue, out _usingKerberos);

            string[] fileNames;

            // The object returned by PrepareReport is disposed only after printing, so every file
            // is produced while the report is prepared.
            using (PrepareReport(context, openWorkbooks, book, area, forcePrepareReport, reportId, true))
            {
                fileNames = PrintToSpreadsheetGearXps(context, book.Book, area, pageOffset, out pageCount);
            }

            name = book.Book.PublicationInfo.Name ?? "My Report";
            return fileNames;
        }

        /// <summary>
        /// area selects what is printed. "book" means allowed visible sheets, "sheets:A:B" means
        /// the named sheets, "range:addr" means one range, and any other value means the active
        /// sheet. For example, "sheets:Sales:Costs" splits into sheets, Sales and Costs, and
        /// Skip(1) leaves Sales and Costs.
        /// </summary>
        internal static string[] PrintToSpreadsheetGearXps(IContext context, WebBook book, string area, int? pageOffset, out int pageCount)
        {
            // Records every print area changed for range printing, so the finally block can put it
            // back even when printing throws.
            List<Tuple<WebSheet, string>> originalSettings = new List<Tuple<WebSheet, string>>();

            try
            {
                // The staticified state lasts for this whole block, so the sheet files and the
                // slicer file are both produced inside it.
                using (StaticifyWorkbook(context, book, false, true, false, false, true))
                {
                    var printItems = new List<WebSheet>();
                    if (area == "book")
                    {
                        foreach (var sheet in book.Worksheets)
                        {
                            // Sheets come in workbook order and must be visible and pass
                            // IsAllowableSheet.
                            if (sheet.Visible == TalmeVio.Model.Worksheet.Visibility.Visible)
                            {
                                if (WebRendererWS.IsAllowableSheet(sheet.Name))
                                {
                                    printItems.Add((WebSheet)sheet);
                                }
                            }
                        }
                    }
                    else if (area.StartsWith("sheets:"))
                    {
                        foreach (string sheetName in (area.Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries)).Skip(1))
                        {
                            // Names that match no sheet are skipped without error.
                            var sheet = book.WebSheets[sheetName];
                            if (sheet != null)
                            {
                                printItems.Add(sheet);
                            }
                        }
                    }
                    else if (area.StartsWith("range:"))
                    {
                        // The address is evaluated against the active sheet, but the sheet printed
                        // is the one that owns the resulting range, e.g. "range:A1:C10".
                        var range = book.ActiveWorksheet.EvaluateRange(area.Substring("range:".Length));
                        var sheet = (WebSheet)range.Worksheet;

                        originalSettings.Add(new Tuple<WebSheet, string>(sheet, sheet.Worksheet.PageSetup.PrintArea));

                        // Narrows the sheet's print area to the requested range; the original
                        // value recorded above is restored in finally.
                        sheet.Worksheet.PageSetup.PrintArea = range.GetAddress(true, true, true);

                        printItems.Add(sheet);
                    }
                    else
                    {
                        printItems.Add(book.ActiveWebSheet);
                    }

                    // pageCount covers only the sheet files, not the slicer page.
                    List<string> files = ExtractXps(context, book, printItems, pageOffset, out pageCount).ToList();

                    if (book.DimensionSlicers.Print)
                    {
                        string printSheet = GetWorkbookSlicersXps(context, book, printItems);

                        if (book.DimensionSlicers.PrintAddToEnd)
                        {
                            files.Add(printSheet);
                        }
                        else
                        {
                            // Inserting at index 0 puts the slicer page ahead of all sheet files.
                            files.Insert(0, printSheet);
                        }
                    }

                    return files.ToArray();
                }
            }
            finally
            {
                foreach (var item in originalSettings)
                {
                    item.Item1.Worksheet.PageSetup.PrintArea = item.Item2;
                }
            }
        }

        /// <summary>
        /// Builds the slicer presentation through FastPdfRenderer and saves it as XPS in the temp
        /// folder. It returns null when no presentation is produced.
        /// </summary>
        private static string GetWorkbookSlicersXps(IContext context, WebBook book, List<WebSheet> printItems)
        {
            var presentation = TalmeVio.Web.Site.FileRenderers.FastPdfRenderer.GetWorkbookSlicersPresentation(book, printItems);

            if (presentation != null)
            {
                // A new GUID per file keeps concurrent renders from writing to the same temp path.
                string fileName = context.Server.MapPath("~/temp/" + Guid.NewGuid() + ".xps");
                var xpsSaveOptions = new XpsSaveOptions();

                presentation.Save(fileName, xpsSaveOptions);

                return fileName;
            }

            return null;
        }
        
        /// <summary>
        /// Files follow the order of printItems, and page counts are summed; sheets printing 3 and
        /// 2 pages give pageCount 5.
        /// </summary>
        private static string[] ExtractXps(IContext context, WebBook book, List<WebSheet> printItems, int? pageOffset, out int pageCount)
        {
            List<string> files = new List<string>();

            pageCount = 0;
            foreach (var printItem in printItems)
            {
                int itemPageCount;
                files.Add(ExtractXps(context, book, printItem, pageOffset, out itemPageCount));
                pageCount += itemPageCount;
            }

            return files.ToArray();
        }

        private static string ExtractXps(IContext context, WebBook book, WebSheet worksheet, int? pageOffset, out int pageCount)
        {
            book.Calculate();

            var printdoc = new WorkbookPrintDocument(worksheet.Worksheet, SpreadsheetGear.Printing.PrintWhat.Sheet);

            book.Calculate();

            // The extension comes from PrintFormat so it matches whatever the configured driver
            // writes.
            var snapshotName = context.Server.MapPath("~/temp/" + Guid.NewGuid() + "." + PrintFormat);

            // The constructor rewrites the sheet's header and footer strings. The using block
            // makes sure Dispose writes the originals back after printing, even if Print throws.
            using (var printController = new TalmeVioPrintController(worksheet, context.Server.MapPath("~/Repository/__images__"), pageOffset))
            {
                printdoc.PrintController = printController;

                printdoc.PrintPage += printdoc_PrintPage;
                printdoc.BeginPrint += printdoc_BeginPrint;
                printdoc.QueryPageSettings += printdoc_QueryPageSettings;

                // With PrintToFile and PrintFileName set, the driver writes its output to
                // snapshotName.
                printdoc.PrinterSettings.PrinterName = PrintDriver;

                printdoc.PrinterSettings.PrintToFile = true;
                printdoc.PrinterSettings.PrintFileName = snapshotName;

                // When the setting is on, Impersonate(IntPtr.Zero) reverts to the process identity
                // for the print, and disposing the context restores the prior identity. When the
                // setting is off, the using gets null and nothing is impersonated or disposed.
                using (AppSettings.PdfUseAppPoolUserForXpsPrint ? WindowsIdentity.Impersonate(IntPtr.Zero) : null)
                {
                    printdoc.Print();
                }

                // PageCount was incremented once per page by printdoc_PrintPage during Print.
                pageCount = printController.PageCount;
                return snapshotName;
            }
        }

        /// <summary>
        /// Runs once per printed page. It acts only when the document's controller is a
        /// TalmeVioPrintController, which is where it finds the sheet, the image folder and the
        /// page counter.
        /// </summary>
        private static void printdoc_PrintPage(object sender, PrintPageEventArgs e)
        {
            var printdoc = sender as PrintDocument;

            if (printdoc != null)
            {
                var printController = printdoc.PrintController as TalmeVioPrintController;
                if (printController != null)
                {
                    printController.PageCount += 1;

                    var ws = printController.Worksheet.Worksheet;

                    // The page-setup margins are used directly as the heights of the footer and
                    // header bands on the page.
                    float leftMargin = (float)ws.PageSetup.LeftMargin;
                    float rightMargin = (float)ws.PageSetup.RightMargin;
                    float topMargin = (float)ws.PageSetup.TopMargin;
                    float bottomMargin = (float)ws.PageSetup.BottomMargin;

                    // The margin boundaries
                    RectangleF regionFooter = new RectangleF(0, e.PageBounds.Height - bottomMargin, e.PageBounds.Width, bottomMargin);
                    // With a top margin of 75, the header band spans y 0 to 75 across the full
                    // page width.
                    RectangleF regionHeader = new RectangleF(0, 0, e.PageBounds.Width, topMargin);

                    // Add the L, C and R headers and footers
                    foreach (HeaderOrFooter item in printController.Worksheet.HeadersAndFooters)
                    {
                        // Only entries with an image are drawn here, because the picture codes
                        // were stripped from the header and footer text by FixHFPicture.
                        if (!string.IsNullOrEmpty(item.Image))
                        {
                            Image image = GetImage(printController.Worksheet.Workbook as WebBook, item.Image, printController.ImagePath);
                            if (image != null)
                            {
                                RectangleF rect;

                                // The three footer positions use the bottom band, and every other
                                // position uses the top band.
                                if (item.Position == HeaderOrFooter.Positions.CenterFooter ||
                                    item.Position == HeaderOrFooter.Positions.LeftFooter ||
                                    item.Position == HeaderOrFooter.Positions.RightFooter)
                                {
                                    rect = regionFooter;
                                }
                                else
                                {
                                    rect = regionHeader;
                                }

                                PointF topLeft = new PointF(rect.X, rect.Y);
                                SizeF desiredSize = new SizeF(item.Width, item.Height);
                                // Centres the image vertically in its band. For a footer band at y
                                // 1050 with height 50 and an image of height 20, the top is 1050 +
                                // 25 - 10 = 1065.
                                float topVerticalCommon = rect.Y + (rect.Height / 2f - desiredSize.Height / 2f);

                                switch (item.Position)
                                {
                                    case HeaderOrFooter.Positions.CenterHeader:
                                    case HeaderOrFooter.Positions.CenterFooter:
                                        // Horizontal centring uses rect.Width, which works because
                                        // both bands start at x 0. With a width of 850 and an
                                        // image of 100, x is 375.
                                        topLeft = new PointF(rect.Width / 2f - desiredSize.Width / 2f, topVerticalCommon);
                                        break;
                                    case HeaderOrFooter.Positions.LeftHeader:
                                    case HeaderOrFooter.Positions.LeftFooter:
                                        // Left images are inset from the band's left edge by their
                                        // own width, so an image 100 wide starts at x 100.
                                        topLeft = new PointF(rect.X + desiredSize.Width, topVerticalCommon);
                                        break;
                                    case HeaderOrFooter.Positions.RightHeader:
                                    case HeaderOrFooter.Positions.RightFooter:
                                        // Right images end flush at the band's right edge; with a
                                        // width of 850 and an image of 100, x is 750.
                                        topLeft = new PointF(rect.Width - desiredSize.Width, topVerticalCommon);
                                        break;
                                }

                                // The image is scaled to the entry's Width and Height, whatever
                                // its pixel size.
                                e.Graphics.DrawImage(image, new RectangleF(topLeft, desiredSize));
                            }
                        }
                    }
                }
            }
        }

        private static void printdoc_QueryPageSettings(object sender, QueryPageSettingsEventArgs e)
        {
        }

        private static void printdoc_BeginPrint(object sender, PrintEventArgs e)
        {
        }

        /// <summary>
        /// Print controller that carries the sheet, image folder, page offset and running page
        /// count for the PrintPage handler. During its lifetime it also changes the sheet's six
        /// header and footer strings.
        /// </summary>
        class TalmeVioPrintController : StandardPrintController, IDisposable
        {
            /// <summary>
            /// The original left, centre and right footer and header text, which Dispose writes
            /// back.
            /// </summary>
            private string _lf;
            private string _cf;
            private string _rf;
            private string _lh;
            private string _ch;
            private string _rh;

            public WebSheet Worksheet { get; private set; }

            public string ImagePath { get; private set; }

            public int? PageOffset { get; private set; }

            /// <summary>
            /// The setter is public because printdoc_PrintPage increments it.
            /// </summary>
            public int PageCount { get; set; }

            public TalmeVioPrintController(WebSheet sheet, string imagePath, int? pageOffset)
            {
                // These must be set before the FixHFPicture calls below, since FixHFPicture reads
                // PageOffset and Worksheet.
                this.Worksheet = sheet;
                this.ImagePath = imagePath;
                this.PageOffset = pageOffset;

                var ps = sheet.Worksheet.PageSetup;
                ps.LeftFooter = FixHFPicture(ps.LeftFooter, out _lf);
                ps.CenterFooter = FixHFPicture(ps.CenterFooter, out _cf);
                ps.RightFooter = FixHFPicture(ps.RightFooter, out _rf);
                ps.LeftHeader = FixHFPicture(ps.LeftHeader, out _lh);
                ps.CenterHeader = FixHFPicture(ps.CenterHeader, out _ch);
                ps.RightHeader = FixHFPicture(ps.RightHeader, out _rh);
            }

            /// <summary>
            /// Returns the header or footer text for printing and passes the original back through
            /// savehf. &amp;G is removed case-insensitively, and &amp;F is replaced by the
            /// publication name.
            /// </summary>
            private string FixHFPicture(string hf, out string savehf)
            {
                savehf = hf;

                var result = hf.Replace("&G", "", StringComparison.InvariantCultureIgnoreCase);

                if(PageOffset != null)
                {
                    if(PageOffset.Value > 0)
                    {
                        // For an offset of 4, "Page &P" becomes "Page &P+4 ", so the first page
                        // shows 5. A null or non-positive offset leaves &P unchanged, and this
                        // replace is case-sensitive.
                        result = result.Replace("&P", "&P+" + PageOffset.Value + " ");
                    }
                }
                
                result = result.Replace("&F", Worksheet.Workbook.PublicationInfo.Name, StringComparison.InvariantCultureIgnoreCase);

                return result;
            }
            
            public void Dispose()
            {
                // Restores all six strings saved by the constructor.
                if (Worksheet != null)
                {
                    var ps = Worksheet.Worksheet.PageSetup;
                    ps.LeftFooter = _lf;
                    ps.CenterFooter = _cf;
                    ps.RightFooter = _rf;
                    ps.LeftHeader = _lh;
                    ps.CenterHeader = _ch;
                    ps.RightHeader = _rh;
                }
            }
        }

        /// <summary>
        /// Loads a header or footer image. In-memory reports look it up in SupportFiles by name,
        /// and other reports read it from strPath joined with a backslash. Null bytes give a null
        /// image.
        /// </summary>
        private static Image GetImage(WebBook book, string strName, string strPath)
        {
            byte[] imagesBytes = null;

            if (book.IsInMemoryReport)
            {
                imagesBytes = book.SupportFiles[strName];
            }
            else
            {
                imagesBytes = File.ReadAllBytes(strPath + @"\" + strName);
            }

            Image image;

            if (imagesBytes != null)
            {
                // The stream is left open because GDI+ images keep needing it for later drawing.
                var mem = new MemoryStream(imagesBytes);
                image = Image.FromStream(mem);
            }
            else
            {
                return null;
            }

            return image;
        }

        /// <summary>
        /// Printer used for the print-to-file run: the configured PdfPrintDriver, or Microsoft XPS
        /// Document Writer when that setting is empty.
        /// </summary>
        static string PrintDriver
        {
            get
            {
                if (!String.IsNullOrEmpty(AppSettings.PdfPrintDriver))
                {
                    return AppSettings.PdfPrintDriver;
                }

                return "Microsoft XPS Document Writer";
            }
        }

        /// <summary>
        /// Extension of each sheet's output file: the configured PdfPrintDriverFormat, or "xps"
        /// when that setting is empty.
        /// </summary>
        internal static string PrintFormat
        {
            get
            {
                if (!String.IsNullOrEmpty(AppSettings.PdfPrintDriverFormat))
                {
                    return AppSettings.PdfPrintDriverFormat;
                }

                return "xps";
            }
        }
    }
}
