/*
 * Turns the live parts of a workbook into static pictures and settings for an Excel or print
 * export, and later puts the workbook back. PrepareStaticWorkbook runs a fixed sequence of steps.
 * Each step renders one kind of floating object (slicers, maps, dashboards, dimension lists,
 * repeaters and others) to a PNG and lays it over the same cells through
 * AdjustFloatingObjectForSSG. Each step hands back the shapes it added. Those shapes, together
 * with replaced formulae, column-width undo actions, hidden charts and the current formula
 * options, are gathered into one ExcelFileExportSettings object. RestoreStaticWorkbook takes that
 * same settings object and reverses the recorded changes in its own order.
 */
using SpreadsheetGear;
using SpreadsheetGear.Advanced.Cells;
using SpreadsheetGear.Shapes;
using System;
using System.Collections.Generic;
using System.Collections;
using System.Web;
using System.Linq;
using System.Globalization;
using System.IO;
using System.Drawing;
using System.Threading.Tasks;
using System.Net;
using TalmeVio.Model;
using TalmeVio;
using TalmeVio.Data;
using TalmeVio.Xml.Serialization;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Mvc.View.DimensionSlicers;
using TalmeVio.Web.Mvc.View.Repeaters;
using TalmeVio.View;
using Range = TalmeVio.Model.Range;

namespace TalmeVio.Web.Mvc.View
{
	public partial class WebRendererWS : IRendererWS
	{
		private void AddDimensionListImages(	bool forPrinting,
                                                bool IsActive,
                                                out List<IShape> Shapes)
        {
            // The list is created before the early return, so callers get an empty list rather
            // than null when IsActive is set, unlike the map, slicer and dashboard variants.
            Shapes = new List<IShape>();
            if (IsActive) return;	// A switch to render the slicers as objects

			foreach (WebSheet sheet in Book.WebSheets)
            {
                foreach (TalmeVio.Model.DimensionSlicerList slicer in sheet.DimensionSlicerLists)
                {
                    if (slicer.Visible)
                    {
                        if (forPrinting && !slicer.PrintObject)
                            continue; // Skip slicers that are not printed when #NoPrint# is present

                        // The cast to the web model type throws InvalidCastException for a slicer
                        // list of any other type.
                        AddDimensionListImage((TalmeVio.Web.Mvc.Model.DimensionSlicerList)slicer, forPrinting, sheet, Shapes);
                    }
                }
            }
        }

        /// <summary>
        /// Renders one list at print DPI or window DPI, encodes it to PNG and places the picture
        /// over the cells the list covers. If rendering returns null or encoding fails, no shape is
        /// added for it.
        /// </summary>
        private void AddDimensionListImage( TalmeVio.Web.Mvc.Model.DimensionSlicerList list,
                                            bool forPrinting,
                                            WebSheet sheet,
                                            List<IShape> shapes)
        {
			DimensionSlicerListImageRenderer imageRenderer = new DimensionSlicerListImageRenderer(Book, list);
            
			using(Image image = imageRenderer.Render(forPrinting ? ServerSettings.PrintDpi : Book.WindowInfo.Dpi))
            {
                byte[] b;
                if (image != null && TryGetBytes(image, out b))
                {
                    var pos = AdjustFloatingObjectForSSG(sheet, list);
                    IShape shape = sheet.Worksheet.Shapes.AddPicture(b, pos.Left, pos.Top, pos.Width, pos.Height);
                    // Hiding the line removes the default picture border.
                    shape.Line.Visible = false;
                    shapes.Add(shape);
                }
            }
        }

		/// <summary>
		/// IsActive is not consulted here, so repeaters on non-dashboard sheets are converted on
		/// every call and the returned list is never null.
		/// </summary>
		private void AddRepeaterImages( bool forPrinting,
                                        bool IsActive,
                                        out List<IShape> Shapes)
        {
            Shapes = new List<IShape>();
            foreach (WebSheet sheet in Book.WebSheets)
            {
                if (!sheet.IsDashboard)
                {
                    foreach (Repeater repeater in sheet.Repeaters)
                    {
                        if (!((WebRepeater)repeater).Hidden)
                        {
                            if (forPrinting && !repeater.PrintObject)
                                continue; // Skip repeaters that are not printed when #NoPrint# is present

                            AddRepeaterImage((WebRepeater)repeater, forPrinting, sheet, Shapes);
                        }
                    }
                }
            }
        }

