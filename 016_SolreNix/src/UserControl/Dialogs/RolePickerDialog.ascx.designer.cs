namespace SolreNix.UserControl.Dialogs
{
    public partial class RolePickerDialog
    {
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl container;
        protected global::System.Web.UI.HtmlControls.HtmlInputText Server;
        protected global::System.Web.UI.HtmlControls.HtmlInputText Database;
        protected global::System.Web.UI.HtmlControls.HtmlInputButton Fetch;
        protected DatabaseRolePicker Roles;
    }
}
