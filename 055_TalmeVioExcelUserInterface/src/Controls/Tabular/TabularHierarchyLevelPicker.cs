/*
 * Lets the user choose which levels of a tabular hierarchy column are drilled, and the column's
 * member sort order. SetColumn or Clear replaces the held column and rebuilds the grid from the
 * data engine's level list. SetColumn needs Init to have supplied the workbook set and connection
 * first, because RefreshGrid and UpdateHierarchyColumn use them. Ticking a check box commits at
 * once, so UpdateHierarchyColumn rebuilds the column's drill levels from the checked rows and
 * raises Changed. The sort menu items set the column's sort order and tick the active one.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface.Properties;

namespace TalmeVio.Excel.UserInterface.Controls.Tabular
{
    public partial class TabularHierarchyLevelPicker : UserControl
    {
        protected WorkbookSet _wbs;
        protected Workbook _wb;
        protected Data.Connection _conn;

        protected HierarchyColumn _hier;
        /// <summary>
        /// Replaced by every RefreshGrid. The grid is bound to it, and its Checked values are what
        /// UpdateHierarchyColumn reads.
        /// </summary>
        private BindingList<LevelItem> _levels;
        /// <summary>
        /// Must match the designer's column order, where the check box column is added first.
        /// </summary>
        private const int TL_CHK_COL = 0;
        private const int TL_LVL_COL = 1;

        public TabularHierarchyLevelPicker()
        {
            InitializeComponent();
            // Keeps binding to LevelItem from adding an extra column for Level beside the two
            // designed columns.
            dgvLevels.AutoGenerateColumns = false;
        }

        public event EventHandler Changed;

        protected void OnChanged()
        {
            // Copying the delegate first means a handler removed between the check and the call
            // cannot cause a null invocation.
            var handler = Changed;

            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        private void cleartoolStripButton_Click(object sender, EventArgs e)
        {
            _hier.SortOrder = MemberSortOrders.Ascending;
            // LevelItem raises no change notifications, so the grid is unbound while Checked is
            // reset and then rebound to show the new values.
            dgvLevels.DataSource = null;

            foreach (LevelItem lvl in _levels)
                lvl.Checked = true;

            dgvLevels.DataSource = _levels;
            UpdateHierarchyColumn();
            OnChanged();
        }

        private void tabularSortAscendingButton_Click(object sender, EventArgs e)
        {
            CheckAndUpdateSort(MemberSortOrders.Ascending);
            UpdateMenus();
        }

        private void tabularSortDescendingButton_Click(object sender, EventArgs e)
        {
            CheckAndUpdateSort(MemberSortOrders.Descending);
            UpdateMenus();
        }

        private void CheckAndUpdateSort(MemberSortOrders sort)
        {
            // Changed is raised only when the order really differs, so picking the current order
            // again does nothing.
            if (_hier.SortOrder != sort)
            {
                _hier.SortOrder = sort;
                OnChanged();
            }
        }

        private void UpdateMenus()
        {
            // With no column held the whole toolbar is disabled; otherwise the tick image marks
            // the current sort order.
            toolStrip1.Enabled = _hier != null;

            if (_hier != null)
            {
                tabularSortAscendingButton.Image = (_hier.SortOrder == MemberSortOrders.Ascending ? Properties.Resources.MenuItemTick : null);
                tabularSortDescendingButton.Image = (_hier.SortOrder == MemberSortOrders.Descending ? Properties.Resources.MenuItemTick : null);
            }
        }

        public void UpdateHierarchyColumn()
        {
            // Clears the drill levels, then adds one per checked row in grid order, which
            // RefreshGrid sets to ascending level number. With nothing checked, DrillLevels ends
            // up empty.
            if (_hier == null)
                return;

            // reset the levels
            _hier.DrillLevels.Clear();
            foreach (LevelItem lvl in _levels)
            {
                if (lvl.Checked)
                {
                    // The data engine builds each drill level from the connection, table name,
                    // hierarchy name and level name.
                    HierarchyColumn.HierarchyLevel dataLevel = _wbs.DataEngine.InitTableHierarchyColumnDrilledLevel(_conn, _hier.TableName,
                                                                                                                    _hier.
                                                                                                                        HierarchyName,
                                                                                                                    lvl.Level);
                    _hier.DrillLevels.Add(dataLevel);
                }
            }
            OnChanged();
        }

        /// <summary>
        /// Called when displayed.
        /// </summary>
        /// <param name="wbs"></param>
        /// <param name="wb"></param>
        /// <param name="conn"></param>
        public void Init(WorkbookSet wbs, Workbook wb, Data.Connection conn)
        {
            _wbs = wbs;
            _wb = wb;
            _conn = conn;
            UpdateMenus();
        }

        internal void Clear()
        {
            _hier = null;
            RefreshGrid();
            UpdateMenus();
        }

        internal void SetColumn(HierarchyColumn hier)
        {
            _hier = hier;
            RefreshGrid();
            UpdateMenus();
        }

        private void RefreshGrid()
        {
            // reset the grid datasource
            dgvLevels.DataSource = null;
            // A fresh list is made each time, so items from a previous column never carry over.
            _levels = new BindingList<LevelItem>();

            // if we have no hierarchy, leave it empty
            if (_hier != null)
            {
                // Level numbers arrive as strings and are parsed so that "10" sorts after "2".
                // int.Parse throws if a value is not an integer.
                IOrderedEnumerable<Dictionary<string, string>> hierLevels = _wbs.DataEngine.GetTableHierarchyLevels(_conn, _hier.TableName,
                                                                                                                    _hier.HierarchyName).OrderBy
                    (
                        lvl => int.Parse(lvl["XL3_TABLEHIERLVL_NUMBER"]));
                foreach (var lvl in hierLevels)
                {
                    // A level starts checked when an existing drill level is a LevelColumn with
                    // the same name. Drill levels of any other column type give null and never
                    // match.
                    bool chk = _hier.DrillLevels.Any(dl => (dl.Column as LevelColumn)?.LevelName == lvl["XL3_TABLEHIERLVL_NAME"]);
                    _levels.Add(new LevelItem(lvl["XL3_TABLEHIERLVL_NAME"], lvl["XL3_TABLEHIERLVL_CAPTION"], chk));
                }
            }

            // update the grid
            dgvLevels.DataSource = _levels;
        }


        private void dgvLevels_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            // check if clicked on the check box colum and commit update immediately
            if (e.ColumnIndex == TL_CHK_COL)
            {
                // A check box edit normally stays pending until the cell loses focus. Committing
                // here makes CellValueChanged fire straight away.
                dgvLevels.CommitEdit(DataGridViewDataErrorContexts.Commit);
            }
        }

        private void dgvLevels_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            // check if dirty the check box colum and update immediately
            if (e.ColumnIndex == TL_CHK_COL)
            {
                UpdateHierarchyColumn();
            }
        }


        /// <summary>
        /// Struct for storing Level Descriptions and captions
        /// </summary>
        private class LevelItem
        {
            /// <summary>
            /// Level is the name matched against drill levels and passed to the data engine.
            /// Description is the caption the grid shows.
            /// </summary>
            public string Level { get; private set; }
            public string Description { get; private set; }
            public bool Checked { get; set; }

            public LevelItem(string levelName, string caption, bool chk)
            {
                Level = levelName;
                Description = caption;
                Checked = chk;
            }
        }
    }
}
