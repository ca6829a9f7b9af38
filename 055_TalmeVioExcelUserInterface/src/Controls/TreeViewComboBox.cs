using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.ComponentModel;

namespace TalmeVio.Excel.UserInterface.Controls
{
    /// <summary>
    /// A ComboBox which displays a tree view.
    /// </summary>
    public class TreeViewComboBox : ContainerComboBox
    {
        /// <summary>
        /// Gets the tree view which can be used to get at the values
        /// and programmatically alter the selected nodes.
        /// </summary>
        public CheckboxTreeViewWithOkButton TreeView { get; private set; }

        /// <summary>
        /// Create the TreeView control which will be contained
        /// in this ComboBox control.
        /// </summary>
        protected override Control CreateContainedControl()
        {
            // TreeView is only assigned here, so CheckBoxes, GetSelectedNodes and SetSelectedNodes
            // need the contained control to have been created first.
            TreeView = new CheckboxTreeViewWithOkButton();
            TreeView.BorderStyle = BorderStyle.None;

            TreeView.AfterSelectionChange += UpdateValue;

            return TreeView;
        }

        /// <summary>
        /// Change the text shown in the combo to reflect the new selection and raise a change event.
        /// Also because this is a drop down hide it again.
        /// </summary>
        private void UpdateValue(object? sender, EventArgs e)
        {
            // Only the checked nodes' own texts are listed, not their unchecked children. For
            // example, checked North and South show as "North, South".
            Text = string.Join(", ", GetSelectedNodes(false).Select(n => n.Text));

            // Listeners are told first, and then the drop-down closes after every selection
            // change.
            OnSelectionChanged(e);
            HideDropDown();
        }

        #region Component properties exposed

        /// <summary>
        /// Whether to show check boxes on the tree.
        /// </summary>
        public bool CheckBoxes
        {
            get => TreeView.CheckBoxes;
            set => TreeView.CheckBoxes = value;
        }

        #endregion

        #region Component methods exposed

        /// <summary>
        /// Gets a set of the nodes which 'checked'.
        /// These are often used to denote selection in a selection tree.
        /// If getChildrenOfCheckedNodes is set then the children of any node which is checked is also added even if they are not marked as checked.
        /// </summary>
        /// <returns>A list of 0 or more checked tree nodes.</returns>
        public IEnumerable<TreeNode> GetSelectedNodes(bool getChildrenOfCheckedNodes)
        {
            return TreeView.GetSelectedNodes(getChildrenOfCheckedNodes);
        }

        /// <summary>
        /// Sets the selected nodes based on the given predicate.
        /// At present designed to operate against just CheckBox trees.
        /// </summary>
        /// <param name="predicate">Predicate for selection of nodes.</param>
        public void SetSelectedNodes(global::System.Predicate<System.Windows.Forms.TreeNode> predicate)
        {
            // The combo text is whatever the tree returns for the new selection.
            Text = TreeView.SetSelectedNodes(predicate);
        }

        #endregion

        #region Component events

        /// <summary>
        /// Raised when the user has changed the selection in the tree.
        /// </summary>
        public event EventHandler? SelectionChanged;

        /// <summary>
        /// Raises the <see cref="SelectionChanged"/> event.
        /// </summary>
        /// <param name="e"></param>
        protected virtual void OnSelectionChanged(EventArgs e)
        {
            EventHandler? eh = SelectionChanged;
            if (eh != null)
            {
                eh(this, e);
            }
        }
        #endregion

        /// <summary>
        /// The height of the drop down part
        /// </summary>
        protected override int GetDefaultDropDownHeight()
        {
            // Default drop-down size in pixels is 300 high by 250 wide.
            return 300;
        }

        /// <summary>
        /// The width of the drop down part
        /// </summary>
        protected override int GetDefaultDropDownWidth()
        {
            return 250;
        }
    }
}
