namespace SolreNix.UserControl.Dialogs
{
    public partial class PowerBIAuthenticationDialog
    {
        protected global::System.Web.UI.HtmlControls.HtmlIframe authFrame;
    }
}
