/*
 * Wraps a SpreadsheetGear worksheet tab so its colour is read and set as a System.Drawing colour,
 * converting on each access.
 */
using SpreadsheetGear;
using TalmeVio.Model;
using TalmeVio.Web.SpreadsheetFunctions;

namespace TalmeVio.Web.Mvc.Model
{
    public class WebSheetTab : WorksheetTab
    {
        private ITab _tab;
        internal WebSheetTab(SpreadsheetGear.ITab tab)
        {
            _tab = tab;
        }

        public override System.Drawing.Color Color
        {
            get { return _tab.Color.ToNetColor(); }
            set { _tab.Color = value.ToSsgColor(); }
        }
    }
}
