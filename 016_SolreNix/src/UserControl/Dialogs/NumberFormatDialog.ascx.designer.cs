namespace SolreNix.UserControl.Dialogs
{
    public partial class NumberFormatDialog
    {
        protected NumberFormatSelector numfmtsel;
    }
}
