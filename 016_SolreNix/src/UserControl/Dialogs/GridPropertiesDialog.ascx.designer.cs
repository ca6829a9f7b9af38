namespace SolreNix.UserControl.Dialogs
{
    public partial class GridPropertiesDialog
    {
        protected GridOptionsEditor gridopts;
    }
}