        private void AddRepeaterImage(	WebRepeater repeater,
										bool forPrinting,
										WebSheet sheet,
                                        List<IShape> shapes)
        {
			// The repeater renderer also takes the data engine and renders without a DPI argument,
			// unlike the slicer renderers.
			Repeaters.ImageRenderer imageRenderer = new Repeaters.ImageRenderer(DataEngine, Book, repeater);

			using(Image image = imageRenderer.Render())
            {
                byte[] b;
                if (image != null && TryGetBytes(image, out b))
                {
                    var pos = AdjustFloatingObjectForSSG(sheet, repeater);
                    IShape shape = sheet.Worksheet.Shapes.AddPicture(b, pos.Left, pos.Top, pos.Width, pos.Height);
                    shape.Line.Visible = false;
                    shapes.Add(shape);
                }
            }
        }

        private void AddDashboardImages(bool forPrinting,
                                        bool IsActive,
                                        out List<IShape> Shapes)
        {
            // Returns null rather than a list when IsActive is set; PrepareStaticWorkbook checks
            // for null before collecting, and RemoveShapes accepts null.
            if (IsActive)
            {
                Shapes = null;
                return;
            }
            
			Shapes = new List<IShape>();
            foreach (WebSheet sheet in Book.WebSheets)
            {
                if (sheet.IsDashboard)
                {
                    AddDashboardImages(forPrinting, sheet, Shapes);
                }
            }
		}    
        
        /// <summary>
        /// Draws a whole dashboard sheet as one A4-sized picture anchored at the top-left corner,
        /// then limits printing to the cells under that picture, on a single page.
        /// </summary>
        private void AddDashboardImages(bool forPrinting,
                                        WebSheet sheet,
                                        List<IShape> Shapes)
        {
            IWorksheet worksheet = sheet.Worksheet;

            // Ensure that width and height are based on A4.
            int Dpi = forPrinting ? ServerSettings.PrintDpi : Book.WindowInfo.Dpi;
            // 595 by 842 points is A4 portrait; landscape swaps the two, so a4width is always the
            // page's horizontal extent.
            double a4height = worksheet.PageSetup.Orientation == PageOrientation.Portrait ? 842.0 : 595.0;
            double a4width = worksheet.PageSetup.Orientation == PageOrientation.Portrait ? 595.0 : 842.0;

            DashboardImageRenderer renderer = new DashboardImageRenderer
            (
                DataEngine,
                Book,
                sheet,
                Shapes,
                CultureInfo.CurrentCulture,
                Dpi,
                Context.Server.MapPath("~/js/Maps/Polygons"),
                TalmeVio.Web.Licensing.LicenseCheck.MapGeneralAPIKey,
                forPrinting
            );

            // Create a textbox, which will be used to position the image
            var textbox = new TalmeVio.Web.Mvc.Model.Textbox();
            // The textbox carries the A4 rectangle at (0,0) so the same cell-mapping routine used
            // for real floating objects can convert it to worksheet points.
            textbox.Left = 0;
            textbox.Top = 0;
            textbox.Width = (float)a4width;
            textbox.Height = (float)a4height;

            // Create a picture with originally derived from an A4 page, which MUST be used
            var pos = AdjustFloatingObjectForSSG(sheet, textbox);
            IShape shape = worksheet.Shapes.AddPicture(renderer.GetImage(a4width, a4height), pos.Left, pos.Top, pos.Width, pos.Height);
            
            shape.Line.Visible = false;
            Shapes.Add(shape);

            // The print area runs from the cell under the picture's top-left corner to the cell
            // under its bottom-right corner, so nothing outside the dashboard is printed.
            worksheet.PageSetup.PrintArea = shape.TopLeftCell.Address + ":" + shape.BottomRightCell.Address;

            // Force SS to constrain rasterization to one page
            worksheet.PageSetup.FitToPages = true;
            worksheet.PageSetup.FitToPagesTall = 1;
            worksheet.PageSetup.FitToPagesWide = 1;
        }	

        private void AddMapImages(bool forPrinting,
                                        bool MapsActive,
                                        out List<IShape> Shapes)
        {
            // Returns null when MapsActive is set; otherwise maps on every non-dashboard sheet are
            // converted.
            if (MapsActive)
            {
                Shapes = null;
                return;
            }
			
			Shapes = new List<IShape>();
            foreach (WebSheet sheet in Book.WebSheets)
            {
                if (!sheet.IsDashboard)
                {
                    AddMapImages(forPrinting, sheet, Shapes);
                }
            }
        }

