namespace TalmeVio.Excel.UserInterface.Controls {
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;

    public class ContainerComboBoxTreeViewWithOKButton : UserControl, ICheckboxTreeView {
        /// <summary>
        /// Component for displaying the tree of items
        /// </summary>
        protected MultiSelectTreeView _treeView;

        // ok UI elements
        Button _okButton;

        /// <summary>
        /// Initializes a new instance of the <see cref="ContainerComboBoxTreeViewWithOKButton"/> class.
        /// </summary>
        public ContainerComboBoxTreeViewWithOKButton() {
            // The tree view must exist before InitializeComponent, which configures it and wires
            // its events. The virtual call runs a derived override before the derived constructor
            // body.
            _treeView = CreateTreeView();
            InitializeComponent();
            // This needs _okButton, which InitializeComponent creates.
            SetupChildControls();
        }

        /// <summary>
        /// Creates the tree view. Can  be overridden in derived types
        /// to use subclasses of TreeView or SelectableTreeView
        /// </summary>
        /// <returns></returns>
        protected virtual MultiSelectTreeView CreateTreeView() {
            return new MultiSelectTreeView();
        }

        private void SetupChildControls() {
            if (UseCheckBoxes) {
                _okButton.Enabled = _okButton.Visible =  true;
                // The layout uses a 3px margin, and the tree height subtracts the button plus 9px
                // (3 top, 3 gap, 3 bottom). At 294x279 with a 75x23 button, the button sits at
                // (216, 253) and the tree is 288x247.
                _okButton.Location = new Point(this.ClientSize.Width - _okButton.Width - 3, this.ClientSize.Height - _okButton.Height - 3);
                _treeView.BorderStyle = BorderStyle.FixedSingle;

                _treeView.SetBounds(3, 
                    3, 
                    this.ClientSize.Width - 6,
                    this.ClientSize.Height - _okButton.Height - 9);

            } else {
                _okButton.Enabled = _okButton.Visible = false;
                _treeView.BorderStyle = BorderStyle.None;
                // Without checkboxes, the tree fills the whole client area and the button is
                // hidden.
                _treeView.SetBounds(0, 0, this.ClientSize.Width, this.ClientSize.Height);
            }
        }

        public void ClearSelection() {
            _treeView.ClearSelection();
        }

        private void TryCommitSelectionChange(object sender, EventArgs e) {
            this.TryCommitSelectionChange();
        }

        /// <summary>
        /// A BeforeSelectionChange handler can cancel the commit. In that case AfterSelectionChange
        /// is not raised.
        /// </summary>
        private void TryCommitSelectionChange() {
            CancelEventArgs cancelEventArgs = new CancelEventArgs();
            OnBeforeSelectionChange(cancelEventArgs);
            if (!cancelEventArgs.Cancel) {
                OnAfterSelectionChange(EventArgs.Empty);
            }
        }

        /// <summary>
        /// Currently selected node
        /// </summary>
        public TreeNode SelectedNode {
            get {
                return _treeView.SelectedNode;
            }
        }

        private void RaiseGotFocus(object sender, EventArgs e) {
            this.OnGotFocus(e);
        }

        private void RaiseMouseClick(object sender, MouseEventArgs e) {
            this.OnMouseClick(e);
        }

        private void RaiseMouseMove(object sender, MouseEventArgs e) {
            this.OnMouseMove(e);
        }

        private void RaiseKeyDown(object sender, KeyEventArgs e) {
            this.OnKeyDown(e);
        }

        private void RaiseDoubleClick(object sender, EventArgs e) {
            this.OnDoubleClick(e);
        }

        /// <summary>
        /// Raised when a tree node is clicked
        /// </summary>
        public event TreeNodeMouseClickEventHandler NodeMouseClick;

        /// <summary>
        /// Raises the NodeMouseClick event
        /// </summary>
        /// <param name="e">event arguments</param>
        protected virtual void OnNodeMouseClick(TreeNodeMouseClickEventArgs e) {
            if(NodeMouseClick != null) {
                NodeMouseClick(this, e);
            }
        }

