/*
 * Fills an options form from the Grid property during pre-render. It first adds one
 * writebackrefreshtype item per Grid.WritebackRefreshTypes value and relabels every mempropdisplay
 * item through GetString, so both lists get text even when Grid is null. When Grid is set, each
 * form control is copied from the matching Grid setting. Enum settings are written as integer
 * strings so they line up with the list item values. mdx receives the command text DataEngine
 * produces for the grid's report.
 */
using System;
using TalmeVio.Data;
using TalmeVio.Web.Site;
using TalmeVio.Web.Site.WebControls;
using TalmeVio.Model;

namespace SolreNix.UserControl
{
    public partial class GridOptionsEditor : TalmeVio.Web.Site.WebControls.UserControl
    {
        protected void Page_PreRender(object sender, EventArgs e)
        {
            CreateControls();
            // Items whose text is one of the four known style names are looked up under a
            // "Grid.MemberPropertyDisplayStyles." key. Any other text is used as its own lookup
            // key.
            foreach (System.Web.UI.WebControls.ListItem memdispstyle in mempropdisplay.Items)
            {
                switch (memdispstyle.Text)
                {
                    case "DisplayStyleMember_Property":
                        memdispstyle.Text = GetString("Grid.MemberPropertyDisplayStyles.Member_Property");
                        break;
                    case "DisplayStyleProperty_Member":
                        memdispstyle.Text = GetString("Grid.MemberPropertyDisplayStyles.Property_Member");
                        break;
                    case "DisplayStyleProperty":
                        memdispstyle.Text = GetString("Grid.MemberPropertyDisplayStyles.Property");
                        break;
                    case "DisplayStyleMember":
                        memdispstyle.Text = GetString("Grid.MemberPropertyDisplayStyles.Member");
                        break;
                    default:
                        memdispstyle.Text = GetString(memdispstyle.Text);
                        break;
                }
            }

            // Without a Grid only the list texts are prepared, and no field receives a value.
            if (Grid == null)
                return;

            this.connection.InnerText = Grid.Report.Connection.ToString();

            this.autosize.Checked = Grid.AutoFitColumns;
            // Integer form of the enum, matching the item values CreateControls assigns, so the
            // right option is selected.
            this.writebackrefreshtype.Value = ((int)Grid.WritebackRefreshType).ToString();
            this.title.Value = Grid.Title;
            this.mergecolumncells.Checked = Grid.MergeColumnCells;
            this.mergerowcells.Checked = Grid.MergeRowCells;
            this.drillindicator.Checked = Grid.ShowDrillIndicator;
            this.indentdrilled.Checked = Grid.IndentDrilledMembers;
            this.indentspaces.Value = Grid.IndentSpaces.ToString();
            this.mempropincell.Checked = Grid.MemberPropertyInSeperateCell;
            this.mempropdisplay.Value = ((int)Grid.MemberPropertyDisplayStyle).ToString();
            this.filtershidden.Checked = Grid.FiltersHidden;
            // The MDX shown is produced by DataEngine from the report, not read from a stored
            // property of the grid.
            this.mdx.Value = DataEngine.GetCommandText(Grid.Report);
        }

        /// <summary>
        /// For each Grid.WritebackRefreshTypes value, adds an item whose text is looked up under
        /// "Grid.WritebackRefreshTypes_" plus the value's name and whose value is its integer. For
        /// example, a value named X numbered 2 gives the key Grid.WritebackRefreshTypes_X and the
        /// value "2".
        /// </summary>
        private void CreateControls()
        {
            foreach (object writebacktype in Enum.GetValues(typeof(Grid.WritebackRefreshTypes)))
            {
                var str = "Grid.WritebackRefreshTypes_" + writebacktype.ToString();
                if (str == "Refresh")
                    str = "WebRefresh";
                this.writebackrefreshtype.Items.Add(new System.Web.UI.WebControls.ListItem(GetString(str), ((int)writebacktype).ToString()));
            }
        }

        /// <summary>
        /// Set by the host before pre-render; when it is null the form fields are left unfilled.
        /// </summary>
        public TalmeVio.Model.Grid Grid { get; set; }
    }
}
