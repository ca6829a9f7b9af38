namespace TalmeVio.Web.Mvc.Model
{
    /// <summary>
    /// Named SheetInfo, but not linked to Model.Worksheet. This
    /// contains general information on a sheet - such as the
    /// overall CSS.
    /// </summary>
    public class SheetInfo
    {
        /// <summary>
        /// Holds the CSS for the sheet as a whole; nothing here validates or parses it, so whatever
        /// string is set is what callers get back.
        /// </summary>
        private string m_Style;
        public string Style
        {
            get => m_Style;
            set => m_Style = value;
        }
    }
}
