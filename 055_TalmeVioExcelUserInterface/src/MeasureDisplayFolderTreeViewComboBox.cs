/*
 * A combo box whose drop-down is a MeasureDisplayFolderTreeView. Unique names are used directly as
 * captions.
 */
using System.Windows.Forms;


using TalmeVio.Data;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface.Forms;
using TalmeVio.Resources;

namespace TalmeVio.Excel.UserInterface
{
    public class MeasureDisplayFolderTreeViewComboBox : OlapTreeViewComboBox
    {
        /// <summary>
        /// Yields null unless CreateTreeView produced the display-folder tree.
        /// </summary>
        protected MeasureDisplayFolderTreeView TreeView => base.TreeView as MeasureDisplayFolderTreeView;

        protected override OlapTreeView CreateTreeView()
        {
            return new MeasureDisplayFolderTreeView();
        }

        protected override bool TryGetCaptionForUniqueName(string uniqueName, out string caption)
        {
            // Every lookup succeeds, and the caption is the unique name unchanged.
            caption = uniqueName;
            return true;
        }

        public void SetOlapContext(DataEngine dataEngine, Connection connection)
        {
            // The inner tree gets the context first, then the base combo gets the same engine and
            // connection.
            TreeView.SetOlapContext(dataEngine, connection);
            base.SetOlapContext(dataEngine, connection);
        }

    } // MeasureDisplayFolderTreeViewComboBox

}
