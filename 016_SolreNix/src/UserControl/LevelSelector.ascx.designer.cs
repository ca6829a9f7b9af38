namespace SolreNix.UserControl
{
    public partial class LevelSelector
    {
        protected global::System.Web.UI.HtmlControls.HtmlSelect levels;
        protected global::System.Web.UI.HtmlControls.HtmlInputHidden connection;
        protected global::System.Web.UI.HtmlControls.HtmlInputHidden options;
    }
}