        private void RaiseNodeMouseClick(object sender, TreeNodeMouseClickEventArgs e) {
            this.OnNodeMouseClick(e);
        }

        /// <summary>
        /// Occurs when a tree node is about to be selected
        /// </summary>
        public event TreeViewCancelEventHandler BeforeSelect;

        private void OnBeforeSelect(object sender, TreeViewCancelEventArgs e) {
            this.OnBeforeSelect(e);
        }

        /// <summary>
        /// Raises the BeforeSelect event.
        /// </summary>
        /// <param name="e">The <see cref="System.Windows.Forms.TreeViewCancelEventArgs"/> instance containing the event data.</param>
        protected virtual void OnBeforeSelect(TreeViewCancelEventArgs e) {
            // The handler is copied to a local so that an unsubscribe between the check and the
            // call cannot cause a null call.
            TreeViewCancelEventHandler Handler = this.BeforeSelect;
            if(Handler != null) {
                Handler(this, e);
            }
        }

        /// <summary>
        /// Occurs after a tree node is selected
        /// </summary>
        public event TreeViewEventHandler AfterSelect;

        private void OnAfterSelect(object sender, TreeViewEventArgs e) {
            this.OnAfterSelect(e);
        }

        /// <summary>
        /// Raises the AfterSelect event.
        /// </summary>
        /// <param name="e">The <see cref="System.Windows.Forms.TreeViewEventArgs"/> instance containing the event data.</param>
        protected virtual void OnAfterSelect(TreeViewEventArgs e) {
            TreeViewEventHandler Handler = this.AfterSelect;
            if(Handler != null) {
                Handler(this, e);
            }

            // Without checkboxes, every selection commits at once. With checkboxes, the commit
            // waits for the OK button.
            if (!UseCheckBoxes) {
                this.TryCommitSelectionChange();
            }
        }

        /// <summary>
        /// Occurs before a tree node selection changed (i.e either mouse up or keyboard actions
        /// that modify selection)
        /// </summary>
        public event CancelEventHandler BeforeSelectionChange;

        /// <summary>
        /// Raises the BeforeSelectionChange event.
        /// </summary>
        /// <param name="e">The <see cref="CancelEventArgs"/> instance containing the event data.</param>
        protected virtual void OnBeforeSelectionChange(CancelEventArgs e) {
            CancelEventHandler Handler = this.BeforeSelectionChange;
            if (Handler != null) {
                Handler(this, e);
            }
        }

        /// <summary>
        /// Occurs after a tree node selection changed (i.e either mouse up or keyboard actions
        /// that modify selection)
        /// </summary>
        public event EventHandler AfterSelectionChange;

        /// <summary>
        /// Raises the AfterSelectionChange event.
        /// </summary>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        protected virtual void OnAfterSelectionChange(EventArgs e) {
            EventHandler Handler = this.AfterSelectionChange;
            if (Handler != null)
                Handler(this, e);
        }

        /// <summary>
        /// Gets or sets whether the control should use checkboxes
        /// </summary>
        [DefaultValue(false)]
        public bool UseCheckBoxes {
            get {
                return _treeView.CheckboxTreeViewOptions.Enabled;
            }
            set {
                // Setting the current value again returns early, so the checkbox setup and layout
                // are not redone.
                if(value == _treeView.CheckboxTreeViewOptions.Enabled) {
                    return;
                }

                _treeView.CheckboxTreeViewOptions.Enabled = value;
                // The options flag is set first, so the checkbox setup and the relayout read the
                // new state.
                this.InitTristateCheckboxes(_treeView.CheckboxTreeViewOptions.Enabled);
                SetupChildControls();
            }
        }

        #region ICheckboxTreeView members
        ICheckboxTreeNode ICheckboxTreeView.SelectedNode {
            // A null selection casts to null. A selected node that is not an ICheckboxTreeNode
            // throws InvalidCastException.
            get { return (ICheckboxTreeNode)_treeView.SelectedNode; }
        }

