namespace SolreNix.UserControl.Dialogs
{
    public partial class RankBasicDialog
    {
        protected global::System.Web.UI.HtmlControls.HtmlInputText val;
    }
}
