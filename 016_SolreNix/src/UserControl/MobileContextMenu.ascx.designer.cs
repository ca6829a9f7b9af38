namespace SolreNix.UserControl
{
    public partial class MobileContextMenu
    {
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl mnuitems;
    }
}
