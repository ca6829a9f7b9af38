namespace SolreNix.WebForm
{
    public partial class HtmlReport
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
    }
}
