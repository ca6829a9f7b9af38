namespace SolreNix.WebForm {
    public partial class Logout {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
    }
}
