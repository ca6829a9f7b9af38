namespace SolreNix.UserControl
{
    public partial class DatabaseRolePicker
    {
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl roles;
    }
}
