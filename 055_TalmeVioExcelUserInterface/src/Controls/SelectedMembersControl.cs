/*
 * Shows the member selections of one hierarchy as a list of SelectedMemberControl items, keeping
 * the collection and the items in step. InitSelectedMembers stores the context and collection that
 * every other method relies on; until it runs, adds and drops do nothing and the list stays empty.
 * Each change, whether adding members or deleting an item, edits the collection first and then
 * rebuilds every item from it.
 */
using System;
using System.Windows.Forms;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using Workbook = TalmeVio.Excel.Model.Workbook;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.Controls
{
    /// <summary>
    /// The member selections of one hierarchy as a column of SelectedMemberControl items. Members
    /// dropped or added from a member list become new selections; deleting an item removes its
    /// selection.
    /// </summary>
    public class SelectedMembersControl : FlowLayoutPanel
    {
        private WorkbookSet _workbookSet;
        private Workbook _workbook;
        private Connection _connection;
        private Dimension _hierarchy;
        private MemberSelectionCollection _selections;

        /// <summary>
        /// Read when items are built, so a change takes effect at the next rebuild.
        /// </summary>
        public bool AllowMicroCharts { get; set; }

        public bool ShowMeasureNumberFormatting { get; set; }

        public void InitSelectedMembers(WorkbookSet workbookSet, Workbook workbook, Connection connection, Dimension hierarchy, MemberSelectionCollection selections)
        {
            _workbookSet = workbookSet;
            _workbook = workbook;
            _connection = connection;
            _hierarchy = hierarchy;
            _selections = selections;
            UpdateSelectedMembers(null);
        }

        /// <summary>Adds each node's member as a new selection of the next selection type.</summary>
        public void AddItems(OlapTreeNode[] nodes)
        {
            // Nothing is added before the collection is set, or when a drop carries no node array.
            if (_selections == null || nodes == null)
                return;
            MemberSelection last = null;
            foreach (OlapTreeNode node in nodes)
            {
                // The member is built through the data engine from the node's unique name, and the
                // collection chooses the selection type for that unique name.
                Member member = _workbookSet.DataEngine.InitMember(_connection, node.UniqueName);
                last = new MemberSelection(member, _selections.GetNextMemberSelectionType(node.UniqueName), 0);
                _selections.Add(last);
            }
            // Only the last added selection is scrolled into view.
            UpdateSelectedMembers(last);
        }

        /// <summary>Rebuilds the items from the selections and scrolls to the given one, if any.</summary>
        public void UpdateSelectedMembers(MemberSelection selected)
        {
            SuspendLayout();
            // Every item is rebuilt from the collection, so nothing held by old items carries
            // over.
            Controls.Clear();
            if (_selections != null)
            {
                foreach (MemberSelection selection in _selections)
                {
                    // Each item is given the hierarchy's unique name, so the hierarchy has to be
                    // set whenever the collection is.
                    var item = new SelectedMemberControl(selection, _workbookSet, _workbook, _connection, AllowMicroCharts, ShowMeasureNumberFormatting, _hierarchy.UniqueName, false, false);
                    item.MemberSelectionDeleted += Item_MemberSelectionDeleted;
                    Controls.Add(item);
                    if (selection == selected)
                        ScrollControlIntoView(item);
                }
            }
            ResumeLayout();
        }

        private void Item_MemberSelectionDeleted(object sender, EventArgs e)
        {
            // The sender is the item being deleted; its selection leaves the collection and the
            // list is rebuilt.
            _selections.Remove(((SelectedMemberControl)sender).MemberSelection);
            UpdateSelectedMembers(null);
        }

        protected override void OnDragOver(DragEventArgs drgevent)
        {
            // Only drags carrying an OlapTreeNode array are accepted, and only as copies.
            drgevent.Effect = drgevent.Data.GetDataPresent(typeof(OlapTreeNode[])) ? DragDropEffects.Copy : DragDropEffects.None;
            base.OnDragOver(drgevent);
        }

        protected override void OnDragDrop(DragEventArgs drgevent)
        {
            // A drop of any other data gives null, which AddItems ignores.
            AddItems(drgevent.Data.GetData(typeof(OlapTreeNode[])) as OlapTreeNode[]);
            base.OnDragDrop(drgevent);
        }
    }
}
