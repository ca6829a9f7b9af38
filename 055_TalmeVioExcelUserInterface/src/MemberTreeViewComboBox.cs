/*
 * Provides a drop-down for choosing a member, measure, KPI, slicer or similar item of one
 * hierarchy, and turns the choice into a SelectionItem. It records how the value was last set:
 * tree selection or drag-and-drop stores a node, while SetSelectionItem stores a ready item.
 * GetSelectionItem returns the stored item, else builds one from the node type, else tries engine
 * lookups on UniqueName in a fixed order, and finally falls back to a remembered calculated
 * member.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.Model.Settings;
using TalmeVio.Logging;
using TalmeVio.Model;
using TalmeVio.Resources;
using TalmeVio.View;
using TalmeVio.Xml.Serialization;
using SelectionItem = TalmeVio.Data.ReportDefinition.SelectionItem;
using Workbook = TalmeVio.Excel.Model.Workbook;
using MetadataException = TalmeVio.Data.Access.MetadataException;

namespace TalmeVio.Excel.UserInterface
{
    public class MemberTreeViewComboBox : OlapTreeViewComboBox
    {
        /// <summary>
        /// Each path that sets the value clears one of _selectedNode and _selectedSelectionItem, so
        /// at most the most recent source is used.
        /// </summary>
        private OlapTreeNode _selectedNode;
        private SelectionItem _selectedSelectionItem;
        /// <summary>
        /// Used only to produce slicer captions in SetSelectionItem.
        /// </summary>
        private Workbook _workbook;

        internal HierarchyTreeView TreeView => base.TreeView as HierarchyTreeView;

        private string _hierarchyUniqueName;
        /// <summary>
        /// Last calculated member passed to SetSelectionItem; other paths do not clear it, so
        /// GetSelectionItem uses it only while its UniqueName still matches.
        /// </summary>
        private CalculatedMember _calcMember;
        protected override OlapTreeView CreateTreeView()
        {
            var treeView = new HierarchyTreeView()
            {
                HierarchiesShowNamedSets = false
            };

            // Measure group nodes are shown but cannot be selected.
            treeView.UnselectableNodeTypes.Add(OlapObjectType.MeasureGroup);
            return treeView;
        }

        protected override bool TryGetCaptionForUniqueName(string uniqueName, out string caption)
        {
            try
            {
                caption = DataEngine.GetMemberProp(Connection, uniqueName, "MEMBER_CAPTION");
                return true;
            }
            catch (MetadataException)
            {
                // When a member lookup fails on the measures hierarchy with KPIs shown, the name
                // is retried as the measure of a KPI.
                if (ShowKpis && _hierarchyUniqueName == DataEngine.GetCubeProp(Connection, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME"))
                {
                    try
                    {
                        var kpi = DataEngine.InitKpiFromMeasureUniqueName(Connection, uniqueName);
                        caption = kpi.GetCaption();
                        return true;
                    }
                    catch (MetadataException)
                    {
                        caption = string.Empty;
                        return false;
                    }
                }

                caption = string.Empty;
                return false;
            }
        }

        [DefaultValue(true)]
        public bool ShowKpis
        {
            get => TreeView.ShowKpis;
            set => TreeView.ShowKpis = value;
        }

        [DefaultValue(false)]
        public bool ShowSlicers
        {
            get => TreeView.HierarchiesShowSlicers;
            set => TreeView.HierarchiesShowSlicers = value;
        }


        public void SetOlapContext(DataEngine dataEngine, Connection connection, string hierarchyUniqueName, UserSettings settings, Workbook workbook = null)
        {
            // Repeating the same connection and hierarchy returns early, so the settings and
            // workbook passed in that call are not applied.
            if (connection == Connection && hierarchyUniqueName == _hierarchyUniqueName)
            {
                return;
            }

            _hierarchyUniqueName = hierarchyUniqueName;
            _workbook = workbook;
            // An empty hierarchy name clears both the value and the tree.
            if (string.IsNullOrEmpty(hierarchyUniqueName))
            {
                UniqueName = null;
                TreeView.Clear();
            }
            else
            {
                // Null visible measure groups are passed, so no measure-group filter comes from
                // here.
                TreeView.SetOlapContext(dataEngine, connection, hierarchyUniqueName, null, settings, workbook);
            }
            
            base.SetOlapContext(dataEngine, connection);
        }

        /// <summary>
        /// Null when the tree view is not a HierarchyTreeView.
        /// </summary>
        public OlapNodeOptions Options => TreeView?.Options;
        
        public new event EventHandler<EventArgs<OlapNodeOptions>> OptionsUpdated
        {
            add => TreeView.OptionsUpdated += value;
            remove => TreeView.OptionsUpdated -= value;
        }

        protected override OlapAutoCompleteSource CreateAutoCompleteCustomSource()
        {
            if (DataEngine == null || string.IsNullOrEmpty(_hierarchyUniqueName))
            {
                return base.CreateAutoCompleteCustomSource();
            }

            // The measures hierarchy gets a measure-specific source; any other hierarchy is
            // completed from the nodes of the tree view.
            if (_hierarchyUniqueName == DataEngine.GetCubeProp(Connection, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME"))
            {
                return new MeasuresAutoCompleteSource(DataEngine, Connection);
            }

            return new TreeViewAutoCompleteSource(TreeView);
        }

        protected override void OnDragEnter(System.Windows.Forms.DragEventArgs drgevent)
        {
            base.OnDragEnter(drgevent);
            // Copy is offered only when a tree node is dragged and the source allows Copy.
            if (drgevent.Data.GetDataPresent(typeof(OlapTreeNode)) && ((drgevent.AllowedEffect & System.Windows.Forms.DragDropEffects.Copy) == System.Windows.Forms.DragDropEffects.Copy))
            {
                drgevent.Effect = System.Windows.Forms.DragDropEffects.Copy;
            }
        }

        protected override void OnDragDrop(System.Windows.Forms.DragEventArgs drgevent)
        {
            base.OnDragDrop(drgevent);
            var node = drgevent.Data.GetData(typeof(OlapTreeNode)) as OlapTreeNode;
            // Only member and measure nodes are accepted; KPI, slicer and other node types dropped
            // here are ignored.
            if (node != null && (node.Type == OlapObjectType.Member || node.Type == OlapObjectType.Measure))
            {
                SetUniqueNameAndCaption(node.UniqueName, node.Text);
                // The stored item is dropped and the node is kept, so GetSelectionItem resolves by
                // the node's type.
                _selectedSelectionItem = null;
                _selectedNode = node;
            }
        }

        protected override void OnValidating(System.ComponentModel.CancelEventArgs e)
        {
            // Clearing the text clears the value and both stored sources before base validation
            // runs.
            if (string.IsNullOrEmpty(Text))
            {
                SetSelectionItem(null);
            }
            base.OnValidating(e);
        }

        public void SetSelectionItem(SelectionItem selectionItem)
        {
            // Stores the item so GetSelectionItem returns it unchanged until another path replaces
            // it.
            _selectedNode = null;
            _selectedSelectionItem = selectionItem;
            if (selectionItem == null)
            {
                UniqueName = null;
            }
            else if (selectionItem is TabularAggregateMeasure tabularAggregateMeasure)
            {
                SetUniqueNameAndCaption(tabularAggregateMeasure.UniqueName, tabularAggregateMeasure.Caption);
            }
            else if (selectionItem is CalculatedMember calcMeasure)
            {
                _calcMember = calcMeasure;
                SetUniqueNameAndCaption(calcMeasure.UniqueName, calcMeasure.Caption);
            }
            else if (selectionItem is RangeSelectionItem)
            {
                throw new NotSupportedException();
            }
            else if (selectionItem is Kpi kpi)
            {
                SetUniqueNameAndCaption(kpi.UniqueName, kpi.Caption);
            }
            else if (selectionItem is DimensionSlicerSelectionItem dimSlicerItem)
            {
                if (_workbook == null)
                {
                    SetUniqueNameAndCaption(dimSlicerItem.UniqueName, dimSlicerItem.GetCaption());
                }
                else
                {
                    // With a workbook available, the slicer caption is taken from it.
                    SetUniqueNameAndCaption(dimSlicerItem.UniqueName, dimSlicerItem.GetCaption(_workbook));
                }
            }
            else
            {
                // Other item types set only UniqueName, without a caption.
                UniqueName = selectionItem.UniqueName;
            }
        }


        protected override void OnBeforeSelectionChange(TreeViewCancelEventArgs e)
        {
            // The base may cancel the change; only selections that go ahead are recorded.
            base.OnBeforeSelectionChange(e);
            if (e.Cancel)
            {
                return;
            }

            _selectedNode = e.Node as OlapTreeNode;
            _selectedSelectionItem = null;
        }

        /// <summary>
        /// Needs an engine and a connection, and returns null without them, even if an item was
        /// stored.
        /// </summary>
        public SelectionItem GetSelectionItem()
        {
            if (DataEngine == null || Connection == null)
            {
                return null;
            }

            if (_selectedSelectionItem != null)
            {
                return _selectedSelectionItem;
            }

            if (string.IsNullOrEmpty(UniqueName))
            {
                return null;
            }

            if (_selectedNode != null)
            {
                switch (_selectedNode.Type)
                {
                    // Member and measure nodes are both built as members from UniqueName.
                    case OlapObjectType.Member:
                    case OlapObjectType.Measure:
                        return DataEngine.InitMember(Connection, UniqueName);

                    // A KPI node is tried first as a KPI name and then as a KPI measure name; if
                    // both fail, the generic lookup below runs.
                    case OlapObjectType.Kpi:
                        try
                        {
                            return DataEngine.InitKpi(Connection, UniqueName);
                        }
                        catch
                        {
                            // might be a measure
                        }

                        try
                        {
                            return DataEngine.InitKpiFromMeasureUniqueName(Connection, UniqueName);
                        }
                        catch
                        {
                            //May get thrown from depths of data stuff
                        }

                        break;

                    case OlapObjectType.Slicer:
                        // A slicer node's builder is cast to SlicerNode to take its workbook and
                        // slicer.
                        return new DimensionSlicerSelectionItem(((SlicerNode)_selectedNode.NodeBuilder).Workbook,
                            ((SlicerNode)_selectedNode.NodeBuilder).Slicer);

                    case OlapObjectType.TabularAggregateMeasure:
                        // Tabular aggregate measures are built from the table and column of the
                        // node builder rather than from UniqueName.
                        if (_selectedNode.NodeBuilder is TabularAggregateMeasureNode ta)
                        {
                            return DataEngine.InitTabularAggregateMeasure(Connection, ta.TableName, ta.ColumnName);
                        }

                        break;
                }
            }

            // Without a usable node, a bracketed name such as "[Measures].[Sales]" is tried as a
            // member first and then as a KPI; any other name is tried as a KPI first and as a
            // member last. The first lookup that does not throw wins.
            if (UniqueName.StartsWith("["))
            {
                try
                {
                    return DataEngine.InitMember(Connection, UniqueName);
                }
                catch
                {
                    //May get thrown from depths of data stuff
                }

                try
                {
                    return DataEngine.InitKpi(Connection, UniqueName);
                }
                catch
                {
                    //May get thrown from depths of data stuff
                }

                try
                {
                    return DataEngine.InitKpiFromMeasureUniqueName(Connection, UniqueName);
                }
                catch
                {
                    //May get thrown from depths of data stuff
                }
            }
            else
            {
                try
                {
                    return DataEngine.InitKpi(Connection, UniqueName);
                }
                catch
                {
                    //May get thrown from depths of data stuff
                }

                try
                {
                    return DataEngine.InitKpiFromMeasureUniqueName(Connection, UniqueName);
                }
                catch
                {
                    //May get thrown from depths of data stuff
                }

                try
                {
                    return DataEngine.InitMember(Connection, UniqueName);
                }
                catch
                {
                    //May get thrown from depths of data stuff
                }
            }

            // As a last resort, a remembered calculated member with the same unique name is
            // rebuilt from its XML inside an UnknownElementReader scope.
            if (_calcMember != null && _calcMember.UniqueName == UniqueName)
            {
                using (new UnknownElementReader(DetachedUnknownElementReader.ReadCustomXml))
                {
                    if (TalmeVio.Data.ReportDefinition.SelectionItem.TryReadSelectionItem(_calcMember, _calcMember.Xml,
                            out SelectionItem selectionItem))
                    {
                        return selectionItem;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns null when nothing resolves; otherwise wraps the item in a new MemberSelection.
        /// </summary>
        public MemberSelection GetMemberSelection()
        {
            var selectionItem = GetSelectionItem();

            if (selectionItem == null)
            {
                return null;
            }

            return new MemberSelection(selectionItem);
        }
    }
}
