namespace SolreNix.UserControl.Dialogs
{
    using TalmeVio.Web.Site.WebControls;

    /// <summary>
    /// Basic Rank selection dialog
    /// </summary>
    public partial class RankBasicDialog : Dialog
    {
    }
}
