using System;
using System.Windows.Forms;
using TalmeVio.Data.Relational;
using TalmeVio.Excel.Model;

namespace TalmeVio.Excel.UserInterface.Forms
{
    /// <summary>
    /// Sets the parameter values of a SQL query (a published query being inserted, for example) in a parameter
    /// grid; OK saves them into the query.
    /// </summary>
    public partial class ManageSqlParametersForm : BaseForm
    {
        private readonly SqlQuery _query;

        public ManageSqlParametersForm(WorkbookSet workbookSet, SqlQuery query)
        {
            InitializeComponent();
            BaseForm.UpdateForm(this);

            _query = query;
            var workbook = workbookSet.GetWorkbook();
            gridParameters.Initialise(workbookSet, workbook, (Worksheet)workbook.ActiveWorksheet);
            gridParameters.SetDefaultConnection(query.RelationalConnection);
            gridParameters.LoadParameters(query);
        }

        /// <summary>The number of parameters of the query (rows of the grid).</summary>
        public int ParameterCount => gridParameters.ParameterCount;

        private void butOK_Click(object sender, EventArgs e)
        {
            gridParameters.EndEdit();
            gridParameters.SaveParameters(_query);
        }
    }
}
