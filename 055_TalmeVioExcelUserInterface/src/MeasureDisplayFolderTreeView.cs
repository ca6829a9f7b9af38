/*
 * A tree view whose nodes come from a MeasureDisplayFolderTree builder that is created with the
 * current language ID. Setting a context refreshes the tree.
 */
using TalmeVio.Excel.Model;
using TalmeVio.Data;
using TalmeVio.Excel.UserInterface.Forms;
using TalmeVio.View;
using TalmeVio.Resources;

namespace TalmeVio.Excel.UserInterface
{
    public class MeasureDisplayFolderTreeView : OlapTreeView
    {
        public MeasureDisplayFolderTreeView()
        {
            // The builder is created once here. The typed TreeBuilder property below depends on
            // it.
            TreeBuilder = new MeasureDisplayFolderTree(TextResources.LangID);
        }

        internal new MeasureDisplayFolderTree TreeBuilder
        {
            // The "as" cast yields null if a different builder type is assigned to the base
            // property.
            get => base.TreeBuilder as MeasureDisplayFolderTree;
            set => base.TreeBuilder = value;
        }


        public void SetOlapContext(DataEngine dataEngine, Connection connection)
        {
            TreeBuilder.SetOlapContext(dataEngine, connection);
            // The context must reach the builder before the view is rebuilt from it.
            UpdateTreeView();
        }

        public override void Clear()
        {
            // Clearing means rebuilding with a null engine and connection.
            SetOlapContext(null, null);
        }
    } // MeasureDisplayFolderTreeView

}