        private void AddMapImages(bool forPrinting,
                                        WebSheet sheet,
                                        List<IShape> Shapes)
        {
            IWorksheet worksheet = sheet.Worksheet;
			
			foreach (TalmeVio.Model.Map map in sheet.Maps)
			{
                // The cast to the web map type is needed to read Hidden; hidden maps are skipped
                // before the print check.
                if (!((TalmeVio.Web.Mvc.Model.Map)map).Hidden)
                {
                    if (forPrinting && !map.PrintObject)
                        continue; // Skip maps that are not printed when #NoPrint# is present
				
				    // The base is the window DPI even when printing; the doubling is the only
				    // print-specific change, e.g. 96 becomes 192 when printing with a map API key
				    // set.
				    int Dpi = Book.WindowInfo.Dpi;
				    if (forPrinting && !string.IsNullOrEmpty(TalmeVio.Web.Licensing.LicenseCheck.MapGeneralAPIKey))
				    {
					    Dpi *= 2; // Double the DPI, to make use of the higher-resolution maps that be requirested
				    }

                    TalmeVio.View.MapImageRenderer renderer = new TalmeVio.View.MapImageRenderer(
                        map,
                        CultureInfo.CurrentCulture,
                        Dpi,
                        Context.Server.MapPath("~/js/Maps/Polygons"),
                        TalmeVio.Web.Licensing.LicenseCheck.MapGeneralAPIKey,
                        TalmeVio.Web.Core.AppSettings.UseDefaultCredentialsForProxy);
				
					
                    var pos = AdjustFloatingObjectForSSG(sheet, (TalmeVio.Web.Mvc.Model.Map)map);
					
				    // The map is encoded inline rather than through TryGetBytes, so an exception
				    // from rendering or saving propagates out of PrepareStaticWorkbook rather than
				    // being logged and skipped.
				    using (var ms = new MemoryStream())
				    {
					    using (Bitmap image = renderer.GetImage())
					    {
						    image.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
					    }
					    
					    IShape shape = worksheet.Shapes.AddPicture(ms.ToArray(), pos.Left, pos.Top, pos.Width, pos.Height);
					    shape.Line.Visible = false;
					    Shapes.Add(shape);
				    }
                }
			}
        }

        private void AddSlicerImages(	bool forPrinting,
                                        bool SlicersActive,
                                        out List<IShape> Shapes)
        {
            // Same contract as the map step: null when SlicersActive is set, otherwise every
            // non-dashboard sheet is processed.
            if (SlicersActive)
            {
                Shapes = null;
                return;
            }
			
			Shapes = new List<IShape>();
            foreach (WebSheet sheet in Book.WebSheets)
            {
                if (!sheet.IsDashboard)
                {
                    AddSlicerImages(forPrinting, sheet, Shapes);
                }
            }
        }

        private void AddSlicerImages(	bool forPrinting,
                                        WebSheet sheet,
                                        List<IShape> Shapes)
        {
            IWorksheet worksheet = sheet.Worksheet;
			
			foreach (TalmeVio.Model.DimensionSlicer slicer in sheet.DimensionSlicers)
			{
                if (forPrinting && !slicer.PrintObject)
                    continue; // Skip slicers that are not printed when #NoPrint# is present
			
			    if (slicer.Visible)
			    {
				    // The slicer is cast to the web model type both for the renderer and for the
				    // position calculation.
				    DimensionSlicers.ImageRenderer imageRenderer = new DimensionSlicers.ImageRenderer(Book, (TalmeVio.Web.Mvc.Model.DimensionSlicer)slicer);
				    using(Image image = imageRenderer.Render(forPrinting ? ServerSettings.PrintDpi : Book.WindowInfo.Dpi))
				    {
                        byte[] b;
                        if (image != null && TryGetBytes(image, out b))
                        {
						    var pos = AdjustFloatingObjectForSSG(sheet, (TalmeVio.Web.Mvc.Model.DimensionSlicer)slicer);
						    IShape shape = worksheet.Shapes.AddPicture(b, pos.Left, pos.Top, pos.Width, pos.Height);
						    shape.Line.Visible = false;
						    Shapes.Add(shape);
                        }
				    }
			    }
			}
        }

