namespace SolreNix.UserControl
{
    public partial class LevelSelectorGrid
    {
        protected global::System.Web.UI.HtmlControls.HtmlTable levelsgrid;
    }
}
