namespace SolreNix.UserControl.Dialogs
{
    public partial class RepositoryPickerDialog
    {
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl container;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl RepTree;
    }
}
