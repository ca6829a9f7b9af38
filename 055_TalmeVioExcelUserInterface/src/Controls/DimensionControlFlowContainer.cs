/*
 * Keeps one caption item per hierarchy and turns drag-and-drop into changes of that list, through
 * the overrides the ControlFlowContainer base calls. The Hierarchies property is the bridge:
 * reading it maps child items back to their Dimensions in control order, and setting it rebuilds
 * every item inside a suspended update. A drop finds its hierarchy from a Dimension, a dragged
 * item, or a string resolved through HierarchyRequired. Reorders and additions then raise
 * HierarchiesChanged, and any item's selection change is forwarded as HierarchySelectionsChanged.
 * SwapControls raises HierarchySwapRequired with the old and new hierarchy before replacing the
 * list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using Workbook = TalmeVio.Excel.Model.Workbook;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.Controls
{
    /// <summary>
    /// A column of hierarchies, one DimensionControlFlowItem each. Items are reordered by drag;
    /// a dropped Dimension, or a unique name that HierarchyRequired resolves, is added. With
    /// SingleSelectionOnly a drop replaces the one hierarchy and HierarchySwapRequired is raised.
    /// </summary>
    public class DimensionControlFlowContainer : ControlFlowContainer
    {
        /// <summary>
        /// Lets a handler turn a dragged unique name into a hierarchy: the container creates these
        /// args with the name, raises HierarchyRequired, then reads HierarchyObject back; leaving
        /// it null makes the drop add nothing.
        /// </summary>
        public class HierarchyRequiredEventArgs : EventArgs
        {
            public HierarchyRequiredEventArgs(string hierarchyUniqueName) { HierarchyUniqueName = hierarchyUniqueName; }
            public string HierarchyUniqueName { get; private set; }
            public Dimension HierarchyObject { get; set; }
        }

        /// <summary>
        /// Carries the hierarchy being replaced, null when the container was empty, and the dropped
        /// one.
        /// </summary>
        public class HierarchySwapEventArgs : EventArgs
        {
            public HierarchySwapEventArgs(Dimension oldHierarchy, Dimension newHierarchy) { OldHierarchy = oldHierarchy; NewHierarchy = newHierarchy; }
            public Dimension OldHierarchy { get; private set; }
            public Dimension NewHierarchy { get; private set; }
        }

        /// <summary>
        /// Also decides whether strings are accepted at all: IsAcceptableDrag takes string data
        /// only while a handler is attached.
        /// </summary>
        public event EventHandler<HierarchyRequiredEventArgs> HierarchyRequired;
        public event EventHandler<HierarchySwapEventArgs> HierarchySwapRequired;
        /// <summary>
        /// Raised after a drag reorders or adds an item; assigning Hierarchies directly, including
        /// the swap, does not raise it.
        /// </summary>
        public event EventHandler HierarchiesChanged;
        public event EventHandler HierarchySelectionsChanged;

        public bool AllowKpiCharts { get; set; }
        public bool AllowMicroCharts { get; set; }
        public bool AllowMemberSelector { get; set; } = true;
        public bool HideSlicerSelection { get; set; }
        public bool HideTabs { get; set; }
        public bool ShowAdvancedTab { get; set; }
        public bool ShowAttributesOnly { get; set; }
        public bool ShowDisplayTab { get; set; }
        public bool ShowMeasureNumberFormatting { get; set; }
        public bool ShowMemberCaptions { get; set; }
        /// <summary>
        /// Read by the base class through SingleChildControlOnly.
        /// </summary>
        public bool SingleSelectionOnly { get; set; }
        public bool UseSimpleMemberSelector { get; set; }

        public WorkbookSet WorkbookSet { get; private set; }
        public Workbook Workbook { get; private set; }
        public Connection Connection { get; private set; }
        public Report Report { get; private set; }
        public object Context { get; private set; }

        /// <summary>The hierarchies in display order; null when the container is empty.</summary>
        public List<Dimension> Hierarchies
        {
            get
            {
                var items = Controls.OfType<DimensionControlFlowItem>().Select(i => i.Hierarchy).ToList();
                // An empty container gives null rather than an empty list, so after Clear the
                // getter returns null.
                return items.Count == 0 ? null : items;
            }
            set
            {
                // The using block disposes what SuspendControlUpdate returns at the end, even if
                // creating an item throws.
                using (SuspendControlUpdate())
                {
                    // Old items go before new ones are added, so assigning the current list again
                    // recreates every item instead of merging.
                    ClearChildControls();
                    if (value != null)
                    {
                        foreach (Dimension dimension in value)
                        {
                            // Null entries are skipped: assigning {A, null, B} makes two items,
                            // and the getter then returns {A, B}.
                            if (dimension != null)
                                Controls.Add(CreateItem(dimension));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Hierarchies is assigned last, which rebuilds the items; ShowMemberCaptions must already
        /// hold its value, because each item copies it only when created.
        /// </summary>
        public void SetContext(WorkbookSet workbookSet, Workbook workbook, Connection connection, Report report, object context, List<Dimension> hierarchies)
        {
            WorkbookSet = workbookSet;
            Workbook = workbook;
            Connection = connection;
            Report = report;
            Context = context;
            Hierarchies = hierarchies;
        }

        /// <summary>Removes every hierarchy and forgets the context.</summary>
        public void Clear()
        {
            WorkbookSet = null;
            Workbook = null;
            Connection = null;
            Report = null;
            Context = null;
            // Assigning null empties the items through the same rebuild path as any assignment.
            Hierarchies = null;
        }

        private DimensionControlFlowItem CreateItem(Dimension dimension)
        {
            // The container's ShowMemberCaptions is copied into the item here, so changing the
            // flag later leaves existing items as they are.
            var item = new DimensionControlFlowItem(dimension, ShowMemberCaptions);
            // Each item's SelectionsChanged is re-raised with the container as sender, so
            // listeners need not subscribe to items one by one.
            item.SelectionsChanged += (s, e) => HierarchySelectionsChanged?.Invoke(this, EventArgs.Empty);
            return item;
        }

        protected override bool SingleChildControlOnly => SingleSelectionOnly;

        /// <summary>
        /// Matches the Hierarchies getter, which also counts only DimensionControlFlowItem
        /// children.
        /// </summary>
        protected override bool IsChildControlType(Control potentialControl) => potentialControl is DimensionControlFlowItem;

        protected override bool IsChildControlDrag(DragEventArgs e)
        {
            var item = GetChildControlDataObject(e);
            // A drag is a move within this container only when the dragged item is one of its own
            // children; an item from another container fails Contains, and when added
            // GetDroppedHierarchy takes its Hierarchy for a new item.
            return item != null && Controls.Contains(item);
        }

        protected override Control GetChildControlDataObject(DragEventArgs e) => e.Data.GetData(typeof(DimensionControlFlowItem)) as Control;

        /// <summary>
        /// Plain strings are accepted only while HierarchyRequired has a handler, since nothing
        /// else here could resolve them.
        /// </summary>
        protected override bool IsAcceptableDrag(DragEventArgs e) => e.Data.GetDataPresent(typeof(Dimension)) || e.Data.GetDataPresent(typeof(DimensionControlFlowItem))
            || (e.Data.GetDataPresent(typeof(string)) && HierarchyRequired != null);

        /// <summary>
        /// The hierarchy carried by a drag: a Dimension, an item of another container, or a unique
        /// name that HierarchyRequired resolves.
        /// </summary>
        private Dimension GetDroppedHierarchy(DragEventArgs e)
        {
            // The checks run in order: a Dimension wins over an item, and the string path comes
            // last, so HierarchyRequired is raised only when neither object is in the data.
            if (e.Data.GetData(typeof(Dimension)) is Dimension dimension)
                return dimension;
            if (e.Data.GetData(typeof(DimensionControlFlowItem)) is DimensionControlFlowItem item)
                return item.Hierarchy;
            if (e.Data.GetData(typeof(string)) is string uniqueName)
            {
                var args = new HierarchyRequiredEventArgs(uniqueName);
                HierarchyRequired?.Invoke(this, args);
                // Null when no handler is attached or the handler leaves HierarchyObject unset.
                return args.HierarchyObject;
            }
            return null;
        }

        protected override void MoveControl(Control control, Control destinationControl)
        {
            // The control takes the destination's current index and the rest shift: with A,B,C,
            // moving C onto A gives C,A,B, while moving A onto C gives B,C,A, so a forward move
            // lands after the destination.
            Controls.SetChildIndex(control, Controls.GetChildIndex(destinationControl));
            OnHierarchiesChanged();
        }

        protected override void MoveControlToEnd(Control control)
        {
            // Count - 1 is the last index, so the item ends the order the Hierarchies getter
            // reports.
            Controls.SetChildIndex(control, Controls.Count - 1);
            OnHierarchiesChanged();
        }

        protected override void AddControlAt(DragEventArgs drgevent, Control destinationControl)
        {
            Dimension dimension = GetDroppedHierarchy(drgevent);
            // A drop with no resolvable hierarchy is ignored and raises no HierarchiesChanged.
            if (dimension == null)
                return;
            var item = CreateItem(dimension);
            Controls.Add(item);
            // The new item is appended first, then moved into the destination's slot, pushing the
            // destination one place down.
            Controls.SetChildIndex(item, Controls.GetChildIndex(destinationControl));
            OnHierarchiesChanged();
        }

        protected override void AddControlToEnd(DragEventArgs drgevent)
        {
            Dimension dimension = GetDroppedHierarchy(drgevent);
            if (dimension == null)
                return;
            // Nothing here checks for duplicates, so the same hierarchy can be added more than
            // once.
            Controls.Add(CreateItem(dimension));
            OnHierarchiesChanged();
        }

        protected override void SwapControls(DragEventArgs drgevent)
        {
            Dimension dimension = GetDroppedHierarchy(drgevent);
            if (dimension == null)
                return;
            // The first item's hierarchy, or null when the container is empty.
            Dimension old = Controls.OfType<DimensionControlFlowItem>().Select(i => i.Hierarchy).FirstOrDefault();
            // Raised before the list is replaced, so handlers still see the old item in the
            // container.
            HierarchySwapRequired?.Invoke(this, new HierarchySwapEventArgs(old, dimension));
            // The setter rebuilds to exactly one item, the dropped hierarchy.
            Hierarchies = new List<Dimension> { dimension };
        }

        protected virtual void OnHierarchiesChanged()
        {
            HierarchiesChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>One hierarchy of a DimensionControlFlowContainer: its caption, and its member selections when asked for.</summary>
    public class DimensionControlFlowItem : UserControl
    {
        private readonly Label _caption = new Label { Dock = DockStyle.Fill, AutoEllipsis = true };

        public DimensionControlFlowItem()
        {
            Height = 22;
            // Pressing on the caption starts a move drag carrying the item itself, which the
            // container reads back as DimensionControlFlowItem data.
            _caption.MouseDown += (s, e) => DoDragDrop(this, DragDropEffects.Move);
            Controls.Add(_caption);
        }

        public DimensionControlFlowItem(Dimension hierarchy, bool showMemberCaptions)
            : this()
        {
            Hierarchy = hierarchy;
            ShowMemberCaptions = showMemberCaptions;
            UpdateCaption();
        }

        public Dimension Hierarchy { get; private set; }

        public WorkbookSet WorkbookSet { get; private set; }
        public Workbook Workbook { get; private set; }
        public Connection Connection { get; private set; }
        public Report Report { get; private set; }
        public object Context { get; private set; }

        public bool AllowKpiCharts { get; set; }
        public bool AllowMicroCharts { get; set; }
        public bool AllowMemberSelector { get; set; }
        public bool GroupPropertiesByName { get; set; }
        public bool HideSlicerSelection { get; set; }
        public bool HideTabs { get; set; }
        public bool ShowAdvancedTab { get; set; }
        public bool ShowAttributesOnly { get; set; }
        public bool ShowDisplayTab { get; set; }
        public bool ShowMemberCaptions { get; set; }

        /// <summary>Shows a hierarchy of the report on its own (e.g. the measures of a table), with the container's options.</summary>
        public void InitDimension(WorkbookSet workbookSet, Workbook workbook, Connection connection, Dimension hierarchy, Report report, object context,
            bool showAttributesOnly, bool allowMemberSelector, bool showMemberCaptions)
        {
            WorkbookSet = workbookSet;
            Workbook = workbook;
            Connection = connection;
            Hierarchy = hierarchy;
            Report = report;
            Context = context;
            ShowAttributesOnly = showAttributesOnly;
            AllowMemberSelector = allowMemberSelector;
            ShowMemberCaptions = showMemberCaptions;
            // The caption is refreshed last because it depends on both Hierarchy and
            // ShowMemberCaptions set above.
            UpdateCaption();
        }

        private void UpdateCaption()
        {
            string text = Hierarchy?.Caption;
            // With caption Product and two selections whose ToString gives Bikes and Parts, the
            // text becomes "Product: Bikes, Parts"; with no hierarchy it stays null.
            if (ShowMemberCaptions && Hierarchy != null && Hierarchy.MemberSelections.Count > 0)
                text += ": " + string.Join(", ", Hierarchy.MemberSelections.Select(m => m.ToString()));
            _caption.Text = text;
        }

        public event EventHandler SelectionsChanged;

        protected virtual void OnSelectionsChanged() => SelectionsChanged?.Invoke(this, EventArgs.Empty);
    }
}
