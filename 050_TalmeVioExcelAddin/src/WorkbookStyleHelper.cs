/*
 * Loads style previews from the format file for a ribbon dropdown. Each worksheet whose name
 * starts with "Style" adds its name and a half-size picture of range C5:I16, both kept at the same
 * list position. A single shared instance is built on first access to Instance and loads the
 * styles only then. SetStyle applies the style at a position to the current workbook. It first
 * captures the existing grid formats, including any on a "TalmeVioFormats" sheet, then rewrites
 * the format sheet and adds the captured slice highlights back in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Excel;
using TalmeVio.Excel.Model;
using Worksheet = TalmeVio.Excel.Model.Worksheet;
using System.Drawing;
using System.Windows.Forms;
using TalmeVio.Excel.UserInterface;
using TalmeVio.Excel.Controller;

namespace TalmeVio.Excel.Addin
{
    using Excel = Microsoft.Office.Interop.Excel;

    class WorkbookStyleHelper
    {
        private WorkbookSet m_wbs;
        private List<String> m_names;
        private List<Image> m_images;
        private static WorkbookStyleHelper _instance;

        /// <summary>
        /// WorkbookStyleHelper reads the format file and provides a means of enumerating the styles for use in the Ribbon dropdown
        /// </summary>
        public WorkbookStyleHelper()
        {
            // The workbook set comes from the service provider, and its Application is used both
            // to open the format file and to apply styles.
            m_wbs = ServiceProvider.Current.GetInstance<WorkbookSet>();
            LoadStyles();
        }

        private void LoadStyles()
        {
            try
            {
                // Both lists are created before anything that can fail, so even when loading
                // throws and the exception is swallowed, they exist and StyleCount simply reflects
                // what was loaded.
                m_names = new List<string>();
                m_images = new List<Image>();

                using (ExcelSafeLocale.BeginSafeLocale())
                using (new ExcelHideUpdate(m_wbs.Application, SuspendItems.ScreenUpdating | SuspendItems.Events | SuspendItems.Calculation))
                {
                    // Don't need to use WorkbookSet.Open as we don't need to modify it
                    var xlb = m_wbs.Application.Open(m_wbs.GetFormatFileName(), true);
                    foreach (Excel.Worksheet s in xlb.Worksheets)
                    {
                        if (s.Name.StartsWith("Style"))
                        {
                            m_names.Add(s.Name);

                            // The preview is a bitmap of the fixed range C5:I16 on each style
                            // sheet.
                            Image bmp = Range.GetBitmap((Excel.Range)s.Evaluate("C5:I16"));

                            // Adjust the size of the image to help fit into the Fluent GUI
                            double extraReductionFactor = 0.5;

                            if (bmp != null)
                            {
                                // For example, a 200 by 100 bitmap becomes 100 by 50, since each
                                // side is multiplied by 0.5 and truncated to an integer.
                                bmp = ExcelDashboardHelper.ResizeBitmap(bmp, (int)(bmp.Width * extraReductionFactor), (int)(bmp.Height * extraReductionFactor));
                            }

                            // A null bitmap is still added, so each image stays at the same index
                            // as its style name.
                            m_images.Add(bmp);
                        }
                    }
                    // The format file is closed unsaved, because it is only read here.
                    xlb.Close(false);
                }
            }
            catch { }

        }
        public string GetLabel(int index)
        {
            return null;
        }

        public System.Drawing.Image GetImage(int index)
        {
            // An index at or beyond the number of images returns null.
            if (m_images.Count > index)
            {
                return m_images[index];
            }
            return null;
        }
        public int StyleCount
        {
            get
            {
                // The larger of the two list counts is returned.
                return Math.Max(m_names.Count, m_images.Count);
            }
        }

        public static WorkbookStyleHelper Instance
        {
            get
            {
                // Built on first access and reused afterwards, so the format file is read only
                // once per session.
                if (_instance == null) _instance = new WorkbookStyleHelper();
                return _instance;
            }
        }

        internal bool SetStyle(int index)
        {

            // An index past the loaded style names changes nothing and returns false.
            if (m_names.Count > index)
            {
                Workbook book = m_wbs.GetWorkbook();


                using (new ExcelHideUpdate(m_wbs.Application))
                {
                    // Capture the current formats
                    TalmeVio.Model.GridFormats oldFormats = new TalmeVio.Model.GridFormats(book);

                    // Read any styles in the current book
                    if (book.Worksheets.Any(sh => { return sh.Name == "TalmeVioFormats"; }))
                        oldFormats.UpdateFormats(book.Worksheets["TalmeVioFormats"]);

                    // Write the new Format Sheet
                    m_wbs.UpdateFormatSheet(book, m_names[index]);

                    // Merge in the old format's highlights
                    foreach (var sh in oldFormats.GridSliceHighlights)
                    {
                        // Every captured slice highlight is added back with its grid, dimension
                        // and member lists and its formats, so switching styles keeps the
                        // highlights.
                        book.GridFormats.AddSliceHighlight(sh.GridName, sh.DimensionList,
                            sh.MemberList, sh.MemberFormat, sh.DataFormat, true);
                    }
                }

                return true;
            }
            return false;

        }
    }
}
