namespace SolreNix.UserControl.Dialogs
{
    public partial class MemberSelectionDialog
    {
        protected MemberSelector selector;
        protected global::System.Web.UI.HtmlControls.HtmlInputHidden options;
    }
}
