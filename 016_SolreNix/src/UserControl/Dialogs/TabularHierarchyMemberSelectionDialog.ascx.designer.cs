namespace SolreNix.UserControl.Dialogs
{
    public partial class TabularHierarchyMemberSelectionDialog
    {
        protected TabularHierarchyMemberSelector selector;
        protected global::System.Web.UI.HtmlControls.HtmlInputHidden options;
    }
}
