using System.Windows.Forms;
using TalmeVio.Data;
using TalmeVio.Excel.Model.Settings;

namespace TalmeVio.Excel.UserInterface
{
    /// <summary>
    /// Hierarchy combo box whose drop-down has a measure group picker above the cube tree; picking a
    /// measure group narrows the tree to it. The picker shows only for connections that support
    /// measure groups.
    /// </summary>
    public class HierarchyTreeViewComboBoxWithMeasureGroup : HierarchyTreeViewComboBox
    {
        private MeasureGroupTreeViewComboBox _measureGroupComboBox;

        protected override Control CreateContainedControl()
        {
            // Runs from the base constructor, so the picker is made here rather than in a constructor.
            Control tree = base.CreateContainedControl();
            tree.Dock = DockStyle.Fill;
            _measureGroupComboBox = new MeasureGroupTreeViewComboBox { Dock = DockStyle.Top, AllowTyping = false, Visible = false };
            _measureGroupComboBox.SelectionChanged += (s, e) => SetVisibleMeasureGroups(_measureGroupComboBox.SelectedNames);
            var panel = new Panel();
            panel.Controls.Add(tree);
            panel.Controls.Add(_measureGroupComboBox);
            return panel;
        }

        public new void SetOlapContext(DataEngine dataEngine, Connection connection, UserSettings settings)
        {
            SetOlapContext(dataEngine, connection, settings, new string[0]);
        }

        public new void SetOlapContext(DataEngine dataEngine, Connection connection, UserSettings settings, string[] excludedHierarchies)
        {
            base.SetOlapContext(dataEngine, connection, settings, excludedHierarchies);
            bool supportsMeasureGroups = connection != null && dataEngine != null && connection.Type.IsAnalysisServices()
                                         && dataEngine.GetProviderSupportsProp(connection, "MEASUREGROUP_SUPPORT");
            _measureGroupComboBox.Visible = supportsMeasureGroups;
            if (supportsMeasureGroups)
                _measureGroupComboBox.SetOlapContext(dataEngine, connection, true, settings);
        }
    }
}
