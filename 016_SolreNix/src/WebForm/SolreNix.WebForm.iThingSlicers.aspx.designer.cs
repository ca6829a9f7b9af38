namespace SolreNix.WebForm
{
    public partial class iThingSlicers
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm Form1;
    }
}
