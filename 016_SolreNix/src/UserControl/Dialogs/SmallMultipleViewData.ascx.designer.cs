namespace SolreNix.UserControl.Dialogs
{
    public partial class SmallMultipleViewData
    {
        protected global::System.Web.UI.WebControls.DataGrid grid;
        protected global::System.Web.UI.HtmlControls.HtmlInputHidden title;
    }
}
