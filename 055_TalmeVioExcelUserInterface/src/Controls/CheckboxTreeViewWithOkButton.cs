/*
 * Hosts a tree view and an OK button that switch between two modes: single selection, and
 * check-box multi-selection. In both modes the tree's focus, mouse, key, node-click and select
 * events are raised again as this control's own events. A selection change is committed in two
 * steps: the cancellable BeforeSelectionChange, then AfterSelectionChange. Without check boxes
 * this happens on every AfterSelect. With check boxes it happens only when OK is clicked, and
 * InitializeComponent wires that click to TryCommitSelectionChange. Switching CheckBoxes re-lays
 * out the children. GetSelectedNodes and SetSelectedNodes read or set check marks by walking the
 * node tree recursively.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;

namespace TalmeVio.Excel.UserInterface.Controls
{
    public partial class CheckboxTreeViewWithOkButton : UserControl
    {
        public CheckboxTreeViewWithOkButton()
        {
            InitializeComponent();

            // Runs after InitializeComponent because it reads the button size and client size set
            // there. CheckBoxes starts false, so the tree fills the control without a border and
            // the button is hidden.
            SetupChildControls();
        }


        /// <summary>
        /// This is the tree's highlighted node; in check-box mode the chosen nodes come from
        /// GetSelectedNodes instead.
        /// </summary>
        public TreeNode SelectedNode
        {
            get { return _treeView.SelectedNode; }
        }

        public TreeNodeCollection Nodes
        {
            get { return _treeView.Nodes; }
        }

        public ImageList ImageList
        {
            get { return _treeView.ImageList; }
            set { _treeView.ImageList = value; }
        }


        #region Event Raisers

        /// <summary>
        /// Each Raise method passes the inner tree's event to the UserControl's own On method, so
        /// subscribers to this control see it with this control as sender.
        /// </summary>
        private void RaiseGotFocus(object sender, EventArgs e)
        {
            OnGotFocus(e);
        }

        private void RaiseMouseClick(object sender, MouseEventArgs e)
        {
            OnMouseClick(e);
        }

        private void RaiseMouseMove(object sender, MouseEventArgs e)
        {
            OnMouseMove(e);
        }

        private void RaiseKeyDown(object sender, KeyEventArgs e)
        {
            OnKeyDown(e);
        }

        private void RaiseDoubleClick(object sender, EventArgs e)
        {
            OnDoubleClick(e);
        }


        public event TreeNodeMouseClickEventHandler NodeMouseClick;

        protected virtual void OnNodeMouseClick(TreeNodeMouseClickEventArgs e)
        {
            TreeNodeMouseClickEventHandler handler = NodeMouseClick;
            if (handler != null) handler(this, e);
        }

        void RaiseNodeMouseClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            OnNodeMouseClick(e);
        }



        public event TreeViewCancelEventHandler BeforeSelect;

        /// <summary>
        /// Adapts the tree's handler signature to the protected virtual overload below; the two
        /// overloads differ only in their parameter count.
        /// </summary>
        private void OnBeforeSelect(object sender, TreeViewCancelEventArgs e)
        {
            OnBeforeSelect(e);
        }

        protected virtual void OnBeforeSelect(TreeViewCancelEventArgs e)
        {
            TreeViewCancelEventHandler handler = BeforeSelect;
            if (handler != null) handler(this, e);
        }



        public event TreeViewEventHandler AfterSelect;

        private void OnAfterSelect(object sender, TreeViewEventArgs e)
        {
            OnAfterSelect(e);
        }

        protected virtual void OnAfterSelect(TreeViewEventArgs e)
        {
            TreeViewEventHandler handler = AfterSelect;
            if (handler != null) handler(this, e);

            // Without check boxes, every selection is committed at once; with check boxes, the
            // commit waits for the OK button.
            if (!_treeView.CheckBoxes)
            {
                TryCommitSelectionChange();
            }
        }


        private void TryCommitSelectionChange(object sender, EventArgs e)
        {
            TryCommitSelectionChange();
        }

        /// <summary>
        /// Any BeforeSelectionChange subscriber can set Cancel to stop AfterSelectionChange.
        /// Nothing here changes the tree's selection or check marks in either case.
        /// </summary>
        private void TryCommitSelectionChange()
        {
            var e = new CancelEventArgs();
            OnBeforeSelectionChange(e);

            if (!e.Cancel)
            {
                OnAfterSelectionChange(EventArgs.Empty);
            }
        }


        public event CancelEventHandler BeforeSelectionChange;

        protected virtual void OnBeforeSelectionChange(CancelEventArgs e)
        {
            CancelEventHandler handler = BeforeSelectionChange;
            if (handler != null) handler(this, e);
        }

        public event EventHandler AfterSelectionChange;

        protected virtual void OnAfterSelectionChange(EventArgs e)
        {
            EventHandler handler = AfterSelectionChange;
            if (handler != null) handler(this, e);
        }


        #endregion


        [DefaultValue(false)]
        public bool CheckBoxes
        {
            get { return _treeView.CheckBoxes; }
            set
            {
                // Children are re-laid out only when the value actually changes.
                if (value != _treeView.CheckBoxes)
                {
                    _treeView.CheckBoxes = value;
                    SetupChildControls();
                }
            }
        }


        private void SetupChildControls()
        {
            if (CheckBoxes)
            {
                _okButton.Enabled = _okButton.Visible = true;
                // With the designer's 294x279 client size and 75x23 button, the button goes to
                // (216, 253) and the tree gets height 279-23-9 = 247. That leaves a 3 px margin
                // around both controls.
                _okButton.Location = new System.Drawing.Point(this.ClientSize.Width - _okButton.Width - 3, this.ClientSize.Height - _okButton.Height - 3);

                _treeView.BorderStyle = BorderStyle.FixedSingle;
                _treeView.SetBounds(3, 3, this.ClientSize.Width - 6, this.ClientSize.Height - _okButton.Height - 9);
            }
            else
            {
                _okButton.Enabled = _okButton.Visible = false;

                _treeView.BorderStyle = BorderStyle.None;
                // Without the button, the borderless tree takes the whole client area.
                _treeView.SetBounds(0, 0, this.ClientSize.Width, this.ClientSize.Height);
            }
        }


        /// <summary>
        /// In check-box mode this returns the checked nodes, parents before children. Otherwise it
        /// returns a one-element array holding SelectedNode, which is null when nothing is
        /// selected.
        /// </summary>
        public System.Collections.Generic.IEnumerable<TreeNode> GetSelectedNodes(bool getChildrenOfCheckedNodes)
        {
            if (CheckBoxes)
            {
                return GetSelectedNodesRec(_treeView.Nodes, getChildrenOfCheckedNodes);
            }
            else
            {
                return new TreeNode[] { SelectedNode };
            }
        }


        /// <summary>
        /// Lazy iterator, so check marks are read when the caller enumerates it. Children of
        /// unchecked nodes are always searched. Children of checked nodes are searched only when
        /// the flag is set. Example: A is checked and has a checked child B. With false it yields
        /// only A; with true it yields A then B.
        /// </summary>
        private System.Collections.Generic.IEnumerable<TreeNode> GetSelectedNodesRec(TreeNodeCollection treeNodeCollection, bool getChildrenOfCheckedNodes)
        {
            foreach (TreeNode n in treeNodeCollection)
            {
                if (n.Checked)
                {
                    yield return n;
                }

                if (!n.Checked || getChildrenOfCheckedNodes)
                {
                    foreach (var c in GetSelectedNodesRec(n.Nodes, getChildrenOfCheckedNodes))
                    {
                        yield return c;
                    }
                }
            }
        }


        /// <summary>
        /// Checks every node the predicate matches and returns their texts joined by ", ", for
        /// example "North, South". Existing check marks are never cleared.
        /// </summary>
        public string SetSelectedNodes(Predicate<TreeNode> predicate)
        {
            List<string> selectedCaptions = new List<string>();
            SetSelectedNodes(_treeView.Nodes, predicate, selectedCaptions);

            return string.Join(", ", selectedCaptions);
        }

        private void SetSelectedNodes(TreeNodeCollection nodes, Predicate<TreeNode> predicate, List<string> selectedCaptions)
        {
            foreach (TreeNode node in nodes)
            {
                if (predicate(node))
                {
                    selectedCaptions.Add(node.Text);
                    node.Checked = true;

                    // Without check boxes, the first match ends the scan of its own collection and
                    // its children are not searched. The parent level's loop still continues with
                    // its next sibling.
                    if (!CheckBoxes)
                    {
                        return;
                    }
                }

                SetSelectedNodes(node.Nodes, predicate, selectedCaptions);
            }
        }
    }
}
