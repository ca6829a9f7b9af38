namespace SolreNix
{
    public partial class _Default
    {
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl SolreNixTopFrame;

        protected global::System.Web.UI.HtmlControls.HtmlGenericControl CompatMode;

        protected global::System.Web.UI.HtmlControls.HtmlForm Form1;

        protected global::System.Web.UI.WebControls.Button CompatModeOKButton;
    }
}
