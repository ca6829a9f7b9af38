namespace SolreNix.UserControl.Dialogs
{
    public partial class WebAuthenticationDialog
    {
        protected global::System.Web.UI.HtmlControls.HtmlIframe iframe;
    }
}
