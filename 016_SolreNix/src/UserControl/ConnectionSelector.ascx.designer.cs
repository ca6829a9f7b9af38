namespace SolreNix.UserControl
{
    public partial class ConnectionSelector
    {
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl container;
        protected global::System.Web.UI.HtmlControls.HtmlSelect conntype;
        protected global::System.Web.UI.HtmlControls.HtmlInputText server;
        protected global::System.Web.UI.HtmlControls.HtmlInputButton connect;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl dblist;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl pubconns;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl cube;
        protected global::System.Web.UI.HtmlControls.HtmlInputButton select;
    }
}
