namespace SolreNix.UserControl.Dialogs
{
    public partial class SaveToExcelDialog
    {
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl buttons;
    }
}
