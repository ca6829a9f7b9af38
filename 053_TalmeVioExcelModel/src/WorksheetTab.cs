/*
 * Exposes an Excel worksheet tab's colour as a System.Drawing Color, converting through
 * FormatConvertor on read.
 */
using System.Drawing;
using TalmeVio.Excel.Extensions;

namespace TalmeVio.Excel.Model
{
    using Excel = Microsoft.Office.Interop.Excel;
    using Model = TalmeVio.Model;

    public class WorksheetTab : Model.WorksheetTab
    {
        private Excel.Tab _tab;

        internal WorksheetTab(Excel.Tab tab)
        {
            _tab = tab;
        }

        public override Color Color
        {
            get
            {
                using(ExcelSafeLocale.BeginSafeLocale())
                {
                    return FormatConvertor.ConvertColour(_tab.ColorIndex, _tab.Color);
                }
            }
            set
            {
                using(ExcelSafeLocale.BeginSafeLocale())
                {
                    // Color.Empty is ignored and leaves the tab unchanged; any other colour
                    // becomes an OLE integer, e.g. pure red (255,0,0) gives 255.
                    if(value != Color.Empty)
                    {
                        _tab.Color = System.Drawing.ColorTranslator.ToOle(value);
                    }
                }
            }
        }
    }
}
