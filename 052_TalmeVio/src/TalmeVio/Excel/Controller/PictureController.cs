/*
 * Replaces tagged picture shapes in a workbook with images downloaded from URLs. Each shape's
 * alternative text is the key into the workbook's DynamicPictureUpdates, whose entry gives the URL
 * and whether to size the picture to the image. RefreshDynamicPictures first downloads, in
 * parallel, every URL not seen before into a temporary file and caches the path in a static map
 * shared by all instances. It then swaps each matching shape for a new picture at the same
 * position and clears the pending updates, and Shutdown deletes the cached files.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Drawing;
using MsoTriState = Microsoft.Office.Core.MsoTriState;
using TalmeVio.Excel.Model;

namespace TalmeVio.Excel.Controller
{
    // methods for updating pictures
    public class PictureController
    {
        private WorkbookSet _wbs;
        private Workbook _wb;
        /// <summary>
        /// Maps each URL to its downloaded temporary file for the whole process; a failed download
        /// is stored as null, so that URL is not fetched again and its shapes stay as they are.
        /// </summary>
        private static ConcurrentDictionary<string, string> urlToPath = new ConcurrentDictionary<string, string>();

        /// <summary>
        /// Null paths, missing files and files that cannot be deleted are skipped.
        /// </summary>
        public static void Shutdown()
        {
            // Clean-up images files
            foreach (string path in urlToPath.Values.Where(p => p != null))
                if (File.Exists(path))
                {
                    try
                    {
                        File.Delete(path);
                    }
                    catch
                    {
                    } // it doesn't matter if we can't delete the file
                }
        }

        public PictureController(WorkbookSet wbs, Workbook wb)
        {
            _wbs = wbs;
            _wb = wb;
        }

        public void RefreshDynamicPictures(bool blnUseDefaultCredentials)
        {
            // With no pending updates there are no downloads and no scan of the sheets.
            if (_wb.DynamicPictureUpdates.Count == 0)
                return;
            try
            {
                DownloadImages(blnUseDefaultCredentials);

                foreach (Worksheet wsheet in _wb.Worksheets)
                {
                    var sheet = wsheet.ExcelWorksheet;

                    // Shapes are walked from last to first because each match adds a picture and
                    // deletes the old shape; going backwards leaves the indices of shapes not yet
                    // visited unchanged.
                    for (int shapeIndex = sheet.Shapes.Count; shapeIndex >= 1; shapeIndex--)
                    {
                        Microsoft.Office.Interop.Excel.Shape shape = sheet.Shapes.Item(shapeIndex);
                        string shapeName = shape.AlternativeText;
                        Tuple<string, bool> Update;
                        if (!string.IsNullOrEmpty(shapeName) && _wb.DynamicPictureUpdates.TryGetValue(shapeName, out Update))
                        {
                            string url = Update.Item1;
                            bool blnExactFit = Update.Item2;

                            float left = shape.Left;
                            float top = shape.Top;
                            float width = shape.Width;
                            float height = shape.Height;

                            // For an exact fit, the size is the image's pixel size times the
                            // workbook set's scaling factors, so 200 by 100 pixels with both
                            // factors at 0.75 gives 150 by 75; otherwise the old shape's size is
                            // kept.
                            if (blnExactFit)
                            {
                                string strImagePath = urlToPath[url];
                                if (strImagePath != null)
                                {
                                    Rectangle imageSize;
                                    using (Image image = Image.FromFile(strImagePath))
                                            imageSize = new Rectangle(0, 0, image.Width, image.Height);
                                    width = imageSize.Width * _wbs.XUnitScaling;
                                    height = imageSize.Height * _wbs.YUnitScaling;
                                }
                            }

                            // place the downloaded image where the old shape was
                            string imagePath = urlToPath[url];
                            // A null path means the download failed, and the old shape is kept.
                            if (imagePath != null)
                            {
                                var pic = sheet.Shapes.AddPicture(imagePath,
                                MsoTriState.msoFalse, // linkToFile
                                MsoTriState.msoTrue, // Save with document
                                left, // Left
                                top, // Top
                                width, // Width
                                height); // Height
                                // The new picture carries the same alternative text, so a later
                                // refresh can find it and replace it again.
                                pic.AlternativeText = shapeName;

                                // delete old shape
                                shape.Delete();
                            }
                        }
                    }

                }
            }
            finally
            {
                // Pending updates are cleared even when downloading or replacing throws.
                _wb.DynamicPictureUpdates.Clear();
            }
        }

        /// <summary>
        /// Download all the images in parallel
        /// </summary>
        private void DownloadImages(bool blnUseDefaultCredentials)
        {
            // Download each image.
            Parallel.ForEach(_wb.DynamicPictureUpdates.Values.Select(v => v.Item1).Distinct().Where(url => !urlToPath.ContainsKey(url)), url =>
            {
                // The temporary file keeps the URL's extension, so a URL ending in ".png" gives a
                // random file name ending in ".png".
                string filename = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + Path.GetExtension(url));

                try
                {
                    using (WebClient client = new WebClient())
                    {
                        client.UseDefaultCredentials = blnUseDefaultCredentials;
                        client.DownloadFile(url, filename);
                    }
                }
                catch (WebException)
                {
                    // Only a WebException is caught here, and the null path is still cached.
                    filename = null;
                }

                urlToPath.TryAdd(url, filename);
            });
        }
    }
}
