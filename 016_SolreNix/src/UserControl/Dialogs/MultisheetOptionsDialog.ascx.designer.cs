namespace SolreNix.UserControl.Dialogs
{
    public partial class MultisheetOptionsDialog
    {
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl wb;
    }
}
