namespace SolreNix.UserControl.Dialogs
{
    public partial class TabularMemberSelectionDialog
    {
        protected TabularMemberSelector selector;
        protected global::System.Web.UI.HtmlControls.HtmlInputHidden options;
    }
}
