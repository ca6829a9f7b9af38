/*
 * Produces the script data for a spreadsheet view. The constructor stores the workbook wrapper and
 * the view state, and the public properties are set before the call. GenerateJson then returns
 * null when script is suppressed, or otherwise the result of WriteScript. The overridden Workbook
 * property exposes the wrapped book.
 */
using System.Collections.Generic;

using TalmeVio.Model;
using TalmeVio.Data;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Site.UserControl.SpreadsheetControls;
using TalmeVio.Web.Mvc;

namespace TalmeVio.Web.Site.UserControl.SpreadsheetControls
{
       public partial class ScriptSerialiser : ScriptSerialiserBase
        {
            private Browser.RenderModes m_RenderMode;
            #region public properties
            private MvcWorkbook _mvcBook;
            private SpreadsheetViewState m_ssvState;

            /// <summary>
            /// Neither argument is checked, so a null mvcBook only surfaces later, when Book is
            /// read.
            /// </summary>
            public ScriptSerialiser(MvcWorkbook mvcBook, SpreadsheetViewState ssvState)
            {
                _mvcBook = mvcBook;
                m_ssvState=ssvState;
            }

            public Browser.RenderModes RenderMode
            {
                get { return m_RenderMode; }
                set { m_RenderMode = value; }
            }

            protected WebBook Book
            {
                get { return _mvcBook.Book; }
            }

            /// <summary>
            /// This reads _mvcBook.Book on every access instead of caching it, so it follows the
            /// current book of the wrapper.
            /// </summary>
            protected override Workbook Workbook
            {
                get { return Book; }
            }

            public DataEngine DataEngine { get; set; }

            public string BaseUrl { get; set; }

            public bool SupressScript { get; set; }

            public int StateID { get; set; }

            public bool WriteBookLevelScript { get; set; }

            public bool WriteBookLevelSlicers { get; set; }

            public  List<UIMessage> Messages { get; set; }

            public object GenerateJson()
            {
                // When SupressScript is set, WriteScript is skipped entirely.
                if (SupressScript)
                {
                    return null;
                }

                return WriteScript();
            }
            #endregion

        }
    
}
