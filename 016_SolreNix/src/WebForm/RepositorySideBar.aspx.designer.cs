namespace SolreNix.WebForm {
    public partial class RepositorySideBar {
        protected global::System.Web.UI.HtmlControls.HtmlForm Form1;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl RepTree;
    }
}
