namespace SolreNix.UserControl
{
    using System.Web.UI;
    using System.Web.UI.HtmlControls;
    using System.Web.UI.WebControls;
    using TalmeVio;
    using TalmeVio.Web.Site.WebControls;


    /// <summary>
    /// A text prompt (used for [New], [Clone], etc.)
    /// </summary>
    public partial class TextPrompt : TalmeVio.Web.Site.WebControls.UserControl
    {
        /// <summary>
        /// Gets or sets the prompt title.
        /// </summary>
        public string PromptTitle
        {
            get
            {
                return this.prompttitle.InnerText;
            }

            set
            {
                // InnerText encodes the title, so markup in it is shown literally.
                this.prompttitle.InnerText = value;
            }
        }

        /// <summary>
        /// Gets or sets the prompt text.
        /// </summary>
        public string PromptText
        {
            get
            {
                return this.prompttext.Value;
            }

            set
            {
                // Sets the initial value of the input. The getter returns whatever value the
                // control currently holds.
                this.prompttext.Value = value;
            }
        }
    }
}
