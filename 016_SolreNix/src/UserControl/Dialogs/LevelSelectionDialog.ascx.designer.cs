namespace SolreNix.UserControl.Dialogs
{
    public partial class LevelSelectionDialog
    {
        protected LevelSelectorGrid grid;
    }
}
