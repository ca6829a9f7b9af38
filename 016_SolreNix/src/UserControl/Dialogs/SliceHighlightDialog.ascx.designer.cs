namespace SolreNix.UserControl.Dialogs
{
    public partial class SliceHighlightDialog
    {
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl members;
        protected NumberFormatSelector numfmtsel;
    }
}
