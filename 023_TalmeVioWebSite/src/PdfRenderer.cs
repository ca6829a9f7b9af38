/*
 * Builds a PDF from a workbook report, either by having ABCpdf render a print page URL into
 * chained pages or by handing the book to the FastPdf or SpreadsheetGear XPS paths. The public
 * entry points resolve which area to print, then call the private ConditionallyRenderPdf. That
 * method sets up cookies and credentials, holds the prepared report open, builds the print URL and
 * chooses a renderer. For the ABCpdf path, GetPagesToRender splits each printed sheet into
 * page-sized RenderAreas using paper size, margins, zoom and page breaks. The per-page size,
 * orientation, headers and footers are then taken from that list by matching the document's
 * current page number to a list index.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Security.Principal;

using TalmeVio.Model;
using TalmeVio.Model.Scheduling;
using TalmeVio.Web.Core;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Mvc.View;
using TalmeVio.Web.Site.FileRenderers;

using SpreadsheetGear;

namespace TalmeVio.Web.Site
{
    /// <summary>
    /// Static helpers only; no instance state is used, so all page layout state travels through the
    /// ABCpdf Doc, the RenderArea list and the ref orientation parameter.
    /// </summary>
    public class PdfRenderer : FileRendererBase
    {
        private const double HeaderOrFooterHorizontalMargin = 54; // 3/4 inch in points
        private const double HeaderOrFooterVerticalMargin = 36; // 1/2 inch in points
        private const double HeaderOrFooterHeight = 36; // 1/2 inch in points
        /// <summary>
        /// Alignment values are fractions assigned to ABCpdf HPos and VPos: 0 is the left or top
        /// edge of the current rect, 0.5 its middle and 1 the right or bottom edge.
        /// </summary>
        private const double HorizontalAlignLeft = 0;
        private const double HorizontalAlignCenter = 0.5;
        private const double HorizontalAlignRight = 1;
        private const double VerticalAlignTop = 0;
        private const double VerticalAlignMiddle = 0.5;
        private const double VerticalAlignBottom = 1;

        /// <summary>
        /// The renderer switch in ConditionallyRenderPdf handles AbcPdf, SpreadsheetGear,
        /// WkHtmlToPdf and FastPdf; PdfDocumentServices has no case there and reaches the default
        /// branch, which throws InvalidEnumArgumentException.
        /// </summary>
        public enum PdfRenderers
        {
            AbcPdf,
            WkHtmlToPdf,
            SpreadsheetGear,
            FastPdf,
            PdfDocumentServices
        }

        /// <summary>
        /// Get the dpi (pixels per inch) resolution for the image quality given.
        /// </summary>
        private static int? ImageQualityToDpi(string ImageQuality)
        {
            // Only "print" yields a value (300); "draft", "high" and any other string, including
            // null, give null.
            switch (ImageQuality)
            {
                case "draft": //assuming default dpi at 96
                    break;
                case "print":
                    return 300;
                default: //high
                    break;
            }
            return null;
        }

        /// <summary>
        /// Renders the area named by the caller with the given image quality, never forcing report
        /// preparation and passing no output parameter names; the email address result is
        /// discarded.
        /// </summary>
        public static byte[] RenderPdf(IContext context, string applicationUrl, DisposableObjectDictionary<MvcWorkbook> openWorkbooks, DateTime printDateTime, string area, string imageQuality, Guid reportId, PdfRenderers pdfRenderer, out string name)
        {
            return ConditionallyRenderPdf(context, applicationUrl, openWorkbooks, printDateTime, openWorkbooks[reportId], area
                                         , imageQuality, false, reportId, pdfRenderer, null, null, out var _, out name);
        }

        /// <summary>
        /// Scheduled-report entry point: the area type and sheet name come from the schedule, and
        /// the image quality is always "print".
        /// </summary>
        public static byte[] ConditionallyRenderPdf(IContext context, string applicationUrl, DisposableObjectDictionary<MvcWorkbook> openWorkbooks, DateTime printDateTime, RenderAreaType areaToRenderType, string areaToRender, Guid reportId, PdfRenderers pdfRenderer, string mustBeTrueParamName, string emailAddressesParamName, out string[] emailAddresses, out string name)
        {
            var scheduledReportDetails = openWorkbooks[reportId];
            var webBook = scheduledReportDetails.Book;
            // Set only when the rendered area is switched below, so the report is prepared again
            // for the newly chosen sheet.
            var forcePrepareReport = false;

            //If this is the entire workbook and scheduling for specific worksheet, switch to active worksheet rendering
            if ((webBook.RenderAreaType == WebBook.RenderAreaTypes.Book) && (areaToRenderType == RenderAreaType.ActiveSheet) &&
                (webBook.Worksheets[areaToRender] is var sheet and not null))
            {
                webBook.ActiveWorksheet = sheet;
                webBook.RenderAreaType = WebBook.RenderAreaTypes.Sheet;
                webBook.RenderArea = areaToRender;
                forcePrepareReport = true;
            }

            // Convert area of workbook or area of worksheet to be used by rendering
            var area = (webBook.RenderAreaType == WebBook.RenderAreaTypes.Book) ? "book" : "activesheet";
            // The area string is rebuilt from the book's render type after any switch above, so a
            // book switched to a single sheet is rendered as "activesheet".
            return ConditionallyRenderPdf(context, applicationUrl, openWorkbooks, printDateTime, scheduledReportDetails, area, "print", forcePrepareReport, reportId, pdfRenderer, mustBeTrueParamName, emailAddressesParamName, out emailAddresses, out name);
        }

        /// <summary>
        /// Shared worker for both public entry points; it returns null with a null name when
        /// FillOutputParameters reports false, and otherwise returns the PDF bytes from the chosen
        /// renderer.
        /// </summary>
        private static byte[] ConditionallyRenderPdf(IContext context, string applicationUrl, DisposableObjectDictionary<MvcWorkbook> openWorkbooks, DateTime printDateTime, MvcWorkbook book, string area, string imageQuality, bool forcePrepareReport, Guid reportId, PdfRenderers pdfRenderer, string mustBeTrueParamName, string emailAddressesParamName, out string[] emailAddresses, out string name)
        {
            // The area is normalised first because it is used both in PrepareReport and in the
            // print URL.
            area = ConvertArea(book, area);
            // The user name, password and flag produced here are used only by the ABCpdf path,
            // which logs on to the print page with them.
            SetPdfCookies(context, applicationUrl, out var pdfUserName, out var pdfPassword, out var HasUNPW);
            // The prepared report is disposed when this method returns, after the renderer has
            // finished, so rendering must stay inside this method.
            using var _ = PrepareReport(context, openWorkbooks, book, area, forcePrepareReport, reportId, !book.Book.FastPdf);
            if (!FillOutputParameters(book, mustBeTrueParamName, emailAddressesParamName, out emailAddresses))
            {
                name = null;
                return null;
            }
            // The file name is only computed once the output parameters have passed, so a skipped
            // report leaves name null.
            name = GetOutputFileName(book, book.Book.WebDownloadFilename);
            var strUrl = string.Concat(applicationUrl, "/WebForm/WorkbookPrint.aspx?area=", area, "&imgquality=", imageQuality, "&type=printer&forpdf=1&id=", reportId);
            // A book flagged FastPdf always uses the FastPdf renderer, whatever the caller asked
            // for.
            var theRenderer = book.Book.FastPdf ? PdfRenderers.FastPdf : pdfRenderer;
            switch (theRenderer)
            {
                case PdfRenderers.AbcPdf:
                    return PrintToAbcPdf(context, printDateTime, book.Book, area, pdfUserName, pdfPassword, HasUNPW, strUrl);

                case PdfRenderers.SpreadsheetGear:
                    return PrintToSpreadsheetGearPdf(context, book.Book, area);

                // WkHtmlToPdf shares the FastPdf code path here.
                case PdfRenderers.WkHtmlToPdf:
                case PdfRenderers.FastPdf:
                    return PrintToFastPdf(context, book.Book, area);

                default:
                    throw new InvalidEnumArgumentException("pdfRenderer", (int)theRenderer, typeof(PdfRenderers));
            }
        }

        /// <summary>
        /// FastPdfRenderer.PrintToPdf reports how many pages it produced, and that count is passed
        /// back in so page numbers can be stamped on the finished bytes.
        /// </summary>
        private static byte[] PrintToFastPdf(IContext context, WebBook book, string area)
        {
            return FastPdfRenderer.WritePageNumbers(FastPdfRenderer.PrintToPdf(context, book, area, null, out var pageCount), pageCount);
        }

        /// <summary>
        /// The book is printed to one or more XPS (or PDF) files, merged into one PDF, and then
        /// stamped with page numbers using the page count from the XPS step.
        /// </summary>
        private static byte[] PrintToSpreadsheetGearPdf(IContext context, WebBook book, string area)
        {
            return FastPdfRenderer.WritePageNumbers(ConvertXpsToPdf(XpsRenderer.PrintToSpreadsheetGearXps(context, book, area, null, out var pageCount)), pageCount);
        }

        /// <summary>
        /// Combines the files written by the XPS renderer into one PDF; each file is deleted after
        /// it is imported, so the paths cannot be reused after this call.
        /// </summary>
        public static byte[] ConvertXpsToPdf(IEnumerable<string> xpsPaths)
        {
            // Impersonating the zero token reverts the thread to the process identity until the
            // using scope ends; when the setting is off, null is used and nothing changes.
            using var __ = AppSettings.PdfUseAppPoolUserForPdfConversion ? WindowsIdentity.Impersonate(IntPtr.Zero) : null;

            // When the XPS renderer already writes PDF files, FastPdfRenderer merges them and
            // ABCpdf is not used at all.
            if (XpsRenderer.PrintFormat.ToLower() == "pdf")
            {
                return FastPdfRenderer.MergePdfsAndWritePageNumbers(xpsPaths);
            }

            var abcPdf = new WebSupergoo.ABCpdf7.Doc();
            abcPdf.SetInfo(0, "License", "YOUR_ABCPDF_LICENSE_KEY");
            // The rendering resolution comes from server settings rather than from the requested
            // image quality.
            abcPdf.Rendering.DotsPerInch = ServerSettings.PrintDpi;

            // The same format setting decides how each path is read; any format other than "xps"
            // or "pdf" throws.
            switch (XpsRenderer.PrintFormat.ToLower())
            {
                case "xps":
                    var importOperation = new WebSupergoo.ABCpdf7.Operations.XpsImportOperation();
                    foreach (var xpsPath in xpsPaths)
                    {
                        try
                        {
                            importOperation.Import(abcPdf, xpsPath);
                        }
                        catch (WebSupergoo.ABCpdf7.Internal.PDFException)
                        {
                            // Bug in some versions of ABC PDF where the second import crashes?
                            importOperation.Import(abcPdf, xpsPath);
                        }

                        // The file is deleted only after its import returns; if the retried import
                        // also throws, the exception leaves the loop and this file and the
                        // remaining ones stay on disk.
                        System.IO.File.Delete(xpsPath);
                    }
                    break;
                case "pdf":
                    foreach (var pdfPath in xpsPaths)
                    {
                        var currentPdf = new WebSupergoo.ABCpdf7.Doc();
                        currentPdf.Read(pdfPath);
                        abcPdf.Append(currentPdf);

                        System.IO.File.Delete(pdfPath);
                    }
                    break;
                default:
                    throw new ArgumentException("Invalid PrintFormat");
            }

            // Pages are flattened before the bytes are taken, so annotations do not survive into
            // the output.
            FlattenBook(abcPdf);
            return abcPdf.GetData();
        }

        /// <summary>
        /// Renders the print page URL through ABCpdf's HTML engine, one PDF page per chain step,
        /// laying out each page from the RenderArea list built for the same book and area.
        /// </summary>
        private static byte[] PrintToAbcPdf(IContext context, DateTime printDateTime, WebBook book, string area, string pdfUserName, string pdfPassword, bool HasUNPW, string strUrl)
        {
            var abcPdf = new WebSupergoo.ABCpdf7.Doc();
            abcPdf.SetInfo(0, "License", "YOUR_ABCPDF_LICENSE_KEY");
            abcPdf.HtmlOptions.HostWebBrowser = AppSettings.PdfHostWebBrowser;
            // Credentials are passed only when SetPdfCookies reported a user name and password.
            if (HasUNPW)
            {
                abcPdf.HtmlOptions.LogonName = pdfUserName;
                abcPdf.HtmlOptions.LogonPassword = pdfPassword;
            }
            // Caching is switched off and cleared so each report is fetched fresh from the print
            // URL.
            abcPdf.HtmlOptions.PageCacheEnabled = false;
            abcPdf.HtmlOptions.PageCacheClear();

            // Null settings leave ABCpdf's own timeout and retry count in place.
            var pdfConverterTimeout = AppSettings.PdfConverterTimeout;
            var pdfConverterRetryCount = AppSettings.PdfConverterRetryCount;

            if (pdfConverterTimeout != null)
            {
                abcPdf.HtmlOptions.Timeout = pdfConverterTimeout.Value;
            }

            if (pdfConverterRetryCount != null)
            {
                abcPdf.HtmlOptions.RetryCount = pdfConverterRetryCount.Value;
            }

            // Only start a new elem when image is about to exceed a page (creating a chain)
            abcPdf.HtmlOptions.BreakMethod = WebSupergoo.ABCpdf7.HtmlBreakMethodType.Image;
            // With a zero break zone, pages break exactly where the image reaches the bottom of
            // the rect.
            abcPdf.HtmlOptions.BreakZoneSize = 0;

            // Work out which pages to render, then set up the pdf accordingly.
            var RenderAreas = GetPagesToRender(book, area == "book", true);
            var PageNumbers = new List<int>();
            // Starts at portrait so that CheckOrientation rotates the transform on the first page
            // when it must be landscape.
            var currentOrientation = PageOrientation.Portrait;
            // Page setup has to happen before AddImageUrl, because the rect set here decides where
            // and how large the first slice of the page is drawn.
            AddNextPage(abcPdf, RenderAreas, ref currentOrientation);

            // AddImageUrl returns the ID used to continue the chain, which is what Chainable and
            // AddImageToChain expect.
            var pageNumber = abcPdf.AddImageUrl(strUrl);
            PageNumbers.Add(pageNumber);

            // Headers and footers are drawn after the content because they reset doc.Rect, which
            // the next AddNextPage sets up again.
            AddHeaderAndFooter(book, abcPdf, RenderAreas, currentOrientation, printDateTime, context.CurrentCulture);

            // Each pass adds one page while ABCpdf reports content left over, so the number of PDF
            // pages follows the HTML length, not the RenderArea count.
            while (abcPdf.Chainable(pageNumber))
            {
                AddNextPage(abcPdf, RenderAreas, ref currentOrientation);

                pageNumber = abcPdf.AddImageToChain(pageNumber);
                PageNumbers.Add(pageNumber);

                AddHeaderAndFooter(book, abcPdf, RenderAreas, currentOrientation, printDateTime, context.CurrentCulture);
            }

            FlattenBook(abcPdf);

            return abcPdf.GetData();
        }

        /// <summary>
        /// Page numbers in ABCpdf are 1-based, so the loop runs from 1 to PageCount inclusive and
        /// selects each page before flattening it.
        /// </summary>
        private static void FlattenBook(WebSupergoo.ABCpdf7.Doc doc)
        {
            for (var pageNumber = 1; pageNumber <= doc.PageCount; pageNumber++)
            {
                doc.PageNumber = pageNumber;
                // Flatten the current page only (ABCpdf will exclude annotations, such as form fields)
                doc.Flatten();
            }
        }

        /// <summary>
        /// Setup runs before AddPage so the new page takes the media box, transform and rect just
        /// chosen; landscape pages are then marked with a 90 degree rotation.
        /// </summary>
        private static void AddNextPage(WebSupergoo.ABCpdf7.Doc doc, List<RenderArea> areas, ref PageOrientation currentOrientation)
        {
            // The new page has not been added yet, so SetupPage sees the previous page number and
            // reads the next area's page setup.
            SetupPage(doc, areas, ref currentOrientation);

            // We must add the page after deciding orientation
            doc.Page = doc.AddPage();

            if (currentOrientation == PageOrientation.Landscape)
            {
                doc.SetInfo(doc.Page, "/Rotate", "90");
            }
        }

        private static void SetupPage(WebSupergoo.ABCpdf7.Doc doc, List<RenderArea> areas, ref PageOrientation currentOrientation)
        {
            // Order matters: the paper size sets MediaBox, which CheckOrientation and
            // CheckRectSize both read.
            CheckPageSize(doc, areas);
            CheckOrientation(doc, areas, ref currentOrientation);
            CheckRectSize(doc, areas, currentOrientation);
        }

        /// <summary>
        /// Maps the sheet's paper size to an ABCpdf paper name and applies it to both the media box
        /// and the drawing rect.
        /// </summary>
        private static void CheckPageSize(WebSupergoo.ABCpdf7.Doc doc, List<RenderArea> areas)
        {
            var pageSetup = GetNextPageSetup(doc, areas);
            string pdfPaperSize = null;

            // The listed sizes use their enum name as the ABCpdf name, 10x14 gets its own string,
            // and any other size falls back to Letter.
            switch (pageSetup.PaperSize)
            {
                case PaperSize.Letter:
                case PaperSize.Tabloid:
                case PaperSize.Ledger:
                case PaperSize.Legal:
                case PaperSize.Statement:
                case PaperSize.Executive:
                case PaperSize.A3:
                case PaperSize.A4:
                case PaperSize.A5:
                case PaperSize.B4:
                case PaperSize.B5:
                case PaperSize.Folio:
                case PaperSize.Quarto:
                    pdfPaperSize = pageSetup.PaperSize.ToString();
                    break;
                case PaperSize.Paper10x14:
                    pdfPaperSize = "10x14";
                    break;
                default:
                    pdfPaperSize = "Letter";
                    break;
            }
            doc.MediaBox.String = doc.Rect.String = pdfPaperSize;
        }

        /// <summary>
        /// Changes the document transform only when orientation differs from the previous page,
        /// since the transform carries over from page to page.
        /// </summary>
        private static void CheckOrientation(WebSupergoo.ABCpdf7.Doc doc, List<RenderArea> areas, ref PageOrientation currentOrientation)
        {
            var pageSetup = GetNextPageSetup(doc, areas);
            var orientation = pageSetup.Orientation;
            if (orientation == currentOrientation)
            {
                return;
            }

            // Rotates 90 degrees about the bottom-left corner and shifts by the page width; the
            // opposite case uses 270 degrees and a vertical shift of the same width to undo it.
            if (orientation == PageOrientation.Landscape)
            {
                var width = doc.MediaBox.Width;
                var height = doc.MediaBox.Height;
                var left = doc.MediaBox.Left;
                var bottom = doc.MediaBox.Bottom;
                doc.Transform.Rotate(90, left, bottom);
                doc.Transform.Translate(width, 0);
            }
            else
            {
                var width = doc.MediaBox.Width;
                var height = doc.MediaBox.Height;
                var left = doc.MediaBox.Left;
                var bottom = doc.MediaBox.Bottom;
                doc.Transform.Rotate(270, left, bottom);
                doc.Transform.Translate(0, width); //in landscape the height becomes the width
            }
            // The caller's orientation is updated here so the next page compares against this one.
            currentOrientation = orientation;
        }

        /// <summary>
        /// Sets the content rect from the next area's margins on the oriented page size, with the
        /// content anchored at the rect's top-left.
        /// </summary>
        private static void CheckRectSize(WebSupergoo.ABCpdf7.Doc doc, List<RenderArea> areas, PageOrientation currentOrientation)
        {
            var pageSetup = GetNextPageSetup(doc, areas);
            GetSize(doc, areas, currentOrientation, out var width, out var height);
            doc.Rect.Left = pageSetup.LeftMargin;
            doc.Rect.Bottom = pageSetup.BottomMargin;
            // Example: Letter portrait is 612 by 792 points; with 72 point margins on every side
            // the rect is left 72, bottom 72, width 468, height 648.
            doc.Rect.Width = width - (pageSetup.LeftMargin + pageSetup.RightMargin);
            doc.Rect.Height = height - (pageSetup.BottomMargin + pageSetup.TopMargin);
            // HPos and VPos are reset here because AddHeaderAndFooter leaves them at other
            // alignments.
            doc.HPos = 0;
            doc.VPos = 0;
        }

        /// <summary>
        /// Returns the page size as seen after rotation: in landscape, width and height of the
        /// media box are swapped, so Letter gives 792 by 612.
        /// </summary>
        private static void GetSize(WebSupergoo.ABCpdf7.Doc doc, List<RenderArea> areas, PageOrientation currentOrientation, out double Width, out double Height)
        {
            var pageWidth = doc.MediaBox.Width;
            var pageHeight = doc.MediaBox.Height;
            if (currentOrientation == PageOrientation.Landscape)
            {
                Width = pageHeight;
                Height = pageWidth;
            }
            else
            {
                Width = pageWidth;
                Height = pageHeight;
            }
        }

        /// <summary>
        /// doc.PageNumber is 1-based and the area list is 0-based, so before a page is added the
        /// current page number already indexes the area of the page about to be added.
        /// </summary>
        private static IPageSetup GetNextPageSetup(WebSupergoo.ABCpdf7.Doc doc, List<RenderArea> areas)
        {
            return GetPageSetup(areas, doc.PageNumber);
        }

        /// <summary>
        /// Subtracting one maps the current 1-based page to its own area.
        /// </summary>
        private static IPageSetup GetCurrentPageSetup(WebSupergoo.ABCpdf7.Doc doc, List<RenderArea> areas)
        {
            return GetPageSetup(areas, doc.PageNumber - 1);
        }

        private static IPageSetup GetPageSetup(List<RenderArea> areas, int nextPageIndex)
        {
            // An index past the end reuses the last area's page setup, so pages produced beyond
            // the RenderArea count keep the last sheet's layout.
            return (nextPageIndex < areas.Count) ? areas[nextPageIndex].Sheet.PageSetup : areas[areas.Count - 1].Sheet.PageSetup;
        }

        /// <summary>
        /// Resolves the six header and footer texts of the current page's sheet and draws each
        /// non-empty one in a band near the top or bottom of the rotated page.
        /// </summary>
        private static void AddHeaderAndFooter(WebBook book, WebSupergoo.ABCpdf7.Doc doc, List<RenderArea> areas, PageOrientation currentOrientation, DateTime printDateTime, CultureInfo currentCulture)
        {
            // Pages beyond the RenderArea count get no header or footer.
            if (doc.PageNumber > areas.Count)
            {
                return; //this occurs with FastPdf due to any avali ableWidth limitation causing an empty page - we suspect.
            }

            var area = areas[doc.PageNumber - 1];

            // The page count passed is the RenderArea count, so &N reflects the planned pages
            // rather than the pages ABCpdf actually chained.
            var leftHeader = ResolveHeaderOrFooter(area.Sheet.PageSetup.LeftHeader, book, area.Sheet, doc.PageNumber, areas.Count, printDateTime, currentCulture);
            var centerHeader = ResolveHeaderOrFooter(area.Sheet.PageSetup.CenterHeader, book, area.Sheet, doc.PageNumber, areas.Count, printDateTime, currentCulture);
            var rightHeader = ResolveHeaderOrFooter(area.Sheet.PageSetup.RightHeader, book, area.Sheet, doc.PageNumber, areas.Count, printDateTime, currentCulture);
            var leftFooter = ResolveHeaderOrFooter(area.Sheet.PageSetup.LeftFooter, book, area.Sheet, doc.PageNumber, areas.Count, printDateTime, currentCulture);
            var centerFooter = ResolveHeaderOrFooter(area.Sheet.PageSetup.CenterFooter, book, area.Sheet, doc.PageNumber, areas.Count, printDateTime, currentCulture);
            var rightFooter = ResolveHeaderOrFooter(area.Sheet.PageSetup.RightFooter, book, area.Sheet, doc.PageNumber, areas.Count, printDateTime, currentCulture);
            // When every part is empty the rect is left untouched and nothing is drawn.
            if (string.IsNullOrEmpty(leftHeader)
                && string.IsNullOrEmpty(centerHeader)
                && string.IsNullOrEmpty(rightHeader)
                && string.IsNullOrEmpty(leftFooter)
                && string.IsNullOrEmpty(centerFooter)
                && string.IsNullOrEmpty(rightFooter))
            {
                return;
            }

            GetSize(doc, areas, currentOrientation, out var width, out var height);

            // Example: Letter portrait gives a band from x 54 to x 558, 504 points wide.
            doc.Rect.Left = HeaderOrFooterHorizontalMargin;
            doc.Rect.Width = width - 2 * HeaderOrFooterHorizontalMargin;

            // For a 792 point high page the header band runs from 720 to 756; text is aligned to
            // the top of that band.
            doc.Rect.Bottom = height - HeaderOrFooterVerticalMargin - HeaderOrFooterHeight;
            doc.Rect.Height = HeaderOrFooterHeight;
            if (!string.IsNullOrEmpty(leftHeader))
            {
                doc.HPos = HorizontalAlignLeft;
                doc.VPos = VerticalAlignTop;
                doc.AddText(leftHeader);
            }
            if (!string.IsNullOrEmpty(centerHeader))
            {
                doc.HPos = HorizontalAlignCenter;
                doc.VPos = VerticalAlignTop;
                doc.AddText(centerHeader);
            }
            if (!string.IsNullOrEmpty(rightHeader))
            {
                doc.HPos = HorizontalAlignRight;
                doc.VPos = VerticalAlignTop;
                doc.AddText(rightHeader);
            }

            // The footer band runs from 36 to 72 points above the bottom edge, and footer text is
            // aligned to its bottom.
            doc.Rect.Bottom = HeaderOrFooterVerticalMargin;
            doc.Rect.Height = HeaderOrFooterHeight;
            if (!string.IsNullOrEmpty(leftFooter))
            {
                doc.HPos = HorizontalAlignLeft;
                doc.VPos = VerticalAlignBottom;
                doc.AddText(leftFooter);
            }
            if (!string.IsNullOrEmpty(centerFooter))
            {
                doc.HPos = HorizontalAlignCenter;
                doc.VPos = VerticalAlignBottom;
                doc.AddText(centerFooter);
            }
            if (!string.IsNullOrEmpty(rightFooter))
            {
                doc.HPos = HorizontalAlignRight;
                doc.VPos = VerticalAlignBottom;
                doc.AddText(rightFooter);
            }
        }

        //Supported Header/Footer Variables
        //Variable Name				Code					Example
        //Page Number				&P						Page &P
        //Total Pages				&N						Page &P of &N
        //Current Date				&D or &[Date]			&D
        //Current Time				&T or &[Time]			&T
        //Workbook Path				&Z or &[Path]			&Z
        //Workbook Name				&F or &[File]			&F
        //Sheet Name				&A or &[Tab]			&A
        //Font							&"font_name" (explicit endquote required)	&"Courier" (sets next font to Courier)
        //
        //Unsupported Header/Footer Variables
        //Feature					Code
        //Mulit-Pages				&P+number and &P-number
        //Page Range				&P+number+&S+number
        //Outline Level				&O
        //Picture					&G
        //Text Format				&B and &I
        //Help Caption				&H
        //Help File Name			&Y
        //Underline					&U
        //Subscript					&X
        //Superscript				&Y
        //Printed by				&E
        //Predefined Hf				&"-"

        private static string ResolveHeaderOrFooter(string HeaderOrFooterText, WebBook book, IWorksheet sheet, int PageNumber, int PageCount, DateTime printDateTime, CultureInfo currentCulture)
        {
            //BUG - we do not support multi-line headers with changes in text size/style!
            if (string.IsNullOrEmpty(HeaderOrFooterText))
            {
                // Null or empty input is returned as is, so null stays null.
                return HeaderOrFooterText;
            }

            // Expands Excel-style codes in a header or footer string, scanning for each & in turn;
            // codes with no case below, such as &B or &G, stay in the text as written.
            var currentHeaderOrFooterText = HeaderOrFooterText;
            // The search resumes after ampIndex, and the loop stops when no & is left or the & is
            // the last character, so a trailing & is kept.
            for (var ampIndex = currentHeaderOrFooterText.IndexOf("&"); ampIndex > -1 && ampIndex + 1 < currentHeaderOrFooterText.Length; ampIndex = currentHeaderOrFooterText.IndexOf("&", ampIndex + 1))
            {
                var character = currentHeaderOrFooterText[ampIndex + 1];
                switch (character)
                {
                    // A font code is removed from &" through the closing quote inclusive; example:
                    // &"Arial,Bold"Hi becomes Hi.
                    case '"':
                        // Font Selection, we currently ignore these as using the font would make the text too wide for the textbox.
                        var endIndex = currentHeaderOrFooterText.IndexOf('"', ampIndex + 2);
                        var font = currentHeaderOrFooterText.Substring(ampIndex + 2, endIndex - ampIndex - 2);
                        var commaIndex = font.IndexOf(',');
                        var fontName = commaIndex > -1 ? font.Substring(0, commaIndex) : font;
                        currentHeaderOrFooterText = ReplaceHeaderOrFooterVariable(currentHeaderOrFooterText, "", ampIndex, endIndex - ampIndex);
                        // After a removal the next text has slid into ampIndex, so stepping back
                        // makes the next search start at that position and not skip an & that
                        // moved there.
                        ampIndex--;
                        break;
                    case 'P': // Page Number
                        // Example: "Page &P of &N" on page 2 of 5 becomes "Page 2 of 5".
                        currentHeaderOrFooterText = ReplaceHeaderOrFooterVariable(currentHeaderOrFooterText, PageNumber.ToString(), ampIndex, 1);
                        break;
                    case 'N': // Page Count
                        currentHeaderOrFooterText = ReplaceHeaderOrFooterVariable(currentHeaderOrFooterText, PageCount.ToString(), ampIndex, 1);
                        break;
                    case 'D': // Date
                        // Date and time are formatted with the request culture's short patterns
                        // from the print time passed in.
                        currentHeaderOrFooterText = ReplaceHeaderOrFooterVariable(currentHeaderOrFooterText, printDateTime.ToString(currentCulture.DateTimeFormat.ShortDatePattern, currentCulture), ampIndex, 1);
                        break;
                    case 'T': // Time
                        currentHeaderOrFooterText = ReplaceHeaderOrFooterVariable(currentHeaderOrFooterText, printDateTime.ToString(currentCulture.DateTimeFormat.ShortTimePattern, currentCulture), ampIndex, 1);
                        break;
                    // Replaced by the part of the book's XmlFilePath before its last '/'.
                    case 'Z': // Workbook Path
                              //Path to the Report Folder
                        currentHeaderOrFooterText = ReplaceHeaderOrFooterVariable(currentHeaderOrFooterText, book.XmlFilePath.Substring(0, book.XmlFilePath.LastIndexOf('/')), ampIndex, 1);
                        break;
                    case 'F': // Filename
                        currentHeaderOrFooterText = ReplaceHeaderOrFooterVariable(currentHeaderOrFooterText, book.PublicationInfo.Name, ampIndex, 1);
                        break;
                    case 'A': // Sheet Name
                        currentHeaderOrFooterText = ReplaceHeaderOrFooterVariable(currentHeaderOrFooterText, sheet.Name, ampIndex, 1);
                        break;
                    // These codes are removed with no replacement, using the same step back as
                    // font codes.
                    case 'E': // Printed By
                    case 'S': // Page Range
                    case 'U': // Underline
                    case 'X': // Subscript
                    case 'Y': // Superscript
                        currentHeaderOrFooterText = ReplaceHeaderOrFooterVariable(currentHeaderOrFooterText, "", ampIndex, 1);
                        ampIndex--;
                        break;
                    // && becomes a single &, and because the search resumes after it, that & is
                    // not read as a code.
                    case '&': // replace && with a single &
                        currentHeaderOrFooterText = ReplaceHeaderOrFooterVariable(currentHeaderOrFooterText, "&", ampIndex, 1);
                        break;
                }
            }
            return currentHeaderOrFooterText;
        }

        private static string ReplaceHeaderOrFooterVariable(string Text, string ReplaceWith, int AmpPos, int VariableLength)
        {
            // Removes VariableLength + 1 characters starting at the &, and puts ReplaceWith there;
            // example: ("Page &P", "3", 5, 1) gives "Page 3".
            return Text.Substring(0, AmpPos) + ReplaceWith + Text.Substring(AmpPos + VariableLength + 1);
        }

        /// <summary>
        /// Returns the page list in print order: with AllSheets every visible sheet whose name
        /// passes IsAllowableSheet, in workbook order, otherwise only the active worksheet.
        /// </summary>
        public static List<RenderArea> GetPagesToRender(WebBook webBook, bool AllSheets, bool ForPdf)
        {
            var pageRangeDefs = new List<RenderArea>();

            if (AllSheets)
            {
                foreach (SpreadsheetGear.IWorksheet sheet in webBook.Workbook.Worksheets)
                {
                    if ((sheet.Visible == SheetVisibility.Visible) && WebRendererWS.IsAllowableSheet(sheet.Name))
                    {
                        GetSheetPagesToRender(webBook, pageRangeDefs, sheet, ForPdf);
                    }
                }
            }
            else
            {
                GetSheetPagesToRender(webBook, pageRangeDefs, webBook.Workbook.ActiveWorksheet, ForPdf);
            }
            return pageRangeDefs;
        }

        /// <summary>
        /// Appends one RenderArea per page of the sheet, in the sheet's page order, to the shared
        /// list.
        /// </summary>
        private static void GetSheetPagesToRender(WebBook webBook, List<RenderArea> pageRangeDefs, IWorksheet sheet, bool ForPdf)
        {
            // Must run before any range work, since the web sheet supplies the widths, heights and
            // hidden flags used below.
            var webSheet = webBook.WebSheets[sheet.Name];

            // Get the range of sheet to print, must only print the area that was being rendered before.
            IRange UseRange;
            bool UnrestrictedPrintArea;
            // A range render uses the book's RenderArea evaluated on the active worksheet, then
            // the sheet's print area, and finally its used range.
            if (webBook.RenderAreaType == WebBook.RenderAreaTypes.Range)
            {
                UseRange = webBook.Workbook.ActiveWorksheet.EvaluateRange(webBook.RenderArea);
                UnrestrictedPrintArea = true;
            }
            else if (!string.IsNullOrEmpty(sheet.PageSetup.PrintArea))
            {
                UseRange = sheet.Range[sheet.PageSetup.PrintArea];
                // A whole-column print area is cut down to rows 0 through the last used row, so
                // pages are not laid out for empty rows to the bottom of the sheet.
                if (UseRange.IsEntireColumns)
                {
                    var Rows = UseRange.Worksheet.Cells[0, 0, UseRange.Worksheet.UsedRange.Row + UseRange.Worksheet.UsedRange.RowCount - 1, 0].EntireRow;
                    UseRange = UseRange.Intersect(Rows);
                }
                else if (UseRange.IsEntireRows)
                {
                    // Likewise a whole-row print area is cut to columns 0 through the last used
                    // column.
                    var Cols = UseRange.Worksheet.Cells[0, 0, 0, UseRange.Worksheet.UsedRange.Column + UseRange.Worksheet.UsedRange.ColumnCount - 1].EntireColumn;
                    UseRange = UseRange.Intersect(Cols);
                }
                UnrestrictedPrintArea = false;
            }
            else
            {
                // Only ranges not fixed by a print area may grow to take in floating objects
                // below.
                UseRange = sheet.UsedRange;
                UnrestrictedPrintArea = true;
            }

            // Get the printable area of the page
            GetPrintableArea(sheet, out var PrintWidthInPoints, out var PrintHeightInPoints);

            // A multi-area range is paged one area at a time, each with its own zoom and breaks.
            foreach (IRange printArea in UseRange.Areas)
            {
                IRange ExpandedPrintArea;
                if (UnrestrictedPrintArea)
                {
                    ExpandedPrintArea = ExpandRangeForObjects(webBook, sheet, webSheet, printArea);
                }
                else
                {
                    ExpandedPrintArea = printArea;
                }

                bool IgnorePageBreaks;
                // Fit-to-pages sheets get a computed zoom and ignore manual breaks; others use the
                // sheet's own zoom and breaks.
                var Zoom = GetZoom(sheet, ForPdf, webSheet, ExpandedPrintArea, PrintWidthInPoints, PrintHeightInPoints, out IgnorePageBreaks);

                // Proportionally scale size of printable area
                var ScaledPrintWidthInPoints = PrintWidthInPoints * 100 / Zoom;
                var ScaledPrintHeightInPoints = PrintHeightInPoints * 100 / Zoom;

                // Get block start positions
                FindPageBreaks(sheet, ScaledPrintWidthInPoints, ScaledPrintHeightInPoints, webSheet, ExpandedPrintArea, IgnorePageBreaks, out var hBlockStarts, out var vBlockStarts);
                FindPageDimensions(sheet, webSheet, hBlockStarts, vBlockStarts, out var PrintAreaWidths, out var PrintAreaHeights);
                CreatePrintAreas(pageRangeDefs, sheet, Zoom, hBlockStarts, vBlockStarts, PrintAreaWidths, PrintAreaHeights);
            }
        }

        /// <summary>
        /// Returns the page size in points after orientation and margins; landscape swaps width and
        /// height and then removes 70 more points of height.
        /// </summary>
        private static void GetPrintableArea(IWorksheet sheet, out double printWidthInPoints, out double printHeightInPoints)
        {
            // Width of printable area at 100%
            if (sheet.PageSetup.Orientation == PageOrientation.Landscape)
            {
                GetPaperSize(sheet, out printHeightInPoints, out printWidthInPoints);
                // Example: Letter landscape is 792 wide and 612 - 70 = 542 high before the margins
                // are taken off.
                printHeightInPoints = printHeightInPoints - 70; // There is some system overhead so allow for it
            }
            else
            {
                GetPaperSize(sheet, out printWidthInPoints, out printHeightInPoints);
            }
            printWidthInPoints = printWidthInPoints - (sheet.PageSetup.LeftMargin + sheet.PageSetup.RightMargin);
            printHeightInPoints = printHeightInPoints - (sheet.PageSetup.TopMargin + sheet.PageSetup.BottomMargin);
        }

        /// <summary>
        /// Paper sizes in points at 72 per inch, portrait; example: A4 is 595 by 842.
        /// </summary>
        internal static void GetPaperSize(IWorksheet sheet, out double printWidthInPoints, out double printHeightInPoints)
        {
            switch (sheet.PageSetup.PaperSize)
            {
                case PaperSize.A3:
                    printHeightInPoints = 1190;
                    printWidthInPoints = 842;
                    break;
                case PaperSize.A4:
                    printHeightInPoints = 842;
                    printWidthInPoints = 595;
                    break;
                case PaperSize.A5:
                    printHeightInPoints = 595;
                    printWidthInPoints = 420;
                    break;
                case PaperSize.B4:
                    printHeightInPoints = 1032;
                    printWidthInPoints = 729;
                    break;
                case PaperSize.B5:
                    printHeightInPoints = 729;
                    printWidthInPoints = 516;
                    break;
                case PaperSize.Legal:
                    printHeightInPoints = 1008;
                    printWidthInPoints = 612;
                    break;
                case PaperSize.Tabloid:
                    printHeightInPoints = 1224;
                    printWidthInPoints = 792;
                    break;
                case PaperSize.Ledger:
                    printHeightInPoints = 1224;
                    printWidthInPoints = 792;
                    break;
                case PaperSize.Statement:
                    printHeightInPoints = 612;
                    printWidthInPoints = 396;
                    break;
                case PaperSize.Executive:
                    printHeightInPoints = 720;
                    printWidthInPoints = 540;
                    break;
                case PaperSize.Folio:
                    printHeightInPoints = 936;
                    printWidthInPoints = 612;
                    break;
                case PaperSize.Quarto:
                    printHeightInPoints = 780;
                    printWidthInPoints = 610;
                    break;
                case PaperSize.Paper10x14:
                    printHeightInPoints = 1008;
                    printWidthInPoints = 720;
                    break;
                // Any size not listed is treated as Letter, 612 by 792.
                default:
                    printHeightInPoints = 792;
                    printWidthInPoints = 612;
                    break;
            }
        }

        /// <summary>
        /// For fit-to-pages sheets the zoom is computed from the visible content size; otherwise
        /// the sheet's own zoom is returned and page breaks are honoured.
        /// </summary>
        private static int GetZoom(IWorksheet sheet, bool ForPdf, WebSheet webSheet, IRange printArea, double PrintWidthInPoints, double PrintHeightInPoints, out bool IgnorePageBreaks)
        {
            if (sheet.PageSetup.FitToPages)
            {
                // Ignore page breaks
                IgnorePageBreaks = true;

                // Get the size of the contents in points
                float ContentWidthInPoints = 0;
                // Column widths are read from row 0 and row heights from column 0, skipping hidden
                // ones.
                for (var col = printArea.Column; col < printArea.Column + printArea.ColumnCount; col++)
                {
                    var cell = sheet.Cells[0, col];
                    if (!webSheet.ColumnHidden(cell))
                    {
                        ContentWidthInPoints += webSheet.ColumnWidth(cell);
                    }
                }
                float ContentHeightInPoints = 0;
                for (var row = printArea.Row; row < printArea.Row + printArea.RowCount; row++)
                {
                    var cell = sheet.Cells[row, 0];
                    if (!webSheet.RowHidden(cell))
                    {
                        ContentHeightInPoints += webSheet.RowHeight(cell);
                    }
                }

                // Get the zoom required to get it onto the page.
                double PageWidth = (sheet.PageSetup.FitToPagesWide < 1) ? double.MaxValue : PrintWidthInPoints * sheet.PageSetup.FitToPagesWide;
                double PageHeight = (sheet.PageSetup.FitToPagesTall < 1) ? double.MaxValue : PrintHeightInPoints * sheet.PageSetup.FitToPagesTall;
                double Width = PageWidth / ContentWidthInPoints;
                double Height = PageHeight / ContentHeightInPoints;
                // A FitToPagesWide or FitToPagesTall below 1 means no limit in that direction
                // (MaxValue); example: content 1000 points wide, 468 point page, one page wide, no
                // height limit gives 46, and 36 after the PDF reduction of 10 (44 otherwise). The
                // result is not capped, so small content can give a zoom above 100.
                int Zoom = (int)Math.Floor(Math.Min(Width, Height) * 100);

                // Adjust the Zoom dwn slightly to account for rounding error (appears ABCPdf uses less than in-house rounding).
                return Zoom - (ForPdf ? 10 : 2);
            }
            else
            {
                // Let Excel worry about page breaks
                IgnorePageBreaks = false;

                // Get the zoom used
                return sheet.PageSetup.Zoom;
            }
        }

        /// <summary>
        /// Sums the visible column widths of each column block and the visible row heights of each
        /// row block, in unscaled sheet points.
        /// </summary>
        private static void FindPageDimensions(IWorksheet sheet, WebSheet webSheet, int[] hBlockStarts, int[] vBlockStarts, out float[] PrintAreaWidths, out float[] PrintAreaHeights)
        {
            // Widths follow the column blocks (vBlockStarts) and heights the row blocks
            // (hBlockStarts); each array has one entry fewer than its start array.
            PrintAreaWidths = new float[vBlockStarts.Length - 1];
            PrintAreaHeights = new float[hBlockStarts.Length - 1];

            for (var VBlock = 0; VBlock < vBlockStarts.Length - 1; VBlock++)
            {
                var startCol = vBlockStarts[VBlock];
                var NextStartCol = vBlockStarts[VBlock + 1];
                float printWidth = 0;
                for (var col = startCol; col < NextStartCol; col++)
                {
                    var cell = sheet.Cells[0, col];
                    if (!webSheet.ColumnHidden(cell))
                    {
                        printWidth += webSheet.ColumnWidth(cell);
                    }
                }
                PrintAreaWidths[VBlock] = printWidth;
            }

            for (var HBlock = 0; HBlock < hBlockStarts.Length - 1; HBlock++)
            {
                var startRow = hBlockStarts[HBlock];
                var NextStartRow = hBlockStarts[HBlock + 1];
                float printHeight = 0;
                for (var row = startRow; row < NextStartRow; row++)
                {
                    var cell = sheet.Cells[row, 0];
                    if (!webSheet.RowHidden(cell))
                    {
                        printHeight += webSheet.RowHeight(cell);
                    }
                }
                PrintAreaHeights[HBlock] = printHeight;
            }
        }

        /// <summary>
        /// Turns each row block and column block pair into a RenderArea; pairs for which
        /// RectToRange returns null are skipped.
        /// </summary>
        private static void CreatePrintAreas(List<RenderArea> pageRangeDefs, IWorksheet sheet, int Zoom, int[] hBlockStarts, int[] vBlockStarts, float[] PrintAreaWidths, float[] PrintAreaHeights)
        {
            // With DownThenOver the outer loop runs over row blocks, so every column block of one
            // row band is added before the next band; otherwise the outer loop runs over column
            // blocks.
            if (sheet.PageSetup.Order == SpreadsheetGear.Order.DownThenOver)
            {
                for (var HBlock = 0; HBlock < hBlockStarts.Length - 1; HBlock++)
                {
                    for (var VBlock = 0; VBlock < vBlockStarts.Length - 1; VBlock++)
                    {
                        // The rectangle is x = start column, y = start row, with width and height
                        // as the column and row counts of the block.
                        var printArea = WebSheet.RectToRange(sheet, new System.Drawing.Rectangle(vBlockStarts[VBlock], hBlockStarts[HBlock], vBlockStarts[VBlock + 1] - vBlockStarts[VBlock], hBlockStarts[HBlock + 1] - hBlockStarts[HBlock]));
                        if (printArea != null)
                        {
                            pageRangeDefs.Add(new RenderArea(sheet, printArea.Address, PrintAreaWidths[VBlock], PrintAreaHeights[HBlock], Zoom));
                        }
                    }
                }
            }
            else
            {
                for (var VBlock = 0; VBlock < vBlockStarts.Length - 1; VBlock++)
                {
                    for (var HBlock = 0; HBlock < hBlockStarts.Length - 1; HBlock++)
                    {
                        var printArea = WebSheet.RectToRange(sheet, new System.Drawing.Rectangle(vBlockStarts[VBlock], hBlockStarts[HBlock], vBlockStarts[VBlock + 1] - vBlockStarts[VBlock], hBlockStarts[HBlock + 1] - hBlockStarts[HBlock]));
                        if (printArea != null)
                        {
                            pageRangeDefs.Add(new RenderArea(sheet, printArea.Address, PrintAreaWidths[VBlock], PrintAreaHeights[HBlock], Zoom));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fills hBlockStarts with the first row of each page band and vBlockStarts with the first
        /// column of each page column, each ending with the index just past the area.
        /// </summary>
        private static void FindPageBreaks(IWorksheet sheet, double PrintWidthInPoints, double PrintHeightInPoints, WebSheet webSheet, IRange printArea, bool IgnorePageBreaks, out int[] hBlockStarts, out int[] vBlockStarts)
        {
            // Map block start positions
            if (IgnorePageBreaks || (sheet.HPageBreaks.Count == 0))
            {
                // Rows are packed until their total height passes the page height; the row that
                // overflows starts the next block and its height starts the new total.
                var BlockStarts = new List<int>();
                BlockStarts.Add(printArea.Row);
                var cell = sheet.Cells[printArea.Row, 0];
                // A hidden first row adds no height.
                double printHeight = webSheet.RowHidden(cell) ? 0f : webSheet.RowHeight(cell);
                for (var row = printArea.Row + 1; row < printArea.Row + printArea.RowCount; row++)
                {
                    cell = sheet.Cells[row, 0];
                    if (!webSheet.RowHidden(cell))
                    {
                        var height = webSheet.RowHeight(cell);
                        printHeight += height;
                        // Example: rows of 15 points on a 40 point page: rows 0 and 1 make 30, row
                        // 2 makes 45 and starts a block, row 4 starts the next, giving starts 0,
                        // 2, 4 and so on.
                        if (printHeight > PrintHeightInPoints)
                        {
                            BlockStarts.Add(row);
                            printHeight = height;
                        }
                    }
                }
                // The final entry is one past the last row, so the last block ends at the area's
                // edge.
                BlockStarts.Add(printArea.Row + printArea.RowCount);
                hBlockStarts = BlockStarts.ToArray();
            }
            else
            {
                // With manual breaks, the blocks are the area's first row, each break's row in the
                // order of the sheet's break list, and one past the area's last row.
                hBlockStarts = new int[sheet.HPageBreaks.Count + 2];
                hBlockStarts[0] = printArea.Row;
                for (var i = 0; i < sheet.HPageBreaks.Count; i++)
                {
                    hBlockStarts[i + 1] = sheet.HPageBreaks[i].Location.Row;
                }
                hBlockStarts[hBlockStarts.Length - 1] = printArea.Row + printArea.RowCount;
            }
            // Columns are split the same way, against the scaled page width.
            if (IgnorePageBreaks || (sheet.VPageBreaks.Count == 0))
            {
                var TempBlockStarts = new List<int>();
                TempBlockStarts.Add(printArea.Column);
                var cell = sheet.Cells[0, printArea.Column];
                double printWidth = webSheet.ColumnHidden(cell) ? 0f : webSheet.ColumnWidth(cell);
                for (var col = printArea.Column + 1; col < printArea.Column + printArea.ColumnCount; col++)
                {
                    cell = sheet.Cells[0, col];
                    if (!webSheet.ColumnHidden(cell))
                    {
                        var width = webSheet.ColumnWidth(cell);
                        printWidth += width;
                        if (printWidth > PrintWidthInPoints)
                        {
                            TempBlockStarts.Add(col);
                            printWidth = width;
                        }
                    }
                }
                TempBlockStarts.Add(printArea.Column + printArea.ColumnCount);
                vBlockStarts = TempBlockStarts.ToArray();
            }
            else
            {
                // Manual vertical breaks give column starts in the same layout as the row case.
                vBlockStarts = new int[sheet.VPageBreaks.Count + 2];
                vBlockStarts[0] = printArea.Column;
                for (var i = 0; i < sheet.VPageBreaks.Count; i++)
                {
                    vBlockStarts[i + 1] = sheet.VPageBreaks[i].Location.Column;
                }
                vBlockStarts[vBlockStarts.Length - 1] = printArea.Column + printArea.ColumnCount;
            }
        }

        /// <summary>
        /// Grows the range to the right and downward until it covers the floating objects found on
        /// the sheet, so pictures and charts that stick out past the cells are printed.
        /// </summary>
        private static IRange ExpandRangeForObjects(WebBook webBook, IWorksheet sheet, WebSheet webSheet, IRange printArea)
        {
            // Size is the rendered extent of the range; objects only extend the range when their
            // edges pass it.
            var Size = WebViewport.CalcDivSize(webBook, printArea, false);
            var ObjectsRightEdge = Size.Right;
            var ObjectsBottomEdge = Size.Bottom;
            var finder = new FloatingObjectFinder(webBook, printArea, FloatingObjectFinder.ObjectsToFind.AllOnSheet)
            {
                GetAll = true
            };
            // Object edges are their position relative to the range plus their width or height.
            foreach (var foundObject in finder.FindObjects())
            {
                ObjectsRightEdge = Math.Max(ObjectsRightEdge, foundObject.RelativePosition.X + foundObject.Object.Width);
                ObjectsBottomEdge = Math.Max(ObjectsBottomEdge, foundObject.RelativePosition.Y + foundObject.Object.Height);
            }

            if (ObjectsRightEdge > Size.Right)
            {
                float OriginalPrintAreaRightEdge = ObjectsRightEdge - Size.Right;
                float ExtraImageWidth = 0;
                // Columns are added one at a time until their visible width covers the overflow;
                // example: 50 points of overflow and 30 point columns adds two columns.
                while (ExtraImageWidth < OriginalPrintAreaRightEdge)
                {
                    var newCol = printArea.Column + printArea.ColumnCount;
                    // The range is widened before the width is checked, so a hidden column is
                    // still included while adding nothing to the total.
                    printArea = sheet.Cells[printArea.Row, printArea.Column, printArea.Row + printArea.RowCount - 1, newCol];
                    var cell = sheet.Cells[0, newCol];
                    if (!webSheet.ColumnHidden(cell))
                    {
                        ExtraImageWidth += webSheet.ColumnWidth(cell);
                    }
                }
            }
            // Rows are added the same way to cover an object that extends below the range.
            if (ObjectsBottomEdge > Size.Bottom)
            {
                float OriginalPrintAreaBottomEdge = ObjectsBottomEdge - Size.Bottom;
                float ExtraImageHeight = 0;
                while (ExtraImageHeight < OriginalPrintAreaBottomEdge)
                {
                    var newRow = printArea.Row + printArea.RowCount;
                    printArea = sheet.Cells[printArea.Row, printArea.Column, newRow, printArea.Column + printArea.ColumnCount - 1];
                    var cell = sheet.Cells[newRow, 0];
                    if (!webSheet.RowHidden(cell))
                    {
                        ExtraImageHeight += webSheet.RowHeight(cell);
                    }
                }
            }
            // Returns the widened range, or the original one when no object reached past it.
            return printArea;
        }
    }
}
