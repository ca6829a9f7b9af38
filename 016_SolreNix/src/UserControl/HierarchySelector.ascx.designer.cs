namespace SolreNix.UserControl
{
    public partial class HierarchySelector
    {
        protected global::System.Web.UI.HtmlControls.HtmlInputText hier;
        protected global::System.Web.UI.HtmlControls.HtmlImage ddbutton;
        protected global::System.Web.UI.HtmlControls.HtmlInputHidden hierun;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl hiertreecontainer;
        protected global::SolreNix.UserControl.ConnectionObjectBrowser hiertree;
    }
}
