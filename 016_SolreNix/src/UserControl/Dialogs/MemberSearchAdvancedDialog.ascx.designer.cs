namespace SolreNix.UserControl.Dialogs
{
    public partial class MemberSearchAdvancedDialog
    {
        protected MemberSearchAdvanced searcher;
    }
}
