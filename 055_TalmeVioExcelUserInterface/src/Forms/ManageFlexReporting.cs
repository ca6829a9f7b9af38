/*
 * Shows the workbook's flex paths as tree nodes and changes the workbook's objects in place. The
 * tree selection drives everything: SelectedPathNode finds the path in play, UpdateButtons sets
 * the controls from it, and the check box and Delete act on it.
 */
using System;
using System.Windows.Forms;
using TalmeVio.Excel.UserInterface.Forms.FlexReporting;
using Workbook = TalmeVio.Excel.Model.Workbook;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.Forms
{
    /// <summary>
    /// Lists the workbook's flex reporting paths with their sets, to remove a path or a set or to turn a path's
    /// drill-to off. Changes go straight into the workbook's flex paths.
    /// </summary>
    public partial class ManageFlexReporting : BaseForm
    {
        private readonly Workbook _workbook;

        public ManageFlexReporting(Workbook workbook, WorkbookSet workbookSet)
        {
            InitializeComponent();
            BaseForm.UpdateForm(this);

            _workbook = workbook;
            foreach (var path in workbook.FlexPaths)
                treePaths.Nodes.Add(new FlexPathNode(path));
            UpdateButtons();
        }

        /// <summary>
        /// When a set node is selected, this resolves to its parent path. With nothing selected it
        /// is null.
        /// </summary>
        private FlexPathNode SelectedPathNode => treePaths.SelectedNode as FlexPathNode ?? treePaths.SelectedNode?.Parent as FlexPathNode;

        private void treePaths_AfterSelect(object sender, TreeViewEventArgs e)
        {
            UpdateButtons();
        }

        private void UpdateButtons()
        {
            var pathNode = SelectedPathNode;
            butDelete.Enabled = pathNode != null;
            chkDisableDrillTo.Enabled = pathNode != null;
            // Setting Checked raises CheckedChanged, which writes the value just read back to the
            // same path, so changing the selection leaves every path unchanged.
            chkDisableDrillTo.Checked = pathNode != null && pathNode.FlexPath.DisableDrillTo;
        }

        private void chkDisableDrillTo_CheckedChanged(object sender, EventArgs e)
        {
            if (SelectedPathNode != null)
                SelectedPathNode.FlexPath.DisableDrillTo = chkDisableDrillTo.Checked;
        }

        private void butDelete_Click(object sender, EventArgs e)
        {
            // A set node removes only its set from the parent path. A path node removes the whole
            // path from the workbook.
            if (treePaths.SelectedNode is FlexSetNode setNode)
                SelectedPathNode.FlexPath.FlexSets.Remove(setNode.FlexSet);
            else
                _workbook.FlexPaths.Remove(SelectedPathNode.FlexPath);
            treePaths.SelectedNode.Remove();
            // This runs explicitly so the controls follow whatever node the tree selects after the
            // removal.
            UpdateButtons();
        }
    }
}
