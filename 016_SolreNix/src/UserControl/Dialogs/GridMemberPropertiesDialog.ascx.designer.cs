namespace SolreNix.UserControl.Dialogs
{
    public partial class GridMemberPropertiesDialog
    {
        protected global::System.Web.UI.WebControls.Table propertytable;
        protected global::System.Web.UI.HtmlControls.HtmlInputHidden membercaption;
    }
}
