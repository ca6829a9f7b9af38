namespace SolreNix.Vue
{
    public partial class VuePortal
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
    }
}
