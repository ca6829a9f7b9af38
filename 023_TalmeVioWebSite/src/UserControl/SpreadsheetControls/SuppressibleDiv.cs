using System.Web.UI;
using System.Web.UI.HtmlControls;

namespace TalmeVio.Web.Site.UserControl.SpreadsheetControls
{
    /// <summary>
    /// Control that can be supressed
    /// </summary>
    public class SuppressibleDiv : HtmlGenericControl
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public SuppressibleDiv() : base("div")
        {
            Supress = false;
        }

        /// <summary>
        /// Supress the beginning div tag
        /// </summary>
        /// <param name="writer"></param>
        protected override void RenderBeginTag(HtmlTextWriter writer)
        {
            // When Supress is set only the child controls are written, so they appear in the
            // parent's markup without the wrapping div.
            if (Supress)
                return;

            base.RenderBeginTag(writer);
        }

        /// <summary>
        /// Supress the end div tag
        /// </summary>
        /// <param name="writer"></param>
        protected override void RenderEndTag(HtmlTextWriter writer)
        {
            if (Supress)
                return;

            base.RenderEndTag(writer);
        }

        /// <summary>
        /// Supress both of the tags
        /// </summary>
        public bool Supress { get; set; }
    }
}
