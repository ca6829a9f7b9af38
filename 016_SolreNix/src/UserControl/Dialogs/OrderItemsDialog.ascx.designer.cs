namespace SolreNix.UserControl.Dialogs
{
    public partial class OrderItemsDialog
    {
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl title;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl moves;
        protected global::System.Web.UI.HtmlControls.HtmlSelect order;
        protected global::System.Web.UI.HtmlControls.HtmlImage first;
        protected global::System.Web.UI.HtmlControls.HtmlImage prev;
        protected global::System.Web.UI.HtmlControls.HtmlImage next;
        protected global::System.Web.UI.HtmlControls.HtmlImage last;
    }
}
