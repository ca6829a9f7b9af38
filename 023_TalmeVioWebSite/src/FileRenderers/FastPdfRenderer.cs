/*
 * Turns a workbook held in the SpreadsheetGear engine into PDF bytes by saving it as xlsx,
 * reloading it with GemBox.Spreadsheet and letting GemBox render the pages. PrintToPdf drives the
 * whole path: it picks the sheets to print, transfers the things the xlsx round trip does not
 * carry, then saves to PDF. Those things are conditional formats, header and footer images and
 * tokens, shape and group images, and first-page headers and footers. Workbook slicer pages may be
 * added with GemBox.Presentation. Total page counts are written as a text placeholder that
 * WritePageNumbers or MergePdfsAndWritePageNumbers later swap for the real number once all page
 * counts are known. Print area, sheet visibility, window zoom and thread culture are changed only
 * for the duration of a call and put back in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using GemBox.Spreadsheet;
using SpreadsheetGear;
using TalmeVio.Web.Core;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Mvc.View;

namespace TalmeVio.Web.Site.FileRenderers
{
    using System.Drawing;
    using System.Drawing.Imaging;
    using SpreadsheetGear.Shapes;
    using TalmeVio.Collections;
    using TalmeVio.Model;
    using TalmeVio.Model.Shapes;
    using TalmeVio.View.DimensionSlice;
    using TalmeVio.Web.Site.UserControl.SpreadsheetControls;
    using IShape = SpreadsheetGear.Shapes.IShape;
    using UnderlineStyle = GemBox.Spreadsheet.UnderlineStyle;
    /// <summary>
    /// Has only static members; RenderPdf is the public entry point, and the internal methods let
    /// callers render several PDFs and then merge them.
    /// </summary>
    public class FastPdfRenderer:FileRendererBase
    {
        /// <summary>
        /// Marker written into header and footer text in place of the &amp;N total-pages token; it
        /// survives into the PDF as plain text and is replaced by ReplaceAll once the final page
        /// count is known.
        /// </summary>
        private const string TotalPageCountPlaceHolder = "@@XL3TOTALPAGE@@";
        /// <summary>
        /// Static and shared by every request; PrintToPdf uses it as the fallback font directory
        /// when FontSettings has none yet.
        /// </summary>
        public static string CssPath { get; set; }

        /// <summary>
        /// Fills printItems from the area string, saves the SpreadsheetGear workbook to xlsx bytes
        /// and reloads them as a GemBox ExcelFile, then adds the formatting and images the round
        /// trip drops. It then renders the PDF under the workbook culture and optionally adds
        /// slicer pages. The returned bytes still contain TotalPageCountPlaceHolder wherever a
        /// header or footer used &amp;N.
        /// </summary>
        internal static byte[] PrintToPdf(IContext context, WebBook book, string area, int? pageOffset, out int pageCount)
        {
            // Stays 0 if anything throws before the rendered PDF is loaded back, because it is
            // only set from pdfDoc.Pages.Count.
            pageCount = 0;

            //record original settings so can put back
            var originalPrintArea = new List<Tuple<WebSheet, string>>();
            var originalVisibilities = new List<Tuple<WebSheet, Worksheet.Visibility>>();

            bool printSheets = false;

            // initialise fonts (used for sizing and pagination)
            if (string.IsNullOrEmpty(FontSettings.FontsBaseDirectory))
            {
                // FontSettings.FontsBaseDirectory is static, so the first call that finds it empty
                // sets it for the whole process and later calls leave it alone.
                FontSettings.FontsBaseDirectory = CssPath;
            }

            try
            {
                // The whole print, including the PDF save, runs inside this disposable scope, so
                // whatever it changes on the workbook stays in effect until the PDF bytes exist.
                using (StaticifyWorkbook(context, book, false,
                                         true, AppSettings.InlineMicrocharts, true,
                                         true))
                {
                    // Recalculating before SaveToStream makes the cell values written into the
                    // xlsx stream match the current formulas.
                    book.Calculate();

                    var printItems = new List<WebSheet>();
                    // area takes four forms: "book" for all visible allowed sheets, "sheets:"
                    // followed by colon-separated names, "range:" followed by an address, and
                    // anything else for just the active sheet.
                    if (area == "book")
                    {
                        //Print all
                        foreach (Worksheet sh in book.Worksheets)
                        {
                            //only print visible sheets
                            if (sh.Visible == Worksheet.Visibility.Visible && WebRendererWS.IsAllowableSheet(sh.Name))
                            {
                                printItems.Add((WebSheet)sh);
                            }
                        }
                    }
                    else if (area.StartsWith("sheets:"))
                    {
                        printSheets = true;
                        // For "sheets:Summary:Detail" the split gives "sheets", "Summary",
                        // "Detail", and Skip(1) leaves Summary and Detail; empty entries between
                        // colons are dropped, and a sheet name containing a colon cannot be
                        // expressed here.
                        var sheetNames = area.Split(new[] {':'}, StringSplitOptions.RemoveEmptyEntries).Skip(1);
                        foreach (string shname in sheetNames)
                        {
                            // Names that match no sheet are skipped quietly; unlike the "book"
                            // branch, no visibility or IsAllowableSheet check is made.
                            WebSheet sh = book.WebSheets[shname];
                            if (sh != null)
                            {
                                printItems.Add(sh);
                            }
                        }
                    }
                    else if (area.StartsWith("range:"))
                    {
                        //Print ad-hoc range

                        Range printRange = book.ActiveWorksheet.EvaluateRange(area.Substring("range:".Length));

                        // The address is evaluated against the active worksheet, and the sheet to
                        // print is taken from the resulting range.
                        var sh = (WebSheet) printRange.Worksheet;
                        // The sheet's current print area is recorded before it is overwritten so
                        // the outer finally can restore it even when rendering fails.
                        originalPrintArea.Add(new Tuple<WebSheet, string>(sh, sh.Worksheet.PageSetup.PrintArea));

                        // Setting the print area to the evaluated range limits the printed output
                        // of that sheet to just the range.
                        sh.Worksheet.PageSetup.PrintArea = printRange.GetAddress();
                        printItems.Add(sh);
                    }
                    else
                    {
                        //Print current worksheet
                        printItems.Add(book.ActiveWebSheet);
                    }

                    foreach (WebSheet s in book.WebSheets)
                    {
                        Worksheet.Visibility newState = printItems.Contains(s) ? Worksheet.Visibility.Visible : Worksheet.Visibility.Hidden;
                        if (s.Visible != newState)
                        {
                            originalVisibilities.Add(new Tuple<WebSheet, Worksheet.Visibility>(s, s.Visible));
                        }

                    }

                    byte[] ssgData;
                    using (var outStream = new MemoryStream())
                    {
                        // From here on GemBox works on its own copy of the workbook; every later
                        // change to file alters only the PDF output, never the SpreadsheetGear
                        // workbook.
                        book.Workbook.SaveToStream(outStream, SpreadsheetGear.FileFormat.OpenXMLWorkbook);
                        ssgData = outStream.ToArray();
                    }


                    using (var inStream = new MemoryStream(ssgData))
                    {
                        var loadOptions = new XlsxLoadOptions();
                        var file = ExcelFile.Load(inStream, loadOptions);

                        // Names are compared with ==, which is ordinal and case-sensitive; sheets
                        // whose names are not in this list are removed from the GemBox copy.
                        var printSheetNames = printItems.Select(x => ((Worksheet)x).Name).ToArray();
                        // ToArray takes a snapshot so sheets can be removed from file.Worksheets
                        // while looping over them.
                        foreach(var sh in file.Worksheets.ToArray())
                        {
                            if (!printSheetNames.Any(x => x == sh.Name))
                            { 
                                file.Worksheets.Remove(sh.Name);
                            }
                        }

                        // Only the "sheets:" form reorders; in the other forms the printed order
                        // is the workbook order.
                        if (printSheets)
                        {
                            int count = 0;
                            foreach (WebSheet s in printItems)
                            {
                                // With file order [Detail, Summary] and request [Summary, Detail],
                                // Summary is at index 1 when count is 0, so Move(1, 0) gives
                                // [Summary, Detail], and Detail already sits at index 1. A name
                                // not found falls back to count, so no move is made for it.
                                int idx = (file.Worksheets.FirstOrDefault(ws => ws.Name == ((Worksheet)s).Name))?.Index ?? count;
                                if (idx != count)
                                {
                                    file.Worksheets.Move(idx, count);
                                }
                                ++count;
                            }
                        }

                        // One serialiser is shared by all sheets for conditional-format styling.
                        // SupportDataUrls lets it return background images as data: URLs, which
                        // SetBackgroundImage decodes.
                        var htmlTableSerialiser = new HtmlTableSerialiser();
                        htmlTableSerialiser.Book = book;
                        htmlTableSerialiser.SupportDataUrls = true;
                        
                        foreach (var sh in file.Worksheets)
                        {
                            // The source sheet is looked up by the GemBox sheet's name, so the two
                            // workbooks must keep identical sheet names.
                            ApplyConditionalFormats(sh, (WebSheet)book.Worksheets[sh.Name], htmlTableSerialiser, context);

                            if (pageOffset.HasValue && 
                                sh == file.Worksheets.First()) // only need to update first sheet in case the others are generated to then be merged into 
                                                               // the generated first sheet (see PdfRenderer.MergePdfsAndWritePageNumbers)
                            {
                                // With pageOffset 3, numbering starts at 4, continuing after the
                                // three pages of the preceding PDF.
                                sh.PrintOptions.StartPageNumber = pageOffset.Value + 1;
                                sh.PrintOptions.UseStartPageNumber = true;
                            }

                            // Header and footer images are read from this folder unless the book
                            // is an in-memory report (see GetImage).
                            FixHeaderFooters(sh, book, context.Server.MapPath("~/Repository/__images__"));
                        }

                        // Runs after the conditional formats and header fixes and before the PDF
                        // save, so the shape bitmaps are part of the rendered pages.
                        AddShapeImages(book, file);

                        // just for first page header/footer, as we can't set these becase they're not supported in xlsx
                        SetupFirstPageHeaderFooters(book, file);

                        // The culture is switched for the save so number and date text produced
                        // from the current culture during rendering follows the workbook; the
                        // finally puts the thread's culture back even if saving throws.
                        CultureInfo original = Thread.CurrentThread.CurrentCulture;
                        try
                        {
                            Thread.CurrentThread.CurrentCulture = book.CurrentCulture;

                            using (var data = new MemoryStream())
                            {
                                var saveOptions = new PdfSaveOptions();
                                // EntireFile renders every remaining worksheet, which at this
                                // point are exactly the sheets chosen for printing.
                                saveOptions.SelectionType = SelectionType.EntireFile;

                                file.Save(data, saveOptions);
                                var pdf = data.ToArray();

                                // workbook slicers can only be added after the GemBox render as workbook slicers 
                                // are not exported to xlsx
                                using (var pdfStream = new MemoryStream(pdf))
                                {
                                    using (var pdfDoc = GemBox.Pdf.PdfDocument.Load(pdfStream))
                                    {
                                        if (book.DimensionSlicers.Print)
                                        {
                                            // The document is saved again only when slicer pages
                                            // were actually added; otherwise the first render's
                                            // bytes are returned as they are.
                                            if (HandleWorkbookSlicerPage(book, printItems, pdfDoc))
                                            {
                                                using (var resultStream = new MemoryStream())
                                                {
                                                    pdfDoc.Save(resultStream, GemBox.Pdf.SaveOptions.Pdf);
                                                    pdf = resultStream.ToArray();
                                                }
                                            }
                                        }

                                        // Counted after any slicer pages are added, so the count
                                        // includes them.
                                        pageCount = pdfDoc.Pages.Count;
                                    }
                                }

                                // Returned inside the culture try, so the finally restores the
                                // culture before the caller gets the bytes.
                                return pdf;
                            }

                        }
                        finally
                        {
                            if (original != null)
                            {
                                Thread.CurrentThread.CurrentCulture = original;
                            }
                        }
                    }

                }
            }
            finally
            {
                // Runs whether or not rendering succeeded, putting back each print area replaced
                // by the "range:" branch.
                foreach (var rResults in originalPrintArea)
                {
                    rResults.Item1.Worksheet.PageSetup.PrintArea = rResults.Item2;
                }

                foreach (var rResults in originalVisibilities)
                {
                    rResults.Item1.Visible = rResults.Item2;
                }
            }
        }

        /// <summary>
        /// Renders the slicer presentation to PDF with GemBox.Presentation, loads it as a
        /// GemBox.Pdf document and clones its pages into pdfDoc. Returns false and leaves pdfDoc
        /// untouched when no slicer applies to the printed sheets.
        /// </summary>
        private static bool HandleWorkbookSlicerPage(WebBook book, List<WebSheet> printItems, GemBox.Pdf.PdfDocument pdfDoc)
        {
            var wbSlSlideDoc = GetWorkbookSlicersPresentation(book, printItems);
            if (wbSlSlideDoc != null)
            {
                using (var data = new MemoryStream())
                {
                    var saveOptions = GemBox.Presentation.SaveOptions.Pdf;
                    wbSlSlideDoc.Save(data, saveOptions);
                    using (var slicerPdf = GemBox.Pdf.PdfDocument.Load(data))
                    {
                        foreach (var page in slicerPdf.Pages)
                        {
                            // PrintAddToEnd places slicer pages after the worksheet pages;
                            // otherwise each page is inserted at position 0, ahead of the
                            // worksheet pages.
                            if (book.DimensionSlicers.PrintAddToEnd)
                            {
                                pdfDoc.Pages.AddClone(page);
                            }
                            else
                            {
                                pdfDoc.Pages.InsertClone(0, page);
                            }
                        }
                    }
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds a one-slide presentation listing each workbook slicer shown on at least one
        /// printed sheet, with its title and selected captions, either as a bordered table or as
        /// paragraphs in a text box. Returns null when no slicer qualifies. Slide size and margins
        /// come from the first printed sheet.
        /// </summary>
        public static GemBox.Presentation.PresentationDocument GetWorkbookSlicersPresentation(WebBook book, List<WebSheet> printItems)
        {
            // iterate in order to make sure WB slicers come first and start on a new page
            var printSlObj = new List<TalmeVio.Web.Mvc.Model.WorkbookDimensionSlicer>();
            foreach (var wbSl in book.DimensionSlicers)
            {
                foreach (WebSheet s in printItems)
                {
                    if (wbSl.AvailableOnAllSheets || wbSl.IsVisibleOnSheet(s.Name))
                    {
                        printSlObj.Add((TalmeVio.Web.Mvc.Model.WorkbookDimensionSlicer)wbSl);
                        // The break stops at the first matching sheet, so a slicer shown on
                        // several printed sheets is listed once; order follows
                        // book.DimensionSlicers.
                        break;
                    }
                }
            }

            // printSlObj can only be non-empty when printItems had at least one sheet, so the
            // First() call below always finds an element.
            if (printSlObj.Count > 0)
            {
                var wbSlSlideDoc = new GemBox.Presentation.PresentationDocument();
                var wbSlSlide = wbSlSlideDoc.Slides.AddNew();

                WebSheet printSheet = printItems.First();
                PdfRenderer.GetPaperSize(printSheet.Worksheet, out var paperWidth, out var paperHeight);
                wbSlSlideDoc.SlideSize.Width = GemBox.Presentation.Length.From(paperWidth, GemBox.Presentation.LengthUnit.Point);
                wbSlSlideDoc.SlideSize.Height = GemBox.Presentation.Length.From(paperHeight, GemBox.Presentation.LengthUnit.Point);
                // The orientation is set to portrait whatever the sheet's page setup says; only
                // width and height come from the paper size.
                wbSlSlideDoc.SlideSize.Orientation = GemBox.Presentation.Orientation.Portrait;

                // The box is inset by the left margin on both sides and the top margin top and
                // bottom; with paper 612 wide and a left margin of 54, the box is 504 wide.
                var slToTB = wbSlSlide.Content.AddTextBox(printSheet.Worksheet.PageSetup.LeftMargin,
                                                                     printSheet.Worksheet.PageSetup.TopMargin,
                                                                     paperWidth - printSheet.Worksheet.PageSetup.LeftMargin * 2,
                                                                     paperHeight - printSheet.Worksheet.PageSetup.TopMargin * 2);

                // The title paragraph is added only when a print title is set, centred in the box.
                if (!string.IsNullOrEmpty(book.DimensionSlicers.PrintTitle))
                {
                    var para = slToTB.AddParagraph();
                    para.AddRun(book.DimensionSlicers.PrintTitle);
                    para.Format.Alignment = GemBox.Presentation.HorizontalAlignment.Center;
                }

                // Two empty paragraphs put space between the title and the slicer lines that
                // follow in text mode.
                slToTB.AddParagraph();
                slToTB.AddParagraph();

                GemBox.Presentation.Tables.Table slTable = null;
                if (book.DimensionSlicers.PrintAsTable)
                {
                    // The table starts 40 units below the top margin so it sits under the title
                    // paragraph in the text box.
                    slTable = wbSlSlide.Content.AddTable(printSheet.Worksheet.PageSetup.LeftMargin,
                                                         printSheet.Worksheet.PageSetup.TopMargin+40,
                                                         paperWidth - printSheet.Worksheet.PageSetup.LeftMargin*2,
                                                         paperHeight - printSheet.Worksheet.PageSetup.TopMargin*2);

                    // With paper 612 wide, selections-only mode uses one 612 column; otherwise two
                    // columns of 306, one for titles and one for selections.
                    var colWidth = book.DimensionSlicers.PrintSelectionsOnly ? paperWidth : paperWidth/2;

                    slTable.Columns.AddNew(GemBox.Presentation.Length.From(colWidth, GemBox.Presentation.LengthUnit.Point));
                    
                    if (!book.DimensionSlicers.PrintSelectionsOnly) { 
                        slTable.Columns.AddNew(GemBox.Presentation.Length.From(colWidth, GemBox.Presentation.LengthUnit.Point));
                }
                }

                foreach (TalmeVio.Model.WorkbookDimensionSlicer wbSl in printSlObj)
                {
                    // The builder is created only to get the slicer's display title.
                    var toDr = new DimensionSliceBuilder(wbSl.Slicer, null, book);
                    var title = toDr.GetTitle();
                    // Selected captions are joined with ", "; a slicer with no caption list
                    // contributes an empty string instead of failing.
                    var selections = ((TalmeVio.Web.Mvc.Model.DimensionSlicer)wbSl.Slicer).MembersSelectedCaptions?.Join(", ") ?? "";
                    
                    GemBox.Presentation.TextRun run;
                    if (book.DimensionSlicers.PrintAsTable)
                    {
                        // Each slicer gets one row with a fixed height of 20 points.
                        var row = slTable.Rows.AddNew(GemBox.Presentation.Length.From(20, GemBox.Presentation.LengthUnit.Point));

                        if (!book.DimensionSlicers.PrintSelectionsOnly) { 
                            var titleCell = row.Cells.AddNew();
                            FormatForWbSlicerPrint(titleCell.Text.AddParagraph().AddRun(title));
                            FormatForWbSlicerPrint(titleCell);
                        }

                        var selectionCell = row.Cells.AddNew();
                        FormatForWbSlicerPrint(selectionCell);
                        FormatForWbSlicerPrint(selectionCell.Text.AddParagraph().AddRun(selections));
                    }
                    else
                    {
                        // Without a table, each slicer becomes one paragraph: "Title: a, b", or
                        // just "a, b" in selections-only mode.
                        var para = slToTB.AddParagraph();
                        if (book.DimensionSlicers.PrintSelectionsOnly)
                        {
                            run = para.AddRun(selections);
                        }
                        else { 
                            run = para.AddRun(title+": "+selections);
                        }

                        FormatForWbSlicerPrint(run);
                    }
                }
                
                return wbSlSlideDoc;
            }

            return null;
        }

        /// <summary>
        /// Every border line drawn by the table overloads is solid black with width 0.75.
        /// </summary>
        private static void FormatForWbSlicerPrint(GemBox.Presentation.LineFormat l)
        {
            l.Fill.SetSolid(GemBox.Presentation.Color.FromName(GemBox.Presentation.ColorName.Black));
            l.Width = 0.75;
            l.DashType = GemBox.Presentation.LineDashType.Solid;
        }
        /// <summary>
        /// Clears the cell fill and gives all four borders the same line format, so the table
        /// prints as a plain black grid.
        /// </summary>
        private static void FormatForWbSlicerPrint(GemBox.Presentation.Tables.TableCell cell)
        {
            cell.Format.Fill.SetNone();
            FormatForWbSlicerPrint(cell.Format.TopBorderLine);
            FormatForWbSlicerPrint(cell.Format.LeftBorderLine);
            FormatForWbSlicerPrint(cell.Format.RightBorderLine);
            FormatForWbSlicerPrint(cell.Format.BottomBorderLine);
        }

        /// <summary>
        /// Sets Calibri 12, black, not bold; a null run is ignored.
        /// </summary>
        private static void FormatForWbSlicerPrint(GemBox.Presentation.TextRun run)
        {
            if (run != null) {
                run.Format.Font = "Calibri";
                run.Format.Size = 12;
                run.Format.Fill.SetSolid(GemBox.Presentation.Color.FromName(GemBox.Presentation.ColorName.Black));
                run.Format.Bold = false;
            }
        }


        /// <summary>
        /// Copies the first-page header and footer texts kept in AdditionalPageSetupInfo onto the
        /// GemBox first page, for sheets that were kept for printing. It runs after
        /// FixHeaderFooters in PrintToPdf, so text written here is not passed through the &amp;F
        /// and &amp;N replacements.
        /// </summary>
        private static void SetupFirstPageHeaderFooters(WebBook book, ExcelFile file)
        {
            foreach (WebSheet s in book.Worksheets)
            {
                if (file.Worksheets.Contains(s.Name))
                {
                    ExcelWorksheet sh = file.Worksheets[s.Name];
                    
                    if (s.AdditionalPageSetupInfo.IsFirstPageDifferent)
                    {
                        sh.HeadersFooters.FirstPage.Header.LeftSection.Content = s.AdditionalPageSetupInfo.FirstLeftHeader;
                        sh.HeadersFooters.FirstPage.Header.CenterSection.Content = s.AdditionalPageSetupInfo.FirstCenterHeader;
                        sh.HeadersFooters.FirstPage.Header.RightSection.Content = s.AdditionalPageSetupInfo.FirstRightHeader;
                        sh.HeadersFooters.FirstPage.Footer.LeftSection.Content = s.AdditionalPageSetupInfo.FirstLeftFooter;
                        sh.HeadersFooters.FirstPage.Footer.CenterSection.Content = s.AdditionalPageSetupInfo.FirstCenterFooter;
                        sh.HeadersFooters.FirstPage.Footer.RightSection.Content = s.AdditionalPageSetupInfo.FirstRightFooter;
                    }
                }
            }
        }

        /// <summary>
        /// The default page is always processed; even-page and first-page sections only when the
        /// GemBox sheet already has them.
        /// </summary>
        private static void FixHeaderFooters(ExcelWorksheet sh, WebBook book, string imagePath)
        {
            FixHFPage(sh.HeadersFooters.DefaultPage, book, sh, imagePath);

            if (sh.HeadersFooters.HasEvenPage)
            {
                FixHFPage(sh.HeadersFooters.EvenPage, book, sh, imagePath);
            }

            if (sh.HeadersFooters.HasFirstPage)
            {
                FixHFPage(sh.HeadersFooters.FirstPage, book, sh, imagePath);
            }
        }

        /// <summary>
        /// Processes all six sections of a page, pairing each with the matching HeaderOrFooter
        /// position so images land in the right section.
        /// </summary>
        private static void FixHFPage(HeaderFooterPage page, WebBook book, ExcelWorksheet sh, string imagePath)
        {
            FixHFSection(page.Footer.LeftSection, book, sh, HeaderOrFooter.Positions.LeftFooter, imagePath);
            FixHFSection(page.Footer.CenterSection, book, sh, HeaderOrFooter.Positions.CenterFooter, imagePath);
            FixHFSection(page.Footer.RightSection, book, sh, HeaderOrFooter.Positions.RightFooter, imagePath);
            FixHFSection(page.Header.LeftSection, book, sh, HeaderOrFooter.Positions.LeftHeader, imagePath);
            FixHFSection(page.Header.CenterSection, book, sh, HeaderOrFooter.Positions.CenterHeader, imagePath);
            FixHFSection(page.Header.RightSection, book, sh, HeaderOrFooter.Positions.RightHeader, imagePath);
        }

        /// <summary>
        /// Adds at most one image for the section's position, then replaces the &amp;F token with
        /// the publication name and &amp;N with TotalPageCountPlaceHolder.
        /// </summary>
        private static void FixHFSection(HeaderFooterSection section, WebBook book, ExcelWorksheet sh, HeaderOrFooter.Positions position, string imagePath)
        {
            string content = section.Content;

            // Only the first entry with a matching position is used; a position with no entry gets
            // no image.
            HeaderOrFooter hfs = ((WebSheet) book.Worksheets[sh.Name]).HeadersAndFooters.FirstOrDefault(x => x.Position == position);
            if (hfs != null)
            {
                // Whatever format the stored image is in, it is decoded and re-encoded as PNG
                // before being appended, with width and height truncated to whole numbers.
                using (Image img = Image.FromStream(new MemoryStream(GetImage(book, hfs.Image, imagePath))))
                {
                    var ms = new MemoryStream();
                    img.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                    section.AppendPicture(ms, ExcelPictureFormat.Png,  (int)hfs.Width, (int)hfs.Height);
                }
            }

            // Content is captured before the picture is appended and written back here, so the
            // replacements below start from the section text as it was on entry.
            section.Content = content;

            // The replacement ignores case, so &f also becomes the publication name.
            section.Content = section.Content.Replace("&F", book.PublicationInfo.Name, StringComparison.InvariantCultureIgnoreCase);

            // all GemBox ways of showing total page count seem to break other in page number settings, hence use of placeholder and replacement
            section.Content = section.Content.Replace("&N", TotalPageCountPlaceHolder, StringComparison.InvariantCultureIgnoreCase);
        }

        private static void AddShapeImages(WebBook book, ExcelFile file)
        {
            foreach (WebSheet s in book.Worksheets)
            {
                var currentZoom = s.Worksheet.WindowInfo.Zoom; // we're using the SpreadsheetGear engine to render shapes, make sure it's snapped in, for translations between pixels and excel points
                s.Worksheet.WindowInfo.Zoom = 300;
                try
                {
                    // With a ratio of 1.5 the scalar is 4.5, so a group 100 points wide becomes a
                    // 450-pixel-wide bitmap.
                    float dpiScalar = book.WindowInfo.PointToPixelRatio * 3;

                    if (file.Worksheets.Contains(s.Name))
                    {
                        // Names of shapes already drawn into a group bitmap; the ungrouped pass
                        // below skips them so they are not drawn twice.
                        List<string> grouped = new List<string>();

                        ExcelWorksheet sh = file.Worksheets[s.Name];
                        // Each group is flattened into one bitmap covering the group plus any
                        // child that reaches past it, then placed at the group's position.
                        foreach (GroupedShape gs in s.GroupedShapes)
                        {
                            var height = gs.Height;
                            var width = gs.Width;
                            var tmpList = new List<Tuple<IShape, System.Drawing.RectangleF>>();
                            foreach (var gsi in gs.GroupedItems)
                            {                 
                                var child = book.FindSsgChartShape(s.Name, gsi.Name, StringComparison.Ordinal);
                                if (child != null)
                                {
                                    var loc = GetShapeLocation((WebSheet) book.Worksheets[s.Name], child, sh);
                                    // Bounds grow to fit children: group left 10 and width 60,
                                    // with a child at left 30 and width 50, gives max(30 - 10 +
                                    // 50, 60) = 70.
                                    width = Math.Max(loc.Left - gs.Left + (int) loc.Width, width);
                                    height = Math.Max(loc.Top - gs.Top + (int) loc.Height, height);
                                    tmpList.Add(new Tuple<IShape,System.Drawing.RectangleF>(child,loc));
                                }
                            }
                            // The bitmap is sized in pixels from the grown bounds in points.
                            using (Bitmap bmp = new Bitmap((int)(width * dpiScalar), (int)(height * dpiScalar)))
                            {

                                using (Graphics g = Graphics.FromImage(bmp))
                                {
                                    foreach (var i in tmpList)
                                    {
                                        var child = i.Item1;
                                        var loc = i.Item2;
                                        grouped.Add(child.Name);
                                        SpreadsheetGear.Drawing.Image spreadsheetGearDrawingImage = new SpreadsheetGear.Drawing.Image(child);
                                        spreadsheetGearDrawingImage.BackgroundBrush = System.Drawing.Brushes.Transparent;

                                        // Each child is drawn at its offset from the group's
                                        // top-left corner, scaled from points to bitmap pixels by
                                        // the same factor as the bitmap.
                                        var left = (int) ((loc.Left - gs.Left) * dpiScalar);
                                        var top = (int) ((loc.Top - gs.Top) * dpiScalar);
                                        var imgWidth = (int) (loc.Width * dpiScalar);
                                        var imgHeight = (int) (loc.Height * dpiScalar);

                                        var rect = new System.Drawing.Rectangle(left, top, imgWidth, imgHeight);
                                        using (var bmpShape = spreadsheetGearDrawingImage.GetBitmap())
                                        {
                                            g.DrawImage(bmpShape, rect);
                                        }
                                    }
                                }

                                // The picture is placed in points at the group's left and top with
                                // the grown width and height, the same area the bitmap covers.
                                var pos = new System.Drawing.RectangleF(gs.Left, gs.Top, width, height);
                                AddShapeImage(sh, bmp, pos, gs.Name);
                            }
                        }

                        //un grouped shapes                       

                        foreach (IShape shp in s.Worksheet.Shapes.OfType<IShape>())
                        {
                            // Besides the excluded types, hidden shapes and shapes already drawn
                            // inside a group bitmap are skipped.
                            if (shp.Visible && 
                                !grouped.Contains(shp.Name) && 
                                shp.Type != ShapeType.FreeForm &&      //can't handle shapes constructed from Bezier curves
                                shp.Type != ShapeType.Callout &&       //There's an issue with shape callouts in SSG where they return empty string for shp.Name                                       
                                shp.Type != ShapeType.Line                                                          
                            )
                            {
                                // The position is worked out before rendering so that the error
                                // log below can report it if rendering fails.
                                var pos = GetShapeLocation(s, shp, sh);

                                SpreadsheetGear.Drawing.Image spreadsheetGearDrawingImage = new SpreadsheetGear.Drawing.Image(shp);
                                spreadsheetGearDrawingImage.BackgroundBrush = System.Drawing.Brushes.Transparent;
                                try
                                {
                                    using (var bmp = spreadsheetGearDrawingImage.GetBitmap())
                                    {
                                        AddShapeImage(sh, bmp, pos, shp.Name);
                                    }
                                }
                                catch (Exception e)
                                {
                                    // Reading the name is guarded separately so that logging
                                    // cannot throw out of the catch; a failed read is logged as
                                    // "unknown".
                                    string shpName;
                                    try
                                    {
                                        shpName = shp.Name;
                                    }
                                    catch
                                    {
                                        shpName = "unknown";
                                    }
                                    // A shape that fails to render is logged and skipped, and the
                                    // loop carries on with the remaining shapes.
                                    ServiceProvider.Current.GetInstance<TalmeVioLogger>().Error(e, "Error in AddShapeImages for {worksheet}!{shapeName} as {pos}", s.Name, shpName, pos);
                                }
                            }
                        }
                    }
                }
                finally
                {
                    // Restores the zoom changed to 300 above, even when rendering a shape throws.
                    s.Worksheet.WindowInfo.Zoom = currentZoom;
                }
            }
        }

        /// <summary>
        /// In-memory reports take the image bytes from SupportFiles by name; otherwise they are
        /// read from strPath joined to strName with a backslash.
        /// </summary>
        private static byte[] GetImage(WebBook book, string strName, string strPath)
        {
            byte[] buff = null;
            if (book.IsInMemoryReport)
            {
                buff = book.SupportFiles[strName];
            }
            else
            {
                buff = File.ReadAllBytes(strPath + @"\" + strName);
            }

            return buff;
        }

        /// <summary>
        /// Places bmp as a PNG picture at pos in points, then removes any GemBox shape or chart
        /// carrying the same name so the xlsx-loaded object does not also appear in the PDF.
        /// </summary>
        private static void AddShapeImage(ExcelWorksheet gemsh, Bitmap bmp, System.Drawing.RectangleF pos, string shapename)
        {            
            var ms = new MemoryStream();
            bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                    
            var pic = gemsh.Pictures.Add(ms, ExcelPictureFormat.Png, pos.Left, pos.Top, pos.Width,
                                         pos.Height, LengthUnit.Point);
            // Free floating keeps the picture at its point position regardless of later row or
            // column sizing.
            pic.Position.Mode = PositioningMode.FreeFloating;

            // Only the first shape with a matching name is removed; the same goes for charts
            // below.
            var existingShp = gemsh.Shapes.FirstOrDefault(c => c.Metadata.Name == shapename);
            if (existingShp != null)
            {
                gemsh.Shapes.Remove(existingShp);
            }

            //just in case the shape is graphed as a chart?
            var existinChrt = gemsh.Charts.FirstOrDefault(c => c.Metadata.Name == shapename);
            if (existinChrt != null)
            {
                gemsh.Charts.Remove(existinChrt);
            }                    
        }

        /// <summary>
        /// Maps a SpreadsheetGear shape onto the GemBox sheet by keeping its fractional offset
        /// within its top-left and bottom-right anchor cells. Those fractions are then reapplied to
        /// the same cells' GemBox widths and heights, whose positions come from GetLeft and GetTop.
        /// </summary>
        private static RectangleF GetShapeLocation(WebSheet ws, IShape s, ExcelWorksheet sh)
        {
            // Anchor cells come from SpreadsheetGear row and column indexes and are looked up at
            // the same indexes in the GemBox sheet.
            ExcelCell cellStart = sh.Cells[s.TopLeftCell.Row, s.TopLeftCell.Column];
            ExcelCell cellEnd = sh.Cells[s.BottomRightCell.Row, s.BottomRightCell.Column];

            //How different SpreadsheetGear and GemBox interpret shape positions was mostly a trail-and-error affair.
            //These number were adjusted based on the output from the three example reports (default, misc charts, and misc shapes)
            double cellStartLeft = ws.Worksheet.WindowInfo.ColumnToPoints(cellStart.Column.Index);
            double cellStartWidth = (ws.Worksheet.WindowInfo.ColumnToPoints(cellStart.Column.Index + 1) - cellStartLeft);

            double cellStartTop = ws.Worksheet.WindowInfo.RowToPoints(cellStart.Row.Index);
            double cellStartHeight = (ws.Worksheet.WindowInfo.RowToPoints(cellStart.Row.Index + 1) - cellStartTop);

            double cellEndLeft = ws.Worksheet.WindowInfo.ColumnToPoints(cellEnd.Column.Index);
            double cellEndWidth = (ws.Worksheet.WindowInfo.ColumnToPoints(cellEnd.Column.Index + 1) - cellEndLeft);

            double cellEndTop = ws.Worksheet.WindowInfo.RowToPoints(cellEnd.Row.Index);
            double cellEndHeight = (ws.Worksheet.WindowInfo.RowToPoints(cellEnd.Row.Index + 1) - cellEndTop);

            // If the start cell begins at 100 points and is 50 wide, a shape left of 125 gives
            // 0.5; a zero-width or zero-height cell gives 1, placing the edge at the cell's far
            // side.
            double dblLeftAdjust = cellStartWidth == 0 ? 1 : (s.Left - cellStartLeft) / cellStartWidth;
            double dblTopAdjust =  cellStartHeight == 0 ? 1 : (s.Top - cellStartTop) / cellStartHeight;
            double dblRightAdjust = cellEndWidth == 0 ? 1 : (s.Left + s.Width - cellEndLeft) / cellEndWidth;
            double dblBottomAdjust = cellEndHeight == 0 ? 1 : (s.Top + s.Height - cellEndTop) / cellEndHeight;

            // Continuing the example, a GemBox column at 110 that is 60 wide puts the shape's left
            // edge at 110 + 60 × 0.5 = 140.
            double left = GetLeft(cellStart) + cellStart.Column.GetWidth(LengthUnit.Point) * dblLeftAdjust;
            double right = GetLeft(cellEnd) + cellEnd.Column.GetWidth(LengthUnit.Point) * dblRightAdjust;
            
            double top = GetTop(cellStart) + cellStart.Row.GetHeight(LengthUnit.Point) * dblTopAdjust;
            double bottom = GetTop(cellEnd) + cellEnd.Row.GetHeight(LengthUnit.Point) * dblBottomAdjust;
            double width = right - left;
            double height = bottom - top;

            return new RectangleF((float)left, (float)top, (float)width, (float)height);

        }

        /// <summary>
        /// Adds up the heights in points of all visible rows above the cell; hidden rows add
        /// nothing, and row 0 gives 0.
        /// </summary>
        private static double GetTop(ExcelCell cell)
        {
            double top = 0;
            for (int row = 0; row < cell.Row.Index; row++)
            {
                ExcelRow r = cell.Worksheet.Rows[row];
                if (!r.Hidden)
                {
                    top += r.GetHeight(LengthUnit.Point);
                }
            }

            return top;
        }

        /// <summary>
        /// Adds up the widths in points of all visible columns left of the cell; hidden columns add
        /// nothing, and column 0 gives 0.
        /// </summary>
        private static double GetLeft(ExcelCell cell)
        {
            double left = 0;
            for (int col = 0; col < cell.Column.Index; col++)
            {
                ExcelColumn c = cell.Worksheet.Columns[col];
                if (!c.Hidden)
                {
                    left += c.GetWidth(LengthUnit.Point);
                }
            }

            return left;
        }

        /// <summary>
        /// For every cell in the GemBox sheet's used range whose source cell has format conditions,
        /// asks the HTML serialiser for the CSS that conditional formatting would produce. It then
        /// maps the supported properties onto the GemBox cell style. Cells without conditions keep
        /// the styling that came through the xlsx.
        /// </summary>
        private static void ApplyConditionalFormats(ExcelWorksheet destsheet, WebSheet srcsheet, HtmlSerialiser htmlSerialiser, IContext context)
        {
            CellRange destRange = destsheet.GetUsedCellRange(true);
            // A sheet with no used range has nothing to restyle.
            if (destRange == null)
            {
                return;
            }
            foreach (var destcell in destRange)
            {
#pragma warning disable 618
                // The same row and column indexes are used on the SpreadsheetGear sheet, relying
                // on both workbooks having identical layout after the xlsx round trip.
                var srccell = srcsheet.Worksheet.Cells[destcell.Row.Index, destcell.Column.Index];
#pragma warning restore 618
                if (srccell.FormatConditions.Count > 0)
                {
                    Dictionary<string, string> cssstyles = new Dictionary<string, string>();
                    string text = srccell.Text;
                    // Fills cssstyles with the conditional format's effect; text is passed by
                    // reference but is not written back to the GemBox cell here.
                    htmlSerialiser.WriteConditionFormat(srcsheet, srccell, cssstyles, ref text, out _);
                    bool forceIncluded = false;
                    // May add text-align to cssstyles according to the value and number format, so
                    // numeric results can come out right-aligned.
                    HtmlSerialiser.FixTextAlignForNumberFormat(cssstyles, srccell.ValueType, srccell.NumberFormatType, srccell.NumberFormat, ref text, ref forceIncluded);
                    string backImage = "";
                    foreach (KeyValuePair<string, string> pair in cssstyles)
                    {
                        // Keys are compared in lower case; CSS properties not listed here are
                        // ignored.
                        switch (pair.Key.ToLower())
                        {
                            case "background-image":
                                // "url(data:image/png;base64,...)" becomes
                                // "data:image/png;base64,..."; quotes inside url() are not
                                // stripped.
                                backImage = pair.Value.Replace("url(", "").TrimEnd(')');
                                break;
                            case "background-color":
                                destcell.Style.FillPattern.SetSolid(System.Drawing.ColorTranslator.FromHtml(pair.Value));
                                break;
                            case "text-align":
                                // Only right alignment is applied; other alignment values leave
                                // the cell as it is.
                                if (pair.Value.ToLower() == "right")
                                {
                                    destcell.Style.HorizontalAlignment = HorizontalAlignmentStyle.Right;
                                }
                                break;
                            case "font-weight":
                                if (pair.Value.ToLower() == "bold")
                                {
                                    destcell.Style.Font.Weight = ExcelFont.BoldWeight;
                                }
                                break;
                            case "color":
                                destcell.Style.Font.Color = System.Drawing.ColorTranslator.FromHtml(pair.Value);
                                break;
                            case "font-style":
                                if (pair.Value.ToLower() == "italic")
                                {
                                    destcell.Style.Font.Italic = true;
                                }
                                break;
                            case "text-decoration":
                                if (pair.Value.ToLower() == "underline")
                                {
                                    destcell.Style.Font.UnderlineStyle = UnderlineStyle.Single;
                                }
                                break;
                            case "font-family":
                                destcell.Style.Font.Name = pair.Value;
                                break;
                            case "font-size":
                                // "12pt;" parses to 12, while "12pt" or "10.5pt;" fail TryParse
                                // and leave the font size unchanged.
                                if (int.TryParse(pair.Value.Replace("pt;", ""), out int iPtSize))
                                {
                                    destcell.Style.Font.Size = iPtSize;
                                }
                                break;
                        }
                    }
                    // The image is added after all other properties, once per cell, using the last
                    // background-image value seen.
                    if (!string.IsNullOrEmpty(backImage))
                    {
                        SetBackgroundImage(backImage, destcell, srccell, context);
                    }
                }
            }
        }

        /// <summary>
        /// Adds a background image as a picture anchored to dest. data: URLs are decoded, redrawn
        /// at 80% opacity and stretched horizontally to the column. Other URLs are resolved to a
        /// file and inserted slightly inset; condition-format icon paths are ignored.
        /// </summary>
        private static void SetBackgroundImage(string backImage, ExcelCell dest, IRange src, IContext context)
        {
            // A data: URL is decoded by PowerPointRenderer.GetImageStream; a null stream means
            // nothing is added.
            if (backImage.StartsWith("data"))
            {
                using (var generatedData = PowerPointRenderer.GetImageStream(backImage, out _, context))
                {
                    if (generatedData != null)
                    {
                        using (Image img = Image.FromStream(generatedData))
                        {
                            using (Bitmap bmp = new Bitmap(img.Width, img.Height))
                            {
                                using (Graphics g = Graphics.FromImage(bmp))
                                {
                                    ColorMatrix colorMatrix = new ColorMatrix();
                                    // Matrix33 scales the alpha channel, so the redrawn image is
                                    // 80% opaque.
                                    colorMatrix.Matrix33 = 0.8f;//Alpha
                                    using (var imgAttr = new ImageAttributes())
                                    {
                                        imgAttr.SetColorMatrix(colorMatrix, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);
                                        g.DrawImage(img, new System.Drawing.Rectangle(0, 0, img.Width, img.Height), 0, 0, bmp.Width, bmp.Height, GraphicsUnit.Pixel, imgAttr);
                                    }

                                    // If the GemBox column is 60 points wide and the source cell
                                    // 40 wide, the ratio is 1.5 and a 100-pixel-wide image is
                                    // added 150 wide.
                                    var imgCellRatio = dest.Column.GetWidth(LengthUnit.Point) / src.Width;

                                    var ms = new MemoryStream();
                                    bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                                    // Only the width is scaled; the height is kept at the image's
                                    // own pixel height.
                                    var pic = dest.Worksheet.Pictures.Add(ms, ExcelPictureFormat.Png, new AnchorCell(dest.Column, dest.Row, true), img.Width * imgCellRatio, img.Height, LengthUnit.Pixel);
                                    pic.Position.Mode = PositioningMode.FreeFloating;
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // Paths containing /Images/CondFmtIcons/ are skipped, and so are paths
                // TryGetFilePath cannot resolve.
                if (!backImage.Contains(@"/Images/CondFmtIcons/",StringComparison.OrdinalIgnoreCase) && TryGetFilePath(context, backImage, out string backImagePath))
                {
                    var pic =dest.Worksheet.Pictures.Add(backImagePath, new AnchorCell(dest.Column, dest.Row, true));
                    // Moving the picture 2 in from the top-left and shrinking it by 3 keeps it
                    // inside the cell edges.
                    pic.Position.Left += 2;
                    pic.Position.Top += 2;
                    pic.Position.Width -= 3;
                    pic.Position.Height -= 3;
                    pic.Position.Mode = PositioningMode.FreeFloating;
                }
            }
        }

        /// <summary>
        /// Prepares the report and renders it as a PDF
        /// </summary>
        /// <param name="context">The context to be used by SpreadsheetControls</param>
        /// <param name="applicationUrl">The url of services to be used by SpreadsheetControls and the javaScript in the page sent to the Headless Browser</param>
        /// <param name="openWorkbooks">The open workbooks collection</param>
        /// <param name="printDateTime">The printing date and time </param>
        /// <param name="book">Workbook to be rendered</param>
        /// <param name="area">Area option</param>
        /// <param name="imageQuality">Quality of rendered images</param>
        /// <param name="forcePrepareReport">Force the preparation of the report (even if it's already loaded at the OpenBook page)</param>
        /// <param name="reportId">The openid of the report</param>
        /// <param name="name">Out parameter: returns name of file to use for stored value</param>
        /// <param name="pageOffset">Number of pages preceding this PDF, used for the starting page number</param>
        /// <param name="pageCount">Out parameter: returns number of pages in PDF</param>
        /// <returns>Data for PDF</returns>
        public static byte[] RenderPdf(IContext context, string applicationUrl, DisposableObjectDictionary<MvcWorkbook> openWorkbooks,
                                       DateTime printDateTime, MvcWorkbook book, string area, string imageQuality, bool forcePrepareReport, Guid reportId, out string name, int? pageOffset, out int pageCount)
        {
            // The three out values from SetPdfCookies are not used further in this method.
            string combinedPdfPath;
            string p2PPath;
            bool incLdPixel;
            SetPdfCookies(context, applicationUrl, out combinedPdfPath, out p2PPath, out incLdPixel);

            byte[] data;

            // The PrepareReport scope is disposed only after PrintToPdf has returned its bytes, so
            // the report stays prepared for the whole render.
            using (PrepareReport(context, openWorkbooks, book, area, forcePrepareReport, reportId, false))
            {
                data = PrintToPdf(context, book.Book, area, pageOffset, out pageCount);
            }

            // A report without a publication name is named "My Report".
            name = book.Book.PublicationInfo.Name ?? "My Report";

            return data;
        }

        /// <summary>
        /// Reads each PDF file written by an earlier step, deletes it, counts the pages across all
        /// files, then merges them with the total written in place of the placeholder. A file that
        /// cannot be read within the retry window is left out of both the merge and the total.
        /// </summary>
        internal static byte[] MergePdfsAndWritePageNumbers(IEnumerable<string> xpsPaths)
        {
            var pdfsForPdf = new List<byte[]>();

            foreach (string x in xpsPaths)
            {
                // 30 attempts with a 50 ms pause after each failure give the 1.5 seconds mentioned
                // below.
                int count = 30;
                byte[] data = null;
                // Try for up to 1.5 sec to get the file - usually only takes a couple of attempts.
                while (count-- > 0)
                {
                    try
                    {
                        // The bytes are read and added once; if only File.Delete fails, later
                        // attempts retry just the delete, so no file is added twice.
                        if (data == null)
                        {
                            data = File.ReadAllBytes(x);
                            pdfsForPdf.Add(data);
                        }
                        File.Delete(x); //tidy up
                        break;
                    }
                    catch (IOException)
                    {
                        // Ignore - trying again
                    }

                    Thread.Sleep(50);
                }
            }

            // Every merged page shows this one total, so a PDF for a later part of the report
            // reports the page count of the whole set.
            int totalPages = 0;
            foreach (var pdf in pdfsForPdf)
            {
                using (var pdfStream = new MemoryStream(pdf))
                using (var pdfDoc = GemBox.Pdf.PdfDocument.Load(pdfStream))
                {
                    totalPages += pdfDoc.Pages.Count;
                }
            }

            return MergePdfsAndWritePageNumbers(pdfsForPdf, totalPages);
        }
        /// <summary>
        /// Walks a page's content tree, recursing into groups, and rewrites every text element
        /// whose text contains find. A match is found only when the whole placeholder lies inside
        /// one text element.
        /// </summary>
        private static void ReplaceAll(string find, string replace,GemBox.Pdf.Content.PdfContentElementCollection elements)
        {
            foreach (var ce in elements)
            {
                switch (ce.ElementType)
                {
                    case GemBox.Pdf.Content.PdfContentElementType.Text:
                        GemBox.Pdf.Content.PdfTextContent textElm = ce as GemBox.Pdf.Content.PdfTextContent;
                        string text = textElm.ToString();
                        if (text.Contains(find))
                        {
                            // The replaced text is re-encoded as a new PDF string and set on the
                            // element, changing only its characters while the element stays in
                            // place.
                            textElm.EncodedText = GemBox.Pdf.Content.Text.PdfEncodedContentString.Create(GemBox.Pdf.Objects.PdfString.Create(text.Replace(find,replace)));
                        }
                        break;
                    case GemBox.Pdf.Content.PdfContentElementType.Group:
                        GemBox.Pdf.Content.PdfContentGroup grpElm = ce as GemBox.Pdf.Content.PdfContentGroup;
                        ReplaceAll(find, replace, grpElm.Elements);
                        break;
                }
            }
        }

        /// <summary>
        /// Single-document version of the merge: replaces the placeholder on every page with
        /// pageCount and returns the saved bytes.
        /// </summary>
        internal static byte[] WritePageNumbers(byte[] pdf, int pageCount)
        {
            using (var outStream = new MemoryStream(pdf))
            {
                using (var doc = GemBox.Pdf.PdfDocument.Load(outStream))
                {
                    foreach (var page in doc.Pages)
                    {
                        ReplaceAll(TotalPageCountPlaceHolder, pageCount.ToString(), page.Content.Elements);
                    }

                    using (var inStream = new MemoryStream())
                    {
                        doc.Save(inStream);
                        return inStream.ToArray();
                    }
                }
            }
        }

        // combines pdfs and writes page numbers
        internal static byte[] MergePdfsAndWritePageNumbers(List<byte[]> pdfsForPdf, int pageCount)
        {
            // Each source page has its placeholder replaced before being cloned, so the merged
            // document ends up with the total on every page and keeps the input order.
            using (var combinedPdf = new GemBox.Pdf.PdfDocument())
            {
                foreach (var x in pdfsForPdf)
                {
                    using (var outStream = new MemoryStream(x))
                    {
                        using (var doc = GemBox.Pdf.PdfDocument.Load(outStream))
                        {
                            foreach (var page in doc.Pages)
                            {
                                ReplaceAll(TotalPageCountPlaceHolder, pageCount.ToString(), page.Content.Elements);
                                combinedPdf.Pages.AddClone(page);
                            }
                        }
                    }
                }

                using (var finalOutput = new MemoryStream())
                {
                    combinedPdf.Save(finalOutput);
                    return finalOutput.ToArray();
                }
            }
        }

        /// <summary>
        /// Merges PDFs through GemBox.Document instead of GemBox.Pdf by loading each file as a
        /// document model, copying its sections into one model and saving that as PDF; no
        /// page-number placeholder is replaced here.
        /// </summary>
        internal static byte[] MergePdfsGemBox(List<byte[]> pdfsForPdf)
        {
            var sourceDocument = new GemBox.Document.DocumentModel();
            foreach (var x in pdfsForPdf)
            {
                using (var inStream = new MemoryStream(x))
                {
                    // PreserveUnsupportedFeatures asks GemBox to keep content it cannot model so
                    // it can be written out again.
                    var loadOptions = new GemBox.Document.PdfLoadOptions() { PreserveUnsupportedFeatures = true };
                    var pdfDocument = GemBox.Document.DocumentModel.Load(inStream, loadOptions);

                    // Append all loaded document to a new document, using import function is required.
                    foreach (var section in pdfDocument.Sections)
                    {
                        // Sections must be imported into sourceDocument before they can be added,
                        // because they belong to the loaded document's model.
                        var importedSection = sourceDocument.Import(section, true, false);
                        sourceDocument.Sections.Add(importedSection);
                    }
                }
            }

            using (var outStream = new MemoryStream())
            {
                var saveOptions = new GemBox.Document.PdfSaveOptions();
                sourceDocument.Save(outStream, saveOptions);
                return outStream.ToArray();
            }
        }

    }
}
