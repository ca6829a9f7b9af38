/*
 * Tree combo box that builds a DisplayFolderTreeView, uses each unique name unchanged as its
 * caption, and passes the OLAP context to that tree before the base class.
 */
using System.Windows.Forms;
using TalmeVio.Data;

namespace TalmeVio.Excel.UserInterface.Controls.MemberTreeView
{
    public class DisplayFolderTreeViewComboBox : OlapTreeViewComboBox
    {
        protected DisplayFolderTreeView TreeView
        {
            get { return base.TreeView as DisplayFolderTreeView; }
        }

        protected override OlapTreeView CreateTreeView()
        {
            return new DisplayFolderTreeView();
        }

        protected override bool TryGetCaptionForUniqueName(string uniqueName, out string caption)
        {
            // No lookup is done: the caption is always the unique name itself, and the method
            // never reports failure.
            caption = uniqueName;
            return true;
        }

        public void SetOlapContext(DataEngine dataEngine, Connection connection)
        {
            // The tree receives the engine and connection before the base class handles the same
            // context.
            TreeView.SetOlapContext(dataEngine, connection);
            base.SetOlapContext(dataEngine, connection);
        }
    }
}
