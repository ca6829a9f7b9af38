namespace SolreNix.UserControl.Dialogs
{
    using TalmeVio.Functions;
    using SolreNix.Repository;
    using SolreNix.Site.WebControls;

    /// <summary>
    /// NumberFormat Selection dialog.
    /// </summary>
    public partial class NumberFormatDialog : Dialog
    {

    }
}
