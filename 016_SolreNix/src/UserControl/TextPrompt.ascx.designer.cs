namespace SolreNix.UserControl
{
    public partial class TextPrompt
    {
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl prompttitle;
        protected global::System.Web.UI.HtmlControls.HtmlInputText prompttext;
    }
}
