using TalmeVio.Excel.Model.Settings;
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Drawing;

namespace TalmeVio.Excel.UserInterface
{
    /// <summary>
    /// Interface for controls that require nothing other than
    /// a paint event to be handled with a base class ...
    /// </summary>
    interface IBackgroundPaint
    {
        void PaintBackground(PaintEventArgs e);
    }

    /// <summary>
    /// A checkbox tree node
    /// </summary>
    public interface ICheckboxTreeNode
    {
        /// <summary>
        /// Null Parent marks a top-level node of the tree view.
        /// </summary>
        ICheckboxTreeNode Parent { get; }
        IEnumerable<ICheckboxTreeNode> Nodes { get; }

        /// <summary>
        /// We should only ever have 2 state image indexes - checked and unchecked ..
        /// </summary>
        int StateImageIndex { get; set;  }

        /// <summary>
        /// CheckState also allows Indeterminate, which is not covered by the two state image
        /// indexes above.
        /// </summary>
        CheckState CheckState { get; set; }

        /// <summary>
        /// Gives access to the underlying Windows Forms node for calls this interface does not
        /// expose.
        /// </summary>
        TreeNode GetTreeNode();
    }

    /// <summary>
    /// Checkbox tree view
    /// </summary>
    public interface ICheckboxTreeView
    {
        /// <summary>
        /// Currently selected node
        /// </summary>
        ICheckboxTreeNode SelectedNode { get; }

        /// <summary>
        /// The top level nodes within
        /// </summary>
        IEnumerable<ICheckboxTreeNode> Nodes { get; }

        /// <summary>
        /// State image list
        /// </summary>
        ImageList StateImageList { get; set;  }

        /// <summary>
        /// Simple options set to customise behaviour ..
        /// </summary>
        CheckboxTreeViewOptions CheckboxTreeViewOptions { get; }


        /// <summary>
        /// The point is in the tree view's client coordinates, as the Windows Forms hit test
        /// expects.
        /// </summary>
        TreeViewHitTestInfo HitTest(Point pt);

        /// <summary>
        /// Event for KeyDown
        /// </summary>
        event KeyEventHandler KeyDown;

        /// <summary>
        /// Event for mouse click
        /// </summary>
        event MouseEventHandler MouseClick;

        /// <summary>
        /// Event for mouse move
        /// </summary>
        event MouseEventHandler MouseMove;
    }

    /// <summary>
    /// Numeric text boxes
    /// </summary>
    public interface INumericTextBox
    {
        /// <summary>
        /// If set, we are only interested in integers within ..
        /// </summary>
        bool IntegersOnly { get; }

        /// <summary>
        /// Text is raw input; when IntegersOnly is set, callers must still parse it and handle
        /// empty or non-numeric content.
        /// </summary>
        string Text { get; }
    }

    /// <summary>
    /// Persistable controls expose state to persist ..
    /// </summary>
    public interface IPersistableControl
    {
        /// <summary>
        /// Tru if we are to persist, false otherwise
        /// </summary>
        bool PersistState { get; }

        /// <summary>
        /// Breaking version of control change - if the persisted version of the control
        /// is older than this, the persisted state of the control is ignored
        /// </summary>
        Version ControlDesignChangeVersion { get; }

        /// <summary>
        /// Get persistable state
        /// </summary>
        /// <param name="state"></param>
        void GetPersistableState(PersistedControlInfo state);

        /// <summary>
        /// Set persisted control state
        /// </summary>
        /// <param name="state"></param>
        void SetPersistableState(PersistedControlInfo state);
    }

    /// <summary>
    /// Report linking details
    /// </summary>
    internal enum ReportLinkType
    {
        /// <summary>
        /// Values are explicit, so they can be stored or compared numerically; keep them fixed once
        /// used.
        /// </summary>
        NoLink = 0,
        TwoWay = 1,
        Master = 2,
        Slave = 3,
    }
}
