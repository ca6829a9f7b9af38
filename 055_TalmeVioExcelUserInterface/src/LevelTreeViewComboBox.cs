/*
 * Provides a drop-down for picking one level of a given hierarchy. The tree shows hierarchies with
 * their levels but without members or named sets. Autocomplete lists that hierarchy's levels, and
 * drag-and-drop accepts only level nodes.
 */
using System;
using TalmeVio.Data;
using TalmeVio.Excel.Model.Settings;
using TalmeVio.Logging;
using TalmeVio.Data.Access;
using TalmeVio.View;


namespace TalmeVio.Excel.UserInterface
{
    public class LevelTreeViewComboBox : OlapTreeViewComboBox
    {
        /// <summary>
        /// Set in SetOlapContext before the base call, so that CreateAutoCompleteCustomSource can
        /// use it.
        /// </summary>
        private string _hierarchyUniqueName;

        protected HierarchyTreeView TreeView => base.TreeView as HierarchyTreeView;

        protected override OlapTreeView CreateTreeView()
        {
             // Levels stay visible, while members under hierarchies and levels, and named sets,
             // are hidden so only levels are offered.
             var treeView = new HierarchyTreeView()
             {
                 HierarchiesShowLevels = true,
                 HierarchiesShowMembers = false,
                 HierarchiesShowNamedSets = false,
                 LevelsShowMembers = false,
             };
            
            return treeView;
        }

        protected override bool TryGetCaptionForUniqueName(string uniqueName, out string caption)
        {
            try
            {
                caption = DataEngine.GetLevelProp(Connection, uniqueName, "LEVEL_CAPTION");
                return true;
            }
            catch (MetadataException)
            {
                caption = string.Empty;
                return false;
            }
        }

        public void SetOlapContext(DataEngine dataEngine, Connection connection, string hierarchyUniqueName, UserSettings settings)
        {
            _hierarchyUniqueName = hierarchyUniqueName;
            TreeView.SetOlapContext(dataEngine, connection, hierarchyUniqueName, settings);
            base.SetOlapContext(dataEngine, connection);
        }

        protected override OlapAutoCompleteSource CreateAutoCompleteCustomSource()
        {
            // A missing engine, connection or hierarchy name falls back to the base autocomplete
            // source.
            if (DataEngine == null || Connection == null || string.IsNullOrEmpty(_hierarchyUniqueName))
            {
                return base.CreateAutoCompleteCustomSource();
            }

            return new LevelsAutoCompleteSource(DataEngine, Connection, _hierarchyUniqueName);
        }

        protected override void OnDragEnter(System.Windows.Forms.DragEventArgs drgevent)
        {
            base.OnDragEnter(drgevent);
            // Besides a tree node being present, the drag source must allow Copy before that
            // effect is offered.
            if (drgevent.Data.GetDataPresent(typeof(OlapTreeNode)) && ((drgevent.AllowedEffect & System.Windows.Forms.DragDropEffects.Copy) == System.Windows.Forms.DragDropEffects.Copy))
            {
                drgevent.Effect = System.Windows.Forms.DragDropEffects.Copy;
            }
        }

        protected override void OnDragDrop(System.Windows.Forms.DragEventArgs drgevent)
        {
            base.OnDragDrop(drgevent);
            var node = drgevent.Data.GetData(typeof(OlapTreeNode)) as OlapTreeNode;
            // Only a dropped level node changes the value, with the node text used as its caption.
            if (node != null && node.Type == OlapObjectType.Level)
            {
                SetUniqueNameAndCaption(node.UniqueName, node.Text);
            }
        }
    }
}
