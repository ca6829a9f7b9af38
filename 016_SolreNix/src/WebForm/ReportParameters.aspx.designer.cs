namespace SolreNix.WebForm {
    public partial class ReportParameters {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
        protected global::System.Web.UI.WebControls.Table ParamTable;
        protected global::System.Web.UI.HtmlControls.HtmlInputButton DisplayBackupLinkButton;
        protected global::System.Web.UI.HtmlControls.HtmlInputButton DisplayRescueLinkButton;
        protected global::System.Web.UI.HtmlControls.HtmlInputHidden AppPath;
        protected global::System.Web.UI.HtmlControls.HtmlInputHidden Path;
    }
}
