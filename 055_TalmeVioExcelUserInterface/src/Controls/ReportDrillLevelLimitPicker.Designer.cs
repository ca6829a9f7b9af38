namespace TalmeVio.Excel.UserInterface.Controls
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using System.Windows.Forms;
    using TalmeVio.Excel.Model;
    using TalmeVio.Data;
    using TalmeVio.Data.ReportDefinition;

    public partial class ReportDrillLevelLimitPicker : UserControl
    {
        WorkbookSet _wbs;

        Report _rep;

        private const int DRILL_LIMIT_HIER_COL = 0;
        private const int DRILL_LIMIT_LVL_COL = 1;
        private const int DRILL_LIMIT_DEL_COL = 2;

        public ReportDrillLevelLimitPicker()
        {
            InitializeComponent();
        }

        public void InitDrillLevelLimits(WorkbookSet wbs, Report rep)
        {
            _wbs = wbs;
            _rep = rep;
            
            grdLevels.Initialise(_wbs, _rep.Connection, false);
            UpdateGrid();
        }


        private IEnumerable<Dimension> AllDimensions
        {
            get
            {
                return _rep.Axes.SelectMany(a => a.Dimensions);
            }
        }

        private void UpdateGrid()
        {
            grdLevels.Rows.Clear();
            foreach (Dimension d in AllDimensions)
            {
                if (d.DrillLevelLimit != -1)
                {
                    List<Dictionary<string, string>> levels = _wbs.DataEngine.GetHierLevels(_rep.Connection, d.UniqueName).OrderBy(levelRow => Convert.ToInt32(levelRow["LEVEL_NUMBER"])).ToList();
                    Dimension hier = _wbs.DataEngine.InitDimension(_rep.Connection, d.UniqueName);
                    Level lvl = null;

                    if (d.DrillLevelLimit < levels.Count)
                    {
                        lvl = _wbs.DataEngine.InitLevel(_rep.Connection, levels[d.DrillLevelLimit]["LEVEL_UNIQUE_NAME"]);
                    }
                    grdLevels.Rows.Add(new object[] { hier, lvl });
                }
            }
        }

        private void grdLevels_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex >= 0 && e.ColumnIndex == DRILL_LIMIT_HIER_COL)
            {
                // When hierarchy changes, reset level cell otherwise level cell tries to draw the previous level of new hierarchy
                DataGridViewLevelCell levelCell = (DataGridViewLevelCell)grdLevels.Rows[e.RowIndex].Cells[DRILL_LIMIT_LVL_COL];
                levelCell.Value = null;
            }
        }

        private void grdLevels_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex >= 0 && e.ColumnIndex == DRILL_LIMIT_DEL_COL)
            {
                grdLevels.Rows.RemoveAt(e.RowIndex);
            }
        }


        public void UpdateDrillLevelLimits()
        {

            foreach (Dimension d in AllDimensions)
            {
                d.DrillLevelLimit = -1;
            }

            for (int r = 0; r < grdLevels.Rows.Count; r++)
            {
                Dimension dim = grdLevels.Rows[r].Cells[0].Value as Dimension;
                Level lvl = grdLevels.Rows[r].Cells[1].Value as Level;

                if (dim != null && lvl != null)
                {
                    _rep.FindDimension(dim.UniqueName).DrillLevelLimit = lvl.Number;
                }
            }
        }
    }
}
