namespace SolreNix.UserControl
{
    public partial class ConnectionObjectBrowser
    {
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl connectionobjects;
    }
}