        event KeyEventHandler ICheckboxTreeView.KeyDown {
            // These interface events map to the control's own events, which the Raise handlers
            // fire from the tree view's events.
            add { base.KeyDown += value; }
            remove { base.KeyDown -= value; }
        }

        event MouseEventHandler ICheckboxTreeView.MouseClick {
            add { base.MouseClick += value; }
            remove { base.MouseClick -= value; }
        }

        event MouseEventHandler ICheckboxTreeView.MouseMove {
            add { base.MouseMove += value; }
            remove { base.MouseMove -= value; }
        }

        System.Collections.Generic.IEnumerable<ICheckboxTreeNode> ICheckboxTreeView.Nodes {
            get { return ((ICheckboxTreeView)_treeView).Nodes; }
        }

        ImageList ICheckboxTreeView.StateImageList {
            get { return _treeView.StateImageList; }
            set { _treeView.StateImageList = value; }
        }

        CheckboxTreeViewOptions ICheckboxTreeView.CheckboxTreeViewOptions {
            get { return _treeView.CheckboxTreeViewOptions; }
        }
        #endregion

        /// <summary>
        /// Determines which node is hit at the given point
        /// </summary>
        /// <param name="pt">point on the treeview</param>
        /// <returns>TreeViewHitInfo instance</returns>
        public TreeViewHitTestInfo HitTest(Point pt) {
            // The point is shifted into tree view coordinates. Points left of or above the tree
            // report no node.
            Point localPoint = new Point(pt.X - _treeView.Left, pt.Y - _treeView.Top);
            if(localPoint.X < 0) {
                return new TreeViewHitTestInfo(null, TreeViewHitTestLocations.LeftOfClientArea);
            } else if(localPoint.Y < 0) {
                return new TreeViewHitTestInfo(null, TreeViewHitTestLocations.AboveClientArea);
            }
            return _treeView.HitTest(pt);
        }

        /// <summary>
        /// Releases unmanaged resources and optionally releases managed resources.
        /// </summary>
        /// <param name="disposing">true to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
        protected override void Dispose(bool disposing) {
            if(disposing) {
                if(_treeView != null) {
                    _treeView.Dispose();
                }
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            this._okButton = new Button();
            this.SuspendLayout();
            // 
            // _treeView
            // 
            this._treeView.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this._treeView.Location = new Point(3, 3);
            this._treeView.Name = "_treeView";
            this._treeView.Size = new Size(288, 244);
            this._treeView.TabIndex = 0;
            this._treeView.BeforeSelect += new TreeViewCancelEventHandler(this.OnBeforeSelect);
            this._treeView.AfterSelect += new TreeViewEventHandler(this.OnAfterSelect);
            this._treeView.NodeMouseClick += new TreeNodeMouseClickEventHandler(this.RaiseNodeMouseClick);
            this._treeView.DoubleClick += new EventHandler(this.RaiseDoubleClick);
            this._treeView.GotFocus += new EventHandler(this.RaiseGotFocus);
            this._treeView.MouseClick += new MouseEventHandler(this.RaiseMouseClick);
            this._treeView.MouseMove += new MouseEventHandler(this.RaiseMouseMove);
            this._treeView.KeyDown += new KeyEventHandler(this.RaiseKeyDown);
            // 
            // _okButton
            // 
            this._okButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this._okButton.Location = new Point(216, 253);
            this._okButton.Name = "_okButton";
            this._okButton.Size = new Size(75, 23);
            this._okButton.TabIndex = 1;
            this._okButton.Text = "OK";
            this._okButton.UseVisualStyleBackColor = true;
            this._okButton.Enabled = false;
            this._okButton.Visible = false;
            this._okButton.Click += new EventHandler(this.TryCommitSelectionChange);
            // 
            // ContainerComboBoxTreeViewWithOKButton
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this._okButton);
            this.Controls.Add(this._treeView);
            this.Name = "ContainerComboBoxTreeViewWithOKButton";
            this.Size = new Size(294, 279);
            this.ResumeLayout(false);
        }
    }
}
