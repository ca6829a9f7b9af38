namespace SolreNix.WebForm {
    public partial class ReportDesigner {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
        protected global::System.Web.UI.WebControls.HiddenField antiforgery;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl reportdesignerpage;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl formpage;
        protected global::SolreNix.UserControl.ConnectionObjectBrowser hiers;
        protected global::SolreNix.UserControl.MemberSelector memsel;
        protected global::System.Web.UI.WebControls.Button run;
        protected global::System.Web.UI.WebControls.Button dontrun;
        protected global::System.Web.UI.HtmlControls.HtmlInputHidden initialaxes;
    }
}
