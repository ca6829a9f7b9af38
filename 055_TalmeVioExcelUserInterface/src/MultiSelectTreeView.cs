/*
 * TreeView that keeps its own list of selected nodes and paints them with highlight colours, while
 * the native single selection marks only the focused node. Mouse and key handlers build a proposed
 * focus and node list in _newFocusedNode and _newSelectedNodes. TryChangeSelection then raises a
 * cancellable BeforeSelectionChanged, commits the difference and raises AfterSelectionChanged. The
 * native BeforeSelect is cancelled unless the change comes through the SelectedNode setter, so
 * every user change must pass through a proposal. A click on an already selected node is held
 * until mouse up, so a drag can start without losing the multi-selection.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using TalmeVio.View;

namespace TalmeVio.Excel.UserInterface
{
	public class MultiSelectTreeView : TreeView, ICheckboxTreeView
	{
		/// <summary>
		/// Only one modifier is reported at a time, and Shift is checked before Control.
		/// </summary>
		private enum SelectionModifierType
		{
			None = 0x00,
			Control = 0x01,
			Shift = 0x02
		}

		private bool _multiSelect;
		private bool _allowSelectedNodeChange;
		/// <summary>
		/// When false, OnItemDrag swallows the event, so no drag begins and pending click
		/// selections still apply on mouse up.
		/// </summary>
		public bool AllowDrag { get; set; }
		/// <summary>
		/// True from OnKeyDown until the end of OnKeyUp, so that OnBeforeSelect records where
		/// keyboard navigation tried to move.
		/// </summary>
		private bool _keyEventOccurring;
		/// <summary>
		/// Node the keyboard tried to select; OnKeyUp turns it into a single-node selection.
		/// </summary>
		private TreeNode _lastBeforeSelectNode;

		/// <summary>
		/// Set by OnItemDrag so that a proposal held since mouse down is dropped rather than
		/// applied on mouse up.
		/// </summary>
		private bool _dragOccurred;
		private TreeNode _newFocusedNode;
		/// <summary>
		/// Pending proposal awaiting TryChangeSelection; null when nothing is pending.
		/// </summary>
		private List<TreeNode> _newSelectedNodes;

		public MultiSelectTreeView()
		{
			this.SelectedNodes = new List<TreeNode>();
			this.UnselectableNodeTypes = new List<OlapObjectType>();
			this.AllowDrag = true;
		}

		#region State
		
		private CheckboxTreeViewOptions _tvOpts = new CheckboxTreeViewOptions();

        protected override void OnHandleCreated( EventArgs e )
        {
            // TVM_SETEXTENDEDSTYLE with TVS_EX_DOUBLEBUFFER
            Interop.Com.SendMessage(Handle, 0x1100 + 44, (IntPtr)4, (IntPtr)4);

            base.OnHandleCreated( e );
        }

        /// <summary>
        /// Kept in the order nodes were added; a Control-click removal moves focus to the last
        /// remaining entry.
        /// </summary>
        public List<TreeNode> SelectedNodes { get; private set;  }
		/// <summary>
		/// A proposal whose focus target is an OlapTreeNode of one of these types is refused by
		/// TryChangeSelection.
		/// </summary>
		public List<OlapObjectType> UnselectableNodeTypes { get; private set; }

		#endregion

		#region Events

		public event EventHandler<MultiSelectionTreeViewCancelEventArgs> BeforeSelectionChanged;
		protected virtual void OnBeforeSelectionChanged(MultiSelectionTreeViewCancelEventArgs e)
		{
			var handler = this.BeforeSelectionChanged;
			if (handler != null)
				handler(this, e);
		}

		public event EventHandler<MultiSelectionTreeViewEventArgs> AfterSelectionChanged;
		protected virtual void OnAfterSelectionChanged(MultiSelectionTreeViewEventArgs e)
		{
			var handler = this.AfterSelectionChanged;
			if (handler != null)
				handler(this, e);
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			// May not receive a OnBeforeSelect, so always reset
			this._lastBeforeSelectNode = null;

			// Force use of OnBeforeSelect
			this._keyEventOccurring = true;

			base.OnKeyDown(e);
		}

		protected override void OnKeyUp(KeyEventArgs e)
		{
			if (this._lastBeforeSelectNode != null)
			{
				// Ignore modifier keys as a OnBeforeSelect could occur if the TreeNode is programatically
				// changed.  E.g. CTRL+A
				switch (e.KeyData)
				{
					case Keys.ShiftKey:
					case Keys.ControlKey:
					case Keys.LWin:
					case Keys.RWin:
					case Keys.LShiftKey:
					case Keys.RShiftKey:
					case Keys.LControlKey:
					case Keys.RControlKey:
					case Keys.LMenu:
					case Keys.RMenu:
					case Keys.Shift:
					case Keys.Control:
					case Keys.Alt:
						break;

					default:
						// Any non-modifier key makes the recorded node the only selection; for
						// example, Down arrow selects just the next node.
						this.GetProposedSelection_Normal(this._lastBeforeSelectNode, out this._newFocusedNode, out this._newSelectedNodes);
						this.TryChangeSelection();
						break;
				}
			}

			base.OnKeyUp(e);
			// Cleared only after base handling, so a BeforeSelect raised during key-up handling is
			// still recorded.
			this._keyEventOccurring = false;
		}

		#endregion

		#region Selection

		public bool MultiSelect
		{
			get { return this._multiSelect; }
			set
			{
				// Turning multi-select off unpaints every selected node and keeps only the focused
				// node in the list.
				if (this._multiSelect && value == false)
				{
					this.UnpaintSelectedNodes();
					this.SelectedNodes.Clear();
					if (this.SelectedNode != null)
						this.SelectedNodes.Add(this.SelectedNode);
				}

				this._multiSelect = value;
			}
		}

		public void ClearSelection()
		{
			this.UnpaintSelectedNodes();
			this.SelectedNodes.Clear();
			this.SelectedNode = null;
		}

		public new TreeNode SelectedNode
		{
			get { return base.SelectedNode; }
			set
			{
				// The flag around the assignment is how OnBeforeSelect tells this class's own
				// changes from native ones; without it every assignment would be cancelled.
				this._allowSelectedNodeChange = true;
				base.SelectedNode = value;
				this._allowSelectedNodeChange = false;
			}
		}

		protected override void OnBeforeSelect(TreeViewCancelEventArgs e)
		{
			// Block the base TreeView default SelectedNode change unless it is coming from this class
			if (this._allowSelectedNodeChange == true)
			{
				base.OnBeforeSelect(e);
			}
			else
			{
				// SelectedNodes are painted when using multi select, so need to record the node no matter what
				if (this._keyEventOccurring == true)
					this._lastBeforeSelectNode = e.Node;

				// Stop default behaviour
				e.Cancel = true;
			}
		}

		#endregion

		#region User Selection

		protected override void OnMouseDown(MouseEventArgs e)
		{
			base.OnMouseDown(e);

			// Right-click also selects, but only when at most one node is selected, so a
			// right-click over a multi-selection keeps it.
			if (e.Button == MouseButtons.Left || (e.Button == MouseButtons.Right && this.SelectedNodes.Count <= 1))
			{
			    this._dragOccurred = false;

				TreeNode clickedNode;
				var hitInfo = this.HitTest(e.Location);
				// Only clicks on a node's image or label select; clicks on the indent, the
				// plus/minus glyph or empty space leave the selection unchanged.
				switch (hitInfo.Location)
				{
					case TreeViewHitTestLocations.Image:
					case TreeViewHitTestLocations.Label:
						clickedNode = hitInfo.Node;
						break;

					default:
						clickedNode = null;
						break;
				}

				if (clickedNode == null)
				    return;

			    // The default click behaviour unpaints all nodes, so need to intercept and only
			    // paint a single node.
			    this.GetProposedSelection(clickedNode, out this._newFocusedNode, out this._newSelectedNodes);

			    // Need to override mouseup click if multiple nodes are already selected
			    if (this.ShouldWaitUntilMouseUp(clickedNode, this._newFocusedNode, this._newSelectedNodes) == false)
			    {
				    this.TryChangeSelection();
			    }
			}
		}
        
		protected override void OnItemDrag(ItemDragEventArgs e)
		{
			if (this.AllowDrag)
			{
				base.OnItemDrag(e);
				this._dragOccurred = true;
			}
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			base.OnMouseUp(e);

            // A proposal held since mouse down is applied only if no drag began; otherwise it is
            // discarded. For example, with A and B selected, a plain click on A proposes {A}:
            // releasing without dragging selects only A, while dragging keeps both A and B.
            if (this._dragOccurred == false && this._newSelectedNodes != null)
			{
				this.TryChangeSelection();
			}
			else
			{
				this._newFocusedNode = null;
				this._newSelectedNodes = null;
			}
		}

		private SelectionModifierType GetCurrentSelectionModifer()
		{
			// Modifiers count only when MultiSelect is on; otherwise every click acts as a plain
			// click.
			if (this._multiSelect)
			{
				if ((ModifierKeys & Keys.Shift) == Keys.Shift)
					return SelectionModifierType.Shift;
				if ((ModifierKeys & Keys.Control) == Keys.Control)
					return SelectionModifierType.Control;
			}

			return SelectionModifierType.None;
		}

		private void GetProposedSelection(TreeNode clickedNode, out TreeNode newFocusedNode, out List<TreeNode> newSelectedNodes)
		{
			switch (this.GetCurrentSelectionModifer())
			{
				case SelectionModifierType.Control: this.GetProposedSelection_Control(clickedNode, out newFocusedNode, out newSelectedNodes); break;
				case SelectionModifierType.Shift: this.GetProposedSelection_Shift(clickedNode, out newFocusedNode, out newSelectedNodes); break;
				case SelectionModifierType.None:
				default: this.GetProposedSelection_Normal(clickedNode, out newFocusedNode, out newSelectedNodes); break;
			}
		}

		/// <summary>
		/// Control toggles the clicked node. With {A, B} selected, Ctrl-clicking B gives {A}
		/// focused on A, and Ctrl-clicking C gives {A, B, C} focused on C. Removing the only
		/// selected node leaves an empty list and a null focus.
		/// </summary>
		private void GetProposedSelection_Control(TreeNode clickedNode, out TreeNode newFocusedNode, out List<TreeNode> newSelectedNodes)
		{
			// Copy so we propose a change
			newSelectedNodes = new List<TreeNode>(this.SelectedNodes);

			// To find out if the node has been selected, we attempt to remove it.
			if (newSelectedNodes.Remove(clickedNode))
			{
				// Attempt to place focus on remaining selected nodes
				newFocusedNode = newSelectedNodes.LastOrDefault();
			}
			else
			{
				// Select and place on focus
				newFocusedNode = clickedNode;
				newSelectedNodes.Add(clickedNode);
			}
		}

		private void GetProposedSelection_Shift(TreeNode clickedNode, out TreeNode newFocusedNode, out List<TreeNode> newSelectedNodes)
		{
			// Shift keeps focus on the current SelectedNode as the anchor and selects the range
			// from it to the clicked node; with no focused node it behaves like a plain click.
			if (this.SelectedNode == null)
			{
				this.GetProposedSelection_Normal(clickedNode, out newFocusedNode, out newSelectedNodes);
			}
			else
			{
				newSelectedNodes = GetShiftSelectionRange(this.SelectedNode, clickedNode);
				newFocusedNode = this.SelectedNode;
			}
		}

		/// <summary>
		/// The range is the ancestor chain when one node contains the other, the run of siblings
		/// when both share a parent, and otherwise just the two end nodes.
		/// </summary>
		private List<TreeNode> GetShiftSelectionRange(TreeNode startNode, TreeNode endNode)
		{
			var sameBranches = startNode.IsAncestorOf(endNode);
			if (sameBranches == false)
			{
				sameBranches = endNode.IsAncestorOf(startNode);
				if (sameBranches == true)
				{
					// Swapped so that startNode is always the ancestor in the loop below.
					var tmp = startNode;
					startNode = endNode;
					endNode = tmp;
				}
			}

			var retval = new List<TreeNode>();

			if (sameBranches == true)
			{
				// Walks up from the descendant to the ancestor, both included. For example, start
				// Root and end Root>X>Y give [Y, X, Root]; for a root ancestor the loop stops at
				// its null Parent.
				for (TreeNode n = endNode; n != startNode.Parent; n = n.Parent)
				{
					retval.Add(n);
				}
			}
			else
			{
				if (startNode.Parent == endNode.Parent)
				{
					var siblings = startNode.Parent == null ? this.Nodes : startNode.Parent.Nodes;

					// Indices are ordered either way round, so siblings 5 and 2 both select
					// indices 2 through 5, four nodes.
					for (int i = Math.Min(startNode.Index, endNode.Index); i <= Math.Max(startNode.Index, endNode.Index); i++)
					{
						var n = siblings[i];
						retval.Add(n);
					}
				}
				else
				{
					// For nodes in different branches, only the two end nodes are selected and
					// nothing between them.
					retval.Add(startNode);
					retval.Add(endNode);
				}
			}

			return retval;
		}

		private void GetProposedSelection_Normal(TreeNode clickedNode, out TreeNode newFocusedNode, out List<TreeNode> newSelectedNodes)
		{
			newFocusedNode = clickedNode;
			newSelectedNodes = new List<TreeNode> { clickedNode };
		}

		private bool ShouldWaitUntilMouseUp(TreeNode clickedNode, TreeNode newFocusedNode, List<TreeNode> newSelectedNodes)
		{
			// Normal click behaviour only adds and subtracts stuff going down, so we can do proceed
			// with the default when the node was unselected.
			if (this.SelectedNodes.Contains(clickedNode) == false && this._newSelectedNodes.Contains(clickedNode))
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Returns false without raising events when nothing is pending or the focus target's type
		/// is unselectable. On cancellation and on success the proposal fields are cleared
		/// afterwards.
		/// </summary>
		private bool TryChangeSelection()
		{
			// See if we need to change anything
			if (this._newSelectedNodes == null)
				return false;

			// Sanity check that we can actually change to this node
			if (this._newFocusedNode is OlapTreeNode && this.UnselectableNodeTypes.Contains(((OlapTreeNode) this._newFocusedNode).Type) == true)
				return false;

			// The same args object goes to both events, so handlers see the proposed list only as
			// a read-only view.
			var e = new MultiSelectionTreeViewCancelEventArgs(this._newFocusedNode, this._newSelectedNodes.AsReadOnly());
			this.OnBeforeSelectionChanged(e);
			if (e.Cancel == true)
			{
				this._newFocusedNode = null;
				this._newSelectedNodes = null;
				return false;
			}
			else
			{
				this.CommitProposedSelection(this._newFocusedNode, this._newSelectedNodes);
				this.OnAfterSelectionChanged(e);

				this._newFocusedNode = null;
				this._newSelectedNodes = null;
				return true;
			}
		}

		private void CommitProposedSelection(TreeNode newFocusedNode, List<TreeNode> newSelectedNodes)
		{
			// Only the difference is painted or unpainted. Focus is set last through the
			// SelectedNode setter, so OnBeforeSelect lets the change through.
			var nodesToAdd = newSelectedNodes.Except(this.SelectedNodes).ToArray();
			var nodesToRemove = this.SelectedNodes.Except(newSelectedNodes).ToArray();

			foreach (var n in nodesToAdd)
			{
				this.AddSingleNodeToSelection(n);
			}

			foreach (var n in nodesToRemove)
			{
				this.RemoveSingleNodeFromSelection(n);
			}

			// May be null, for example after Ctrl-clicking the last selected node.
			this.SelectedNode = newFocusedNode;
		}

		#endregion

		#region Convenience Methods

		private void AddSingleNodeToSelection(TreeNode n)
		{
			if (n == null)
				return;

			// Selection is shown only by node colours, which UnpaintNode later resets to the
			// tree's own colours.
			this.PaintNode(n);
			this.SelectedNodes.Add(n);
		}

		private void RemoveSingleNodeFromSelection(TreeNode n)
		{
			if (n == null)
				return;

			this.UnpaintNode(n);
			this.SelectedNodes.Remove(n);
		}

		private void PaintNode(TreeNode n)
		{
			n.BackColor = SystemColors.Highlight;
			n.ForeColor = SystemColors.HighlightText;
		}

		private void UnpaintSelectedNodes()
		{
			foreach (var n in this.SelectedNodes)
			{
				this.UnpaintNode(n);
			}
		}

        public void PaintSelectedNodes()
        {
            // Reapplies the highlight colours to every listed node without changing the list.
            foreach (var n in this.SelectedNodes)
            {
                this.PaintNode(n);
            }
        }

		private void UnpaintNode(TreeNode n)
		{
			// Resets to the tree's colours, so any colour set on the node before it was selected
			// is not restored.
			n.BackColor = this.BackColor;
			n.ForeColor = this.ForeColor;
		}

		#endregion

		#region ICheckboxTreeView

		public CheckboxTreeViewOptions CheckboxTreeViewOptions
		{
			get { return this._tvOpts; }
		}

		ICheckboxTreeNode ICheckboxTreeView.SelectedNode
		{
			// Null when nothing is focused or the focused node is not an ICheckboxTreeNode.
			get { return SelectedNode as ICheckboxTreeNode; }
		}

		IEnumerable<ICheckboxTreeNode> ICheckboxTreeView.Nodes
		{
			get
			{
				// Only top-level nodes that implement ICheckboxTreeNode are exposed; child nodes
				// are not included.
				return Nodes.Cast<TreeNode>().Where(n => n is ICheckboxTreeNode).Cast<ICheckboxTreeNode>();
			}
		}

		ImageList ICheckboxTreeView.StateImageList
		{
			get { return StateImageList; }
			set { StateImageList = value; }
		}

		TreeViewHitTestInfo ICheckboxTreeView.HitTest( Point pt )
		{
			return this.HitTest( pt );
		}

		event KeyEventHandler ICheckboxTreeView.KeyDown
		{
			add { KeyDown += value; }
			remove { KeyDown -= value; }
		}

		event MouseEventHandler ICheckboxTreeView.MouseClick
		{
			add { MouseClick += value; }
			remove { MouseClick -= value; }
		}

		event MouseEventHandler ICheckboxTreeView.MouseMove
		{
			add { MouseMove += value; }
			remove { MouseMove -= value; }
		}

		#endregion
	}

	public class MultiSelectionTreeViewEventArgs : EventArgs
	{
		public TreeNode FocusedNode { get; private set; }
		public System.Collections.ObjectModel.ReadOnlyCollection<TreeNode> SelectedNodes { get; private set; }

		public MultiSelectionTreeViewEventArgs(TreeNode focusedNode, System.Collections.ObjectModel.ReadOnlyCollection<TreeNode> selectedNodes)
		{
			this.FocusedNode = focusedNode;
			this.SelectedNodes = selectedNodes;
		}
	}

	public class MultiSelectionTreeViewCancelEventArgs : MultiSelectionTreeViewEventArgs
	{
		/// <summary>
		/// A BeforeSelectionChanged handler sets this to true to discard the proposed selection.
		/// </summary>
		public bool Cancel { get; set; }
		public MultiSelectionTreeViewCancelEventArgs(TreeNode focusedNode, System.Collections.ObjectModel.ReadOnlyCollection<TreeNode> selectedNodes) : base(focusedNode, selectedNodes)
		{
		}
	}
}
