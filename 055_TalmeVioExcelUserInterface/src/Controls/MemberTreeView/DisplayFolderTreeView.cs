/*
 * Shows display folders as a tree by giving the OlapTreeView base a DisplayFolderTree builder made
 * for the current language, and redraws after each context change.
 */
using TalmeVio.Data;
using TalmeVio.Resources;
using TalmeVio.View;

namespace TalmeVio.Excel.UserInterface.Controls.MemberTreeView
{
    /// <summary>
    /// The cube's display folders as a tree, built by DisplayFolderTree; the set counterpart of
    /// MeasureDisplayFolderTreeView.
    /// </summary>
    public class DisplayFolderTreeView : OlapTreeView
    {
        public DisplayFolderTreeView()
        {
            TreeBuilder = new DisplayFolderTree(TextResources.LangID);
        }

        /// <summary>
        /// Gives a typed view of the base builder; the getter returns null if the base builder is
        /// of another type.
        /// </summary>
        internal new DisplayFolderTree TreeBuilder
        {
            get => base.TreeBuilder as DisplayFolderTree;
            set => base.TreeBuilder = value;
        }

        public void SetOlapContext(DataEngine dataEngine, Connection connection)
        {
            TreeBuilder.SetOlapContext(dataEngine, connection);
            UpdateTreeView();
        }

        /// <summary>
        /// Clearing is a context change to a null engine and connection, which also redraws the
        /// tree.
        /// </summary>
        public override void Clear()
        {
            SetOlapContext(null, null);
        }
    }
}
