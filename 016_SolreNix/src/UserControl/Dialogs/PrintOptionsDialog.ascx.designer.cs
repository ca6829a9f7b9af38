namespace SolreNix.UserControl.Dialogs
{
    public partial class PrintOptionsDialog
    {
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl buttons;
        protected global::System.Web.UI.HtmlControls.HtmlInputRadioButton activesheet;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl lblactivesheet;
        protected global::System.Web.UI.HtmlControls.HtmlInputRadioButton book;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl lblbook;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl spanmultisheet;
        protected global::System.Web.UI.HtmlControls.HtmlInputRadioButton multisheet;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl lblmultisheet;
    }
}
