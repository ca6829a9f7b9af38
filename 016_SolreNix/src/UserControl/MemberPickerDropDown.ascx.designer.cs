namespace SolreNix.UserControl
{
    public partial class MemberPickerDropDown
    {
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl container;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl lbl;
        protected global::System.Web.UI.HtmlControls.HtmlInputText mem;
        protected global::System.Web.UI.HtmlControls.HtmlImage ddbutton;
        protected global::System.Web.UI.HtmlControls.HtmlInputHidden hierun;
        protected global::System.Web.UI.HtmlControls.HtmlInputHidden memun;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl memtreecontainer;
        protected global::SolreNix.UserControl.MemberTree memtree;
    }
}
