namespace SolreNix.WebForm
{
    public partial class AuthPostLogin
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
    }
}
