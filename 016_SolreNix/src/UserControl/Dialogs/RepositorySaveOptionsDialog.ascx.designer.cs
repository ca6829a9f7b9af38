namespace SolreNix.UserControl.Dialogs
{
    public partial class RepositorySaveOptionsDialog
    {
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl container;
        protected global::System.Web.UI.HtmlControls.HtmlInputText name;
        protected global::System.Web.UI.HtmlControls.HtmlInputText desc;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl RepTree;
    }
}