        /// <summary>
        /// Encodes the image as PNG into a byte array and returns false instead of throwing, so
        /// callers just skip the object.
        /// </summary>
        private static bool TryGetBytes(Image image, out byte[] b)
        {
            try
            {
                using (var ms = new MemoryStream())
                {
                    image.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                    b = ms.ToArray();
                }
                return true;
            }
            catch (Exception e)
            {
                // The diagnostic values are nullable so that whatever could be read is logged and
                // the rest appear as null.
                Size? size = null;
                System.Drawing.Imaging.PixelFormat? pxfmt = null;
                int? flags = null;
                float? hr = null, vr = null;
                System.Drawing.Imaging.ImageFormat fmt = null;

                // Reading properties of an image that failed to save can itself throw; that second
                // failure is swallowed so the original exception is the one logged.
                try
                {
                    size = image.Size;
                    pxfmt = image.PixelFormat;
                    flags = image.Flags;
                    hr = image.HorizontalResolution;
                    vr = image.VerticalResolution;
                    fmt = image.RawFormat;
                }
                catch
                {
                }

                var logger = TalmeVio.ServiceProvider.Current.GetInstance<ITalmeVioLogger>();
                logger.Error(e, "Error saving image: size={size}, pxfmt={pxfmt}, flags={flags}, hr={hr}, vr={vr}, fmt={fmt}", size, pxfmt, flags, hr, vr, fmt);

                b = null; // Truly an error.
                return false;
            }
        }

