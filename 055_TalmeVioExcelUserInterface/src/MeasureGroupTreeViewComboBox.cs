using TalmeVio.Data;
using TalmeVio.Excel.Model.Settings;
using TalmeVio.Resources;
using TalmeVio.View;

namespace TalmeVio.Excel.UserInterface
{
    /// <summary>
    /// Tree of the cube's measure groups (optionally under an "All" node), built by MeasureGroupTree.
    /// </summary>
    public class MeasureGroupTreeView : OlapTreeView
    {
        public MeasureGroupTreeView()
        {
            TreeBuilder = new MeasureGroupTree(TextResources.LangID);
        }

        internal new MeasureGroupTree TreeBuilder
        {
            get => base.TreeBuilder as MeasureGroupTree;
            set => base.TreeBuilder = value;
        }

        public void SetOlapContext(DataEngine dataEngine, Connection connection, bool showAllNode, UserSettings settings)
        {
            TreeBuilder.SetOlapContext(dataEngine, connection, showAllNode);
            if (settings != null)
                UpdateOptionsFromSettings(TreeBuilder.Options, settings);
            UpdateTreeView();
        }

        public override void Clear()
        {
            SetOlapContext(null, null, TreeBuilder.ShowAllNode, null);
        }
    }

    /// <summary>
    /// Combo box for picking one measure group; the "All" node (no unique name) means every group.
    /// </summary>
    public class MeasureGroupTreeViewComboBox : OlapTreeViewComboBox
    {
        protected MeasureGroupTreeView TreeView => base.TreeView as MeasureGroupTreeView;

        protected override OlapTreeView CreateTreeView()
        {
            return new MeasureGroupTreeView();
        }

        public bool ShowAllNode { get; set; }

        /// <summary>The picked measure group as a one-item array, or null when none or "All" is picked.</summary>
        public string[] SelectedNames => string.IsNullOrEmpty(UniqueName) ? null : new[] { UniqueName };

        /// <summary>A measure group's name is its caption, so lookup always succeeds.</summary>
        protected override bool TryGetCaptionForUniqueName(string uniqueName, out string caption)
        {
            caption = uniqueName;
            return true;
        }

        public void SetOlapContext(DataEngine dataEngine, Connection connection, bool showAllNode, UserSettings settings)
        {
            ShowAllNode = showAllNode;
            TreeView.SetOlapContext(dataEngine, connection, showAllNode, settings);
            base.SetOlapContext(dataEngine, connection);
        }
    }
}
