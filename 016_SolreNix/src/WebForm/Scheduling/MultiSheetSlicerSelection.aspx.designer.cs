namespace SolreNix.WebForm.Scheduling
{
    public partial class MultiSheetSlicerSelection
    {
        protected global::System.Web.UI.HtmlControls.HtmlHead Head1;

        protected global::System.Web.UI.HtmlControls.HtmlForm form1;

        protected global::System.Web.UI.HtmlControls.HtmlGenericControl olddialog;

        protected global::SolreNix.UserControl.Dialogs.MultisheetOptionsDialog MultisheetOptionsDialog;

        protected global::System.Web.UI.HtmlControls.HtmlGenericControl multisheetprintpage;
    }
}