        /// <summary>
        /// Replaces pictures flagged as dynamic with freshly downloaded data. Each distinct file
        /// name is fetched once on its own task and all tasks are awaited. Then every picture shape
        /// whose name matches a flagged image is swapped for a new picture with the same bounds,
        /// built from that file's bytes.
        /// </summary>
        private void UpdateDynamicPictures()
        {
            // The query is deferred, so it is re-evaluated against the sheets' image lists each
            // time it is enumerated below.
            var updateDynamicPictures = Book.WebSheets
                .Cast<WebSheet>()
                .SelectMany(ws => ws.Images, (ws, pic) => new { ws, pic })
                .Where(a => a.pic.IsUpdatedDynamicPicture)
                .Select(a => a.pic);

            if (!updateDynamicPictures.Any()) return;

            // Distinct makes two pictures sharing a FileName share one download and one dictionary
            // key; without it, Add below would throw on the duplicate key.
            IEnumerable<string> picFileNames = updateDynamicPictures.Select(pic => pic.FileName).Distinct();
            Dictionary<string, Task<byte[]>> downloadTasks = new Dictionary<string, Task<byte[]>>();

            string applicationUrl = Convert.ToString(Path.GetApplicationUrl(Context.Request));

            foreach (string dlfile in picFileNames)
            {
                // A leading slash marks an application-relative path, which is prefixed with the
                // application URL; any other value is used as given.
                string download = dlfile.StartsWith("/") ? Path.CombinePath(Path.GetApplicationUrl(Context.Request), dlfile) : dlfile;
                // The process's default credentials are only sent when the target has the same
                // scheme, host and port as this application.
                bool useDefaultCredentials = IsSameServer(download, applicationUrl);
                // download and useDefaultCredentials are declared inside the loop, so each task's
                // lambda captures its own values.
                downloadTasks.Add(dlfile, Task.Factory.StartNew(() => DownloadFile(download, useDefaultCredentials)));
            }

            try
            {
                // Wait for all downloads to complete
                Task[] downloadArray = downloadTasks.Values.ToArray();
                // WaitAll throws an AggregateException if any download fails, but only after all
                // tasks finish. The exception is logged, and the swap below uses only the tasks
                // that succeeded.
                Task.WaitAll(downloadArray);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in UpdateDynamicPictures.");
            }

            foreach (WebSheet sheet in Book.WebSheets)
            {
                // Walking the shapes from the last index down keeps the indices still to be
                // visited valid when the current shape is deleted.
                for (int idx = sheet.Worksheet.Shapes.Count - 1; idx >= 0; idx--)
                {
                    IShape img = sheet.Worksheet.Shapes[idx];
                    if (img.Type == ShapeType.Picture || img.Type == ShapeType.LinkedPicture)
                    {
                        // Find it on the page.
                        WebImage info = updateDynamicPictures.FirstOrDefault(pic => pic.Name == img.Name);

                        Task<byte[]> download;
                        // A shape is replaced only when its name matches a flagged image and that
                        // file's task ran to completion; a failed download leaves the existing
                        // picture in place.
                        if (info != null && downloadTasks.TryGetValue(info.FileName, out download) &&
                            download.IsCompleted && download.Status == TaskStatus.RanToCompletion)
                        {
                            byte[] bytes = download.Result;

                            // Replace the placeholder with a picture of the original size
                            IShape newPic = sheet.Worksheet.Shapes.AddPicture(bytes, img.Left, img.Top, img.Width, img.Height);
                            img.Delete();
                            // The new picture takes the old name so name-based lookups still match
                            // it.
                            newPic.Name = info.Name;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// This overload always sends the default credentials.
        /// </summary>
        private static byte[] DownloadFile(string url)
        {
            return DownloadFile(url, true);
        }

        /// <summary>
        /// Downloads synchronously; a failure throws, which faults the calling task in
        /// UpdateDynamicPictures.
        /// </summary>
        private static byte[] DownloadFile(string url, bool useDefaultCredentials)
        {
            using (WebClient wc = new WebClient())
            {
                if (useDefaultCredentials)
                {
                    wc.Credentials = CredentialCache.DefaultCredentials;
                }
                return wc.DownloadData(Net.SanitizeUri(url));
            }
        }

        /// <summary>
        /// Compares only scheme, host and port, ignoring case. The result is false if either string
        /// is not an absolute URI, and a URL on the same host but a different port does not match.
        /// </summary>
        private static bool IsSameServer(string url, string applicationUrl)
        {
            Uri target, app;
            return Uri.TryCreate(url, UriKind.Absolute, out target)
                && Uri.TryCreate(applicationUrl, UriKind.Absolute, out app)
                && Uri.Compare(target, app, UriComponents.SchemeAndServer, UriFormat.SafeUnescaped, StringComparison.OrdinalIgnoreCase) == 0;
        }

        /// <summary>
        /// Maps a floating object's rectangle into worksheet points. It finds the cells under the
        /// object's top-left and bottom-right corners, then measures how far into each cell the
        /// corner falls, as a fraction of that cell's size in the object's own coordinates. That
        /// fraction is applied to the same cell's extent from the worksheet window info, so each
        /// corner keeps its relative place inside its cell even where row and column sizes differ
        /// between the two systems.
        /// </summary>
        private RectangleF AdjustFloatingObjectForSSG(WebSheet ws, IFloatingWebObject obj)
        {
            // Adjust width and height
            Range start = ws.GetCellAt(obj.Left, obj.Top);
            Range end = ws.GetCellAt(obj.Left + obj.Width, obj.Top + obj.Height);
			
            double wx = ws.Worksheet.WindowInfo.ColumnToPoints(start.Column);
            double wwidth = ws.Worksheet.WindowInfo.ColumnToPoints(start.Column + 1) - wx;

            double hy = ws.Worksheet.WindowInfo.RowToPoints(start.Row);
            double hheight = ws.Worksheet.WindowInfo.RowToPoints(start.Row + 1) - hy;

            double wx2 = ws.Worksheet.WindowInfo.ColumnToPoints(end.Column);
            double wwidth2 = ws.Worksheet.WindowInfo.ColumnToPoints(end.Column + 1) - wx2;

            double hy2 = ws.Worksheet.WindowInfo.RowToPoints(end.Row);
            double hheight2 = ws.Worksheet.WindowInfo.RowToPoints(end.Row + 1) - hy2;

            // A zero-width or zero-height cell gives a factor of 1, putting the corner at that
            // cell's far edge without dividing by zero.
            double xRemainingCellFactor = ((start.Width == 0) ? 1 : ((obj.Left - start.Left) / start.Width));
            double yRemainingCellFactor = ((start.Height == 0) ? 1 : ((obj.Top - start.Top) / start.Height));
            double xEndBeforeCellFactor = ((end.Width == 0) ? 1 : ((obj.Left + obj.Width - end.Left) / end.Width));
            double yEndBeforeCellFactor = ((end.Height == 0) ? 1 : ((obj.Top + obj.Height - end.Top) / end.Height));

            // Worked example: Left 130 in a start cell spanning 100 to 160 gives factor 0.5. If
            // that column sits at 48 points and is 36 wide, x = 48 + 18 = 66. A right edge of 250
            // in a cell spanning 220 to 280, mapped to a column at 150 points and 40 wide, gives
            // x2 = 170 and a width of 104.
            double x = wx + wwidth * xRemainingCellFactor;
            double x2 = wx2 + wwidth2 * xEndBeforeCellFactor;
            double y = hy + hheight * yRemainingCellFactor;
            double y2 = hy2 + hheight2 * yEndBeforeCellFactor;
            double width = x2 - x;
            double height = y2 - y;

            return new RectangleF((float)x, (float)y, (float)width, (float)height);
        }

        private void RemoveShapes(List<IShape> Shapes)
        {
            // Null is accepted because several image steps return null lists.
            if (Shapes == null)
                return;

            foreach (IShape shape in Shapes)
            {
                shape.Delete();
            }
        }

        /// <summary>
        /// Reverses the changes recorded in a settings object filled by PrepareStaticWorkbook.
        /// Connections are updated first. Then sheet visibility, column widths, formulae, added
        /// pictures, chart names and hidden charts are put back, and formula options come last.
        /// </summary>
        public void RestoreStaticWorkbook(ExcelFileExportSettings wbsettings)
        {
			if (UseAuthProviderUserName) UpdateConnectionsForAuthProvider(Context.Session, Book.Connections, Book.RelationalConnections);
			
			Worksheet formatsheet = Book.GetFormatSheet();
			// PrepareStaticWorkbook always records a visibility value, so in practice this runs
			// whenever a format sheet exists.
			if (formatsheet != null && wbsettings.formatSheetVisibility.HasValue)
			{
				// We need to be careful because setting visible might change the active sheet.
				Worksheet oldactive = Book.ActiveWorksheet;
				formatsheet.Visible = wbsettings.formatSheetVisibility.Value;
				Book.ActiveWorksheet = oldactive;
			}
            // Each action writes back the width one column had before it was widened.
            foreach (Action action in wbsettings.UndoColumnSizes)
            {
                action();
            }
            FixReplacedFormulae(wbsettings.replacedformulae);
            if (wbsettings.ForExcel)
            {
                // This pairs with the SetInvalidFormulaeToExcel call made under the same ForExcel
                // condition during preparation, and it runs after the replaced formulae are
                // restored.
                SetInvalidFormulaeToSsg();
            }
            // Deletes every picture recorded during preparation, including microchart, dashboard
            // and viewport images.
            RemoveShapes(wbsettings.replacedImages);
            RestoreChartNames(wbsettings.replacedCharts);
            RestoreHiddenCharts(wbsettings.HiddenCharts);

            // XLC-3712: Restore the FormulaOptions that were preserved when preparing the export
            // Note: The following section uses a (terrible) hack, because SerialisableObject.Xml is not a simple get/set property
            using (new UnknownElementReader(Book.ReadCustomXml))
            {
                // Writes back the options that were copied out before preparation swapped in the
                // original ones.
                Book.FormulaOptions.Xml = wbsettings.formulaOptions.Xml;
            }
        }

        private void RestoreHiddenCharts(List<IShape> hiddenCharts)
        {
            // HiddenCharts is only filled on the print path, so null is expected otherwise.
            if (hiddenCharts != null)
            {
                foreach (var shape in hiddenCharts)
                {
                    shape.Visible = true;
                }
            }
        }

        /// <summary>
        /// Prepare the workbook for static export, which SHOULD make it ready for Excel and Print PDF
        /// WARNING: The workbook is NOT fully prepared for normal use after calling this method!
        /// </summary>
        /// <returns>An implementation of IDisposable that will reverse everything done apart from the rendering.</returns>
        public IDisposable PrepareStaticWorkbook(bool forPrinting, bool XL3ObjectsActive, bool staticCharts = false, bool convertFormulasToValues = false, bool textIncellCharts = false, bool setallImagesToMoveAndSize = false, bool supportsNegativeInlineFont = true)
        {
            // Every change that must be undone goes into this one settings object, which the
            // returned restorer receives.
            ExcelFileExportSettings wbsettings = new ExcelFileExportSettings();
			
			wbsettings.ForPrinting = forPrinting;
			
			Worksheet formatsheet = Book.GetFormatSheet();
            // Visible is recorded when there is no format sheet; RestoreStaticWorkbook only uses
            // the value when a format sheet exists.
            wbsettings.formatSheetVisibility = formatsheet == null ? Worksheet.Visibility.Visible : formatsheet.Visible;
			
			// With XL3 objects inactive, a visible format sheet becomes VisibleNonPrint; a sheet
			// that is already hidden keeps its state.
			if (!XL3ObjectsActive && formatsheet != null)
				if (formatsheet.Visible == Worksheet.Visibility.Visible) formatsheet.Visible = Worksheet.Visibility.VisibleNonPrint;
			
			List<ReplacedFormula> formulae = null;
            wbsettings.replacedformulae = new List<ReplacedFormula>();

            FormatBookFromCellInfo();

            wbsettings.replacedImages = new List<IShape>();

            FixXL3LinksForExcelExport(forPrinting, XL3ObjectsActive);
			
            if (UseAuthProviderUserName) ClearConnectionsForAuthProvider(Book.Connections, Book.RelationalConnections);

            List<IShape> shapesadded;

            // XLC-3712: Temporarily replace FormulaOptions with OriginalFormulaOptions, because we need to preserve Book.FormulaOptions (as it might have changed)
            // Note: The following section uses a (terrible) hack, because SerialisableObject.Xml is not a simple get/set property
            FormulaOptions currentFormulaOptions = new FormulaOptions();
            // The current options are copied out first, then the book is reset to the original
            // options for the export; restore writes the copy back.
            using (new UnknownElementReader(Book.ReadCustomXml))
            {
                // Preserve the current FormulaOptions XML, and replace with the ORIGINAL.
                currentFormulaOptions.Xml = Book.FormulaOptions.Xml;
                Book.FormulaOptions.Xml = Book.OriginalFormulaOptions.Xml;
            }
            wbsettings.formulaOptions = currentFormulaOptions;

            // Formulae that PrepareForExport replaced are kept so that restore can put them back.
            PrepareForExport(XL3ObjectsActive, convertFormulasToValues, out formulae);
            if (formulae != null)
            {
                wbsettings.replacedformulae.AddRange(formulae);
                formulae = null;
            }
            // ForExcel is read from the same settings here and on restore, so both calls see the
            // same condition.
            if (wbsettings.ForExcel)
            {
                SetInvalidFormulaeToExcel();
            }

            FixGridsForExcelExport(forPrinting, XL3ObjectsActive);
			FixTablesForExcelExport(forPrinting, XL3ObjectsActive);
            
			List<ReplacedFormula> microchartformulae = null;
			List<IShape> microchartimages = null;
            // This first microchart pass always runs in picture mode, and its formulae are the
            // ones recorded for restore.
            AddMicrochartImages(forPrinting, XL3ObjectsActive, out microchartformulae, out microchartimages, false, supportsNegativeInlineFont);

            // FixColumnSizesForExcelExport is a lazy iterator; AddRange enumerates it at once,
            // which is when the columns are actually widened.
            wbsettings.UndoColumnSizes.AddRange(FixColumnSizesForExcelExport(forPrinting));

            // Each step below reports the shapes it added through shapesadded, which may be null,
            // and those shapes are appended to replacedImages so restore can delete them.
            AddSmallMultipleImages(forPrinting, XL3ObjectsActive, out shapesadded);
            if (shapesadded != null)
            {
                wbsettings.replacedImages.AddRange(shapesadded);
                shapesadded = null;
            }

            AddTreemapImages(forPrinting, XL3ObjectsActive, out shapesadded);
            if (shapesadded != null)
            { 
                wbsettings.replacedImages.AddRange(shapesadded);
                shapesadded = null;
            }
            
            AddSlicerImages(forPrinting, XL3ObjectsActive, out shapesadded);
            if (shapesadded != null)
            {
                wbsettings.replacedImages.AddRange(shapesadded);
                shapesadded = null;
            }
			
			AddMapImages(forPrinting, XL3ObjectsActive, out shapesadded);
            if (shapesadded != null)
            {
                wbsettings.replacedImages.AddRange(shapesadded);
                shapesadded = null;
            }
			
			AddDashboardImages(forPrinting, XL3ObjectsActive, out shapesadded);
            if (shapesadded != null)
            {
                wbsettings.replacedImages.AddRange(shapesadded);
                shapesadded = null;
            }			
			
			AddDimensionListImages(forPrinting, XL3ObjectsActive, out shapesadded);
            if (shapesadded != null)
            {
                wbsettings.replacedImages.AddRange(shapesadded);
                shapesadded = null;
            }
			
			AddRepeaterImages(forPrinting, XL3ObjectsActive, out shapesadded);
            if (shapesadded != null)
            {
                wbsettings.replacedImages.AddRange(shapesadded);
                shapesadded = null;
            }

            // Runs synchronously, so the export waits for every dynamic-picture download before
            // continuing.
            UpdateDynamicPictures();

            // This needs to be after the AddSmallMultipleImages() and AddTreemapImages() because
            // the textbox shows number in the format of cell which is "" if there's no data.

            AddViewPortImages(XL3ObjectsActive, forPrinting, out shapesadded);
            if (shapesadded != null)
            {
                wbsettings.replacedImages.AddRange(shapesadded);
                shapesadded = null;
            }
		 
			AddPagedViewPortImages(XL3ObjectsActive, forPrinting, out shapesadded);
            if (shapesadded != null)
            {
                wbsettings.replacedImages.AddRange(shapesadded);
                shapesadded = null;
            }

            // For text in-cell charts, the first pass's pictures are deleted and the microcharts
            // are regenerated in text mode; textmicrochartformulae is not added to the settings.
            if (textIncellCharts)
            {
                List<ReplacedFormula> textmicrochartformulae;
                if (microchartimages != null)
                {
                    // ToArray copies the list before shapes are deleted, so the loop does not
                    // enumerate a collection that deletion may change.
                    foreach (var mc in microchartimages.ToArray())
                        mc.Delete();
                }
                microchartimages = null; // mc.Delete() above already handled removing any that were previously added
                AddMicrochartImages(forPrinting, XL3ObjectsActive, out textmicrochartformulae, out microchartimages, textIncellCharts, supportsNegativeInlineFont);
            }

            // Whichever microchart image list is current, from the first pass or the text pass, is
            // recorded here.
            if (microchartimages != null)
			{
				wbsettings.replacedImages.AddRange(microchartimages);
			}
			if (microchartformulae != null)
			{
				wbsettings.replacedformulae.AddRange(microchartformulae);
			}


            AddCommentFrameImages(forPrinting, XL3ObjectsActive, out shapesadded);
            if (shapesadded != null)
            {
                wbsettings.replacedImages.AddRange(shapesadded);
                shapesadded = null;
            }

            // Corner tidying, pattern chart images and textbox text only apply when printing;
            // HiddenCharts stays null otherwise.
            if (forPrinting)
            {
                TidyupCornerImages(out shapesadded);
                if (shapesadded != null)
                {
                    wbsettings.replacedImages.AddRange(shapesadded);
                    shapesadded = null;
                }

                wbsettings.HiddenCharts = AddPatternChartImages(XL3ObjectsActive, out shapesadded, staticCharts);
                if (shapesadded != null)
                {
                    wbsettings.replacedImages.AddRange(shapesadded);
                    shapesadded = null;
                }

                FixTextboxesForExport();
            }

            wbsettings.replacedCharts = ReplaceChartNames();

            // MoveAndSize is applied to every recorded image, so the pictures resize with the
            // cells they cover.
            if (setallImagesToMoveAndSize)
            {
                foreach (var shape in wbsettings.replacedImages)
                {
                    shape.Placement = Placement.MoveAndSize;
                }
            }

            return new StaticWorkbookRestorer(this, wbsettings);
        }

        /// <summary>
        /// Adjust column size for Excel, will return a list of functions that will allow us to undo the change later.
        /// </summary>
        private IEnumerable<Action> FixColumnSizesForExcelExport(bool forPrinting)
        {
            foreach (WebSheet ws in Book.WebSheets)
            {
                if (ws.ColumnInfo != null)
                {
                    foreach (var item in ws.ColumnInfo)
                    {
                        // Row 0 only serves to address the column, since width is per column.
                        var cell = ws.Worksheet.Cells[0, item.Key];
                        double oldsize = cell.ColumnWidth;
                        // The stored size is converted to column-width units with the cell's own
                        // ratio of ColumnWidth to Width, then clamped to 0..255. E.g. ColumnWidth
                        // 10 over Width 75 with a stored size of 120 gives 16, so the column grows
                        // to 16; a stored size of 60 gives 8, and the column is left alone.
                        double newsize = Math.Max(0, Math.Min(255, item.Value.Size * (cell.ColumnWidth / cell.Width)));
                        if (oldsize < newsize)
                        {
                            cell.ColumnWidth = newsize;
                            // cell and oldsize are declared per iteration, so each lambda restores
                            // its own column.
                            yield return () => cell.ColumnWidth = oldsize;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes the evaluated value of each named, formula-driven textbox into its worksheet
        /// shape as plain text; textboxes without a matching shape are skipped.
        /// </summary>
        private void FixTextboxesForExport()
        {
            foreach (WebSheet ws in Book.WebSheets)
            {
                foreach (var tb in ws.Textboxes.Where(tb => !tb.Name.IsNullOrEmpty() && !tb.Formula.IsNullOrEmpty()))
                {
                    var shape = ws.Worksheet.Shapes[tb.Name];
                    if (shape != null)
                    {
                        var textValue = ws.EvaluateValue(tb.Formula);
                        // IConvertible values are formatted with the book's culture, other values
                        // use their own ToString, and a null value sets the text to null.
                        shape.TextFrame.Characters.Text = (textValue as IConvertible)?.ToString(Book.CurrentCulture) ?? textValue?.ToString();
                    }
                }
            }
        }
    }
}
