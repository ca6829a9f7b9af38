/*
 * Abstract combo box whose drop-down hosts an OlapTreeView; its value is a unique name paired with
 * a caption shown as the text. Picking a tree node raises a cancellable BeforeTreeSelectionChange,
 * stores the node's unique name and text, and closes the drop-down. Typing a caption that the
 * autocomplete source maps to a unique name sets UniqueName. SetOlapContext stores the engine and
 * connection, builds the autocomplete source and enables the control, while Clear resets
 * everything and disables it. SetUniqueNameAndCaption writes both value and text together and
 * raises SelectionChanged.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Forms;
using TalmeVio.Data;
using TalmeVio.View;

namespace TalmeVio.Excel.UserInterface
{
	public abstract class OlapTreeViewComboBox : ContainerComboBox
	{
		public void UpdateTreeView()
		{
			this.TreeView.UpdateTreeView();
		}
		protected DataEngine DataEngine { get; private set; }

		protected Connection Connection { get; private set; }

		protected abstract OlapTreeView CreateTreeView();
		protected override Control CreateContainedControl()
		{
			var tree = this.CreateTreeView();
			tree.AfterSelect += UpdateValue;

			tree.AllowDrag = false;
			tree.BorderStyle = BorderStyle.None;
            return tree;
		}
		protected OlapTreeView TreeView
		{
			// The tree is either the contained control itself or a direct child of it; null when
			// neither holds.
			get { return this.ContainedControl as OlapTreeView ?? this.ContainedControl?.Controls.OfType<OlapTreeView>().FirstOrDefault(); }
		}

		#region Autocomplete

		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public OlapAutoCompleteSource AutoCompleteCustomSource
		{
			get { return base.AutoCompleteCustomSource as OlapAutoCompleteSource; }
			set { base.AutoCompleteCustomSource = value; }
		}
		protected abstract bool TryGetCaptionForUniqueName(string uniqueName, out string caption);

		private bool _preventTextChangedEvent = false;

		protected override void OnTextChanged(EventArgs e)
		{
			// The guard keeps text assignments made by SetUniqueNameAndCaption from re-entering
			// the caption lookup, and base.OnTextChanged is skipped for them too.
			if (this._preventTextChangedEvent)
				return;

			string uniqueName;
			if (this.AutoCompleteCustomSource != null && this.AutoCompleteCustomSource.TryGetUniqueNameForCaption(this.Text, out uniqueName))
			{
				this._preventTextChangedEvent = true;
				// Going through UniqueName fetches the caption again, rewrites Text under the
				// guard and clears the tree selection.
				this.UniqueName = uniqueName;
				this._preventTextChangedEvent = false;
			}

			base.OnTextChanged(e);
		}
		protected virtual OlapAutoCompleteSource CreateAutoCompleteCustomSource()
		{
			return null;
		}

		#endregion

		#region Set Context

		public void Clear()
		{
			// SetOlapContext enables the control and sets an empty value, so both are overridden
			// afterwards: the value becomes null and the control is disabled.
			this.SetOlapContext(null, null);
			this.SetUniqueNameAndCaption(null, null);
			this.Enabled = false;
		}

		protected virtual void SetOlapContext(DataEngine dataEngine, Connection connection)
		{
			this.DataEngine = dataEngine;
			this.Connection = connection;

            this.AutoCompleteCustomSource = this.CreateAutoCompleteCustomSource();
            if (this.AutoCompleteCustomSource != null)
            {
                this.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
                this.AutoCompleteSource = AutoCompleteSource.CustomSource;
            }

            this.OnOlapContextChanged(EventArgs.Empty);
		    this.SetUniqueNameAndCaption(string.Empty, string.Empty);

		    this.Enabled = true;
        }
        
		public EventHandler OlapContextChanged;
		protected virtual void OnOlapContextChanged(EventArgs e)
		{
            EventHandler handler = this.OlapContextChanged;
			handler?.Invoke(this, e);
		}

		#endregion

		#region Selection

		public event TreeViewCancelEventHandler BeforeTreeSelectionChange;
		protected virtual void OnBeforeSelectionChange(TreeViewCancelEventArgs e)
		{
			var handler = this.BeforeTreeSelectionChange;
			if (handler != null)
				handler(this, e);
		}
		public event TreeViewEventHandler AfterTreeSelectionChange;
		protected virtual void OnAfterSelectionChange(TreeViewEventArgs e)
		{
			var handler = this.AfterTreeSelectionChange;
			if (handler != null)
				handler(this, e);
		}
		private void UpdateValue(object sender, TreeViewEventArgs e)
		{
			// The tree's own selection has already happened; cancelling stops only the value
			// update and leaves the drop-down open.
			var ee = new TreeViewCancelEventArgs(e.Node, false, e.Action);
			this.OnBeforeSelectionChange(ee);
			if (ee.Cancel == false)
			{
			    // Every selectable node must be an OlapTreeNode; its UniqueName becomes the value
			    // and its Text the caption.
			    this.SetUniqueNameAndCaption(((OlapTreeNode) e.Node).UniqueName, e.Node.Text );
			    
			    this.HideDropDown();
				this.OnAfterSelectionChange(e);
			}
		}

		#endregion

		#region Unique Name

		private string _uniqueName;
		[DefaultValue("")]
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public string UniqueName
		{
			get
			{
				return this._uniqueName;
			}
			set
			{
				// Null and empty both give an empty value. A unique name with no caption found
				// leaves the current value unchanged, but the tree selection is still cleared.
				if (string.IsNullOrEmpty(value) == true)
				{
				    this.SetUniqueNameAndCaption( string.Empty,  string.Empty );
				}
				else
				{
					string caption;
					if (this.TryGetCaptionForUniqueName(value, out caption) == true)
					    this.SetUniqueNameAndCaption( value, caption );
				}

				this.TreeView.ClearSelection();
			}
		}

		public event EventHandler SelectionChanged;
		protected virtual void OnSelectionChanged(EventArgs e)
		{
			var handler = this.SelectionChanged;
			if (handler != null)
				handler(this, e);
		}

		protected void SetUniqueNameAndCaption(string uniqueName, string caption)
		{
			this._uniqueName = uniqueName;

			this._preventTextChangedEvent = true;
			this.Text = caption;
			this._preventTextChangedEvent = false;

			this.OnSelectionChanged(EventArgs.Empty);
		}
		
		#endregion
	}
}
