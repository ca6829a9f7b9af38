namespace SolreNix.UserControl
{
    public partial class MessageBox
    {
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl message;
    }
}
