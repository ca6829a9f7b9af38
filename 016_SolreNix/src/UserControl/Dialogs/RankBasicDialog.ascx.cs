namespace SolreNix.UserControl.Dialogs
{
    using SolreNix.Site.WebControls;

    /// <summary>
    /// Basic Rank selection dialog
    /// </summary>
    public partial class RankBasicDialog : Dialog
    {
    }
}
