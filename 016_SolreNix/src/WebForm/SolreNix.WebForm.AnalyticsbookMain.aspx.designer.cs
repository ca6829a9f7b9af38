namespace SolreNix.WebForm
{
    public partial class AnalyticsbookMain
    {
        protected global::System.Web.UI.HtmlControls.HtmlHead Head1;

        protected global::System.Web.UI.HtmlControls.HtmlForm Form1;

        protected global::System.Web.UI.HtmlControls.HtmlGenericControl myAnalyBook;
    }
}
