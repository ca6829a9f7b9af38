/*
 * Hosts an AdvancedMemberSelectorControl that fills the form. The constructor builds a report from
 * the given connection, looks up the dimension with unique name "[Customers]", and initialises the
 * selector with that dimension plus the workbook set, workbook, connection and report.
 */
using System.Windows.Forms;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface.Forms;
using TalmeVio.Data;

namespace TalmeVio.Excel.UserInterface.Controls
{
    public class SetFunctionTestForm : BaseForm
    {
        private System.ComponentModel.IContainer components = null;
        private AdvancedMemberSelectorControl setFuncTest;

        public SetFunctionTestForm(WorkbookSet oWorkbookSet, Workbook oWorkbook, Connection oConnection)
        {
            InitializeComponent();



            // The workbook set's data engine builds the report; whatever FindDimension returns for
            // that name is handed straight to the selector.
            TalmeVio.Data.ReportDefinition.Report oReport = oWorkbookSet.DataEngine.BuildReport(oConnection, false);
            TalmeVio.Data.ReportDefinition.Dimension oDimension = oReport.FindDimension("[Customers]");

            TalmeVio.Data.ReportDefinition.MemberSelectionCollection oSelections = oDimension.MemberSelections;

            setFuncTest.InitSetFunctionControl(oDimension, oWorkbookSet, oWorkbook, oConnection, oReport);
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.setFuncTest = new TalmeVio.Excel.UserInterface.Controls.AdvancedMemberSelectorControl();
            this.SuspendLayout();
            // 
            // setFuncTest
            // 
            this.setFuncTest.Dock = System.Windows.Forms.DockStyle.Fill;
            this.setFuncTest.Location = new System.Drawing.Point(0, 0);
            this.setFuncTest.Name = "setFuncTest";
            this.setFuncTest.Size = new System.Drawing.Size(284, 264);
            this.setFuncTest.TabIndex = 0;
            // 
            // SetFunctionTestForm
            // 
            this.ClientSize = new System.Drawing.Size(284, 264);
            this.Controls.Add(this.setFuncTest);
            this.Name = "SetFunctionTestForm";
            this.Text = "SetFunctionTestForm";
            this.ResumeLayout(false);

        }
        #endregion
    }
}
