namespace SolreNix.WebForm
{
    public partial class iThing
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm Form1;
    }
}
