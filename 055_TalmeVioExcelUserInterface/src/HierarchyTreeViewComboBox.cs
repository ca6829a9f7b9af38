/*
 * Provides a drop-down for picking one hierarchy from a cube tree, with members hidden and some
 * hierarchies optionally excluded. The exclusion list is shared by the tree view, the autocomplete
 * source and the lookup of a dimension's default hierarchy. Picking a dimension, by tree selection
 * or by drag-and-drop, is turned into a pick of that dimension's default hierarchy, or of its
 * first hierarchy that is not excluded. Validation accepts the text only when it matches the
 * caption of the stored hierarchy.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Excel.Model.Settings;
using System.Linq;
using TalmeVio.Model;
using TalmeVio.View;

namespace TalmeVio.Excel.UserInterface
{
    public class HierarchyTreeViewComboBox : OlapTreeViewComboBox
    {
        /// <summary>
        /// Unique names of hierarchies to hide; null means nothing is excluded, and an empty array
        /// has the same effect.
        /// </summary>
        private string[] _excludedHierarchies;

        public HierarchyTreeViewComboBox()
        {
            TreeView.HierarchiesShowMembers = false;
            _excludedHierarchies = null;
        }

        /// <summary>
        /// Yields null if the base tree view is not a CubeTreeView.
        /// </summary>
        protected CubeTreeView TreeView => base.TreeView as CubeTreeView;

        protected override OlapTreeView CreateTreeView()
        {
            if (_excludedHierarchies != null)
            {
                // ToArray hands the tree view its own copy of the exclusion list.
                return new CubeTreeView(null, _excludedHierarchies.ToArray());
            }

            return new CubeTreeView();
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Browsable(false)]
        public HierarchyAutoCompleteSource AutoCompleteCustomSource
        {
            get => base.AutoCompleteCustomSource as HierarchyAutoCompleteSource;
            set => base.AutoCompleteCustomSource = value;
        }

        /// <summary>
        /// Keeps all three consumers in step; the autocomplete source is updated only if one has
        /// already been created.
        /// </summary>
        protected void SetExcludedHierarchies(string[] excludedHierarchies)
        {
            TreeView.SetExcludedHierarchies(excludedHierarchies);
            AutoCompleteCustomSource?.SetExcludedHierarchies(excludedHierarchies);
            _excludedHierarchies = excludedHierarchies;
        }

        public void SetVisibleMeasureGroups(string[] visibleMeasureGroups)
        {
            TreeView.SetVisibleMeasureGroups(visibleMeasureGroups);
        }

        public new event EventHandler<EventArgs<OlapNodeOptions>> OptionsUpdated
        {
            add => TreeView.OptionsUpdated += value;
            remove => TreeView.OptionsUpdated -= value;
        }

        /// <summary>
        /// The exclusions are pushed to the tree view before its context is set, and the field is
        /// assigned before the base call, so anything built during that call sees the new list.
        /// </summary>
        public void SetOlapContext(DataEngine dataEngine, Connection connection, UserSettings settings, string[] excludedHierarchies)
        {
            TreeView.SetExcludedHierarchies(excludedHierarchies);
            TreeView.SetOlapContext(dataEngine, connection, settings);
            _excludedHierarchies = excludedHierarchies;
            base.SetOlapContext(dataEngine, connection);
        }

        public void SetOlapContext(DataEngine dataEngine, Connection connection, UserSettings settings)
        {
            // An empty array rather than null means no exclusions, and it also replaces any list
            // set earlier.
            SetOlapContext(dataEngine, connection, settings, new string[0]);
        }

        protected override OlapAutoCompleteSource CreateAutoCompleteCustomSource()
        {
            // Without an engine or connection there is no metadata to suggest from, so the base
            // source is used.
            if (DataEngine == null || Connection == null)
            {
                return base.CreateAutoCompleteCustomSource();
            }

            return new HierarchyAutoCompleteSource(DataEngine, Connection, _excludedHierarchies);
        }

        protected override void OnValidated(EventArgs e)
        {
            base.OnValidated(e);

            // Text is valid only when it equals the stored hierarchy's caption, ignoring case
            // under the current culture; a failed metadata lookup also makes it invalid.
            if (UniqueName == null)
            {
                IsValid = false;
            }
            else
            {
                try
                {
                    IsValid = Text.Equals(DataEngine.GetHierProp(Connection, UniqueName, "HIERARCHY_CAPTION"), StringComparison.CurrentCultureIgnoreCase);
                }
                catch (MetadataException)
                {
                    IsValid = false;
                }
            }
        }

        protected override void OnBeforeSelectionChange(TreeViewCancelEventArgs e)
        {
            // Cancels by default, so only hierarchy nodes pass through as real selections; every
            // other node type reaches the base still cancelled.
            e.Cancel = true;
            if (e.Node is OlapTreeNode node)
            {
                // If they have asked to select a dimension, change it to use the default hierarchy.
                switch (node.Type)
                {
                    case OlapObjectType.Dimension:
                        // A dimension is resolved to a hierarchy and set directly with the
                        // drop-down closed, and the base handler is skipped.
                        string hierarchyUniqueName = GetDefaultHierarchy(node.UniqueName);
                        if (!string.IsNullOrEmpty(hierarchyUniqueName))
                        {
                            string hierarchyCaption = DataEngine.GetHierProp(Connection, hierarchyUniqueName, "HIERARCHY_CAPTION");

                            HideDropDown();
                            SetUniqueNameAndCaption(hierarchyUniqueName, hierarchyCaption);
                            return;
                        }
                        // A dimension whose hierarchies are all excluded falls through with the
                        // selection still cancelled.
                        break;

                    case OlapObjectType.Hierarchy:
                        e.Cancel = false;
                        break;
                }
            }

            base.OnBeforeSelectionChange(e);
        }

        protected override void OnDragEnter(DragEventArgs drgevent)
        {
            base.OnDragEnter(drgevent);
            // Copy is the only effect offered, and only when the dragged data holds a tree node.
            if (drgevent.Data.GetDataPresent(typeof(OlapTreeNode)))
            {
                drgevent.Effect = DragDropEffects.Copy;
            }
        }

        protected override void OnDragDrop(DragEventArgs drgevent)
        {
            base.OnDragDrop(drgevent);
            // Hierarchy nodes are used as dropped, with the node text as caption; dimensions go
            // through the default-hierarchy lookup, and other node types are ignored.
            if (drgevent.Data.GetData(typeof(OlapTreeNode)) is OlapTreeNode node)
            {
                if (node.Type == OlapObjectType.Hierarchy)
                {
                    SetUniqueNameAndCaption(node.UniqueName, node.Text);
                }
                else if (node.Type == OlapObjectType.Dimension)
                {
                    string defaultHierarchyUniqueName = GetDefaultHierarchy(node.UniqueName);
                    if (!string.IsNullOrEmpty(defaultHierarchyUniqueName))
                    {
                        SetUniqueNameAndCaption(defaultHierarchyUniqueName, DataEngine.GetHierProp(Connection, defaultHierarchyUniqueName, "HIERARCHY_CAPTION"));
                    }
                }
            }
        }

        /// <summary>
        /// Reads the dimension's default hierarchy; if that one is excluded, the first hierarchy of
        /// the dimension that is not excluded is used instead. For example, with default H1
        /// excluded and hierarchies H1, H2, H3 where only H1 is excluded, the result is H2; if all
        /// are excluded, it is null.
        /// </summary>
        private string GetDefaultHierarchy(string dimensionUniqueName)
        {
            // Get the default hierarchy from the dimension.
            string hierarchyUniqueName = DataEngine.GetDimProp(Connection, dimensionUniqueName, "XL3_DEFAULT_HIERARCHY");
            if (_excludedHierarchies != null && _excludedHierarchies.Contains(hierarchyUniqueName))
            {
                hierarchyUniqueName = DataEngine.GetDimHiers(Connection, dimensionUniqueName).Select(metadata => metadata["HIERARCHY_UNIQUE_NAME"]).FirstOrDefault(un => !_excludedHierarchies.Contains(un));
            }

            return hierarchyUniqueName;
        }

        /// <summary>
        /// A hierarchy caption lookup; a metadata failure reports false with an empty caption
        /// rather than throwing.
        /// </summary>
        protected override bool TryGetCaptionForUniqueName(string uniqueName, out string caption)
        {
            try
            {
                caption = DataEngine.GetHierProp(Connection, uniqueName, "HIERARCHY_CAPTION");
                return true;
            }
            catch (MetadataException)
            {
                caption = string.Empty;
                return false;
            }
        }
    }
}
