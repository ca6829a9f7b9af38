namespace TalmeVio.Excel.UserInterface.Controls
{
    partial class CheckboxTreeViewWithOkButton
    {
        private System.Windows.Forms.TreeView _treeView;
        private System.Windows.Forms.Button _okButton;
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this._treeView = new System.Windows.Forms.TreeView();
            this._okButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // _treeView
            // 
            this._treeView.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this._treeView.Location = new System.Drawing.Point(3, 3);
            this._treeView.Name = "_treeView";
            this._treeView.Size = new System.Drawing.Size(288, 244);
            this._treeView.TabIndex = 0;
            this._treeView.BeforeSelect += new System.Windows.Forms.TreeViewCancelEventHandler(this.OnBeforeSelect);
            this._treeView.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.OnAfterSelect);

            this._treeView.NodeMouseClick += new System.Windows.Forms.TreeNodeMouseClickEventHandler(this.RaiseNodeMouseClick);
            this._treeView.DoubleClick += new System.EventHandler(this.RaiseDoubleClick);
            this._treeView.GotFocus += new System.EventHandler(this.RaiseGotFocus);
            this._treeView.MouseClick += new System.Windows.Forms.MouseEventHandler(this.RaiseMouseClick);
            this._treeView.MouseMove += new System.Windows.Forms.MouseEventHandler(this.RaiseMouseMove);
            this._treeView.KeyDown += new System.Windows.Forms.KeyEventHandler(this.RaiseKeyDown);


            // 
            // _okButton
            // 
            this._okButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this._okButton.Location = new System.Drawing.Point(216, 253);
            this._okButton.Name = "_okButton";
            this._okButton.Size = new System.Drawing.Size(75, 23);
            this._okButton.TabIndex = 1;
            this._okButton.Text = "OK";
            this._okButton.UseVisualStyleBackColor = true;
            this._okButton.Enabled = false;
            this._okButton.Visible = false;
            this._okButton.Click += new System.EventHandler(this.TryCommitSelectionChange);
            // 
            // MultiSelectHierarchyTreeView
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this._okButton);
            this.Controls.Add(this._treeView);
            this.Name = "MultiSelectHierarchyTreeView";
            this.Size = new System.Drawing.Size(294, 279);
            this.ResumeLayout(false);

        }
    }
}
