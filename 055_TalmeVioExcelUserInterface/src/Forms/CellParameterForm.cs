/*
 * Dialog for creating or editing a cell parameter: it collects a worksheet range, a parameter name
 * and whether to create a named range. Init must run first, because it stores the workbook that
 * validation checks names against. Init also prefills the controls, either from an existing
 * parameter or from the active cell. Clicking OK runs ValidateChildren, and the caller then reads
 * the result through the properties.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using TalmeVio.Excel.Model;
using TalmeVio.Model;
using TalmeVio.Excel.UserInterface.Controls;
using TalmeVio.Resources;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;
using AnchorStyles = System.Windows.Forms.AnchorStyles;

namespace TalmeVio.Excel.UserInterface.Forms
{
    /// <summary>
    /// Form for creating a cell parameter
    /// </summary>
    public class CellParameterForm : BaseForm
    {
        /// <summary>
        /// Set by Init and dereferenced in ValidateChildren, so clicking OK before Init is called
        /// would throw.
        /// </summary>
        TalmeVio.Model.Workbook workbook;

        /// <summary>
        /// Null when creating. When editing it lets validation accept the parameter's unchanged
        /// name even though the workbook already holds it.
        /// </summary>
        private string originalName;

        private ExcelRangePicker cell;
        private Label label1;
        private Button ok;
        private Button cancel;
        private Label label2;
        private TextBox paramName;
        private CheckBox makeNamedRange;

        private IContainer components = null;

        #region Overrides of Form

        /// <summary>
        /// Constructor
        /// </summary>
        public CellParameterForm()
        {
            InitializeComponent();

            UpdateForm(this);
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Initialise the form
        /// </summary>
        /// <param name="oWorkbookSet">Open Excel workbook</param>
        public void Init(WorkbookSet oWorkbookSet)
        {
            Init(oWorkbookSet, null);
        }

        /// <summary>
        /// Initialise the form
        /// </summary>
        /// <param name="oWorkbookSet">Open Excel workbook</param>
        /// <param name="param">If editing, the parameter</param>
        public void Init(WorkbookSet oWorkbookSet, CellParameter param)
        {            
            workbook = oWorkbookSet.GetWorkbook();
            originalName = param != null ? param.Name : null;
            TalmeVio.Model.Range selectedRange;
            if (param != null )
            {
                // An edited parameter with no stored range falls back to the active cell, the same
                // as a new parameter.
                selectedRange = param.Range != null ? param.Range : oWorkbookSet.ActiveCell;

                paramName.Text = param.Name;
                HierarchyUniqueName = param.HierarchyUniqueName;
                ConnectionId = param.ConnectionId;
                // The checkbox starts ticked only when the workbook already has a name matching
                // the parameter's name.
                makeNamedRange.Checked = (workbook.Names[param.Name]) != null;
            }
            else
            {
                selectedRange = oWorkbookSet.ActiveCell;
            }

            // The picker is given the workbook set before its selection is set.
            cell.InitExcelRangePicker(oWorkbookSet);
            cell.SetSelection(selectedRange);
        }

        #endregion

        #region Overrides of ContainerControl

        /// <summary>
        /// Validate that the control has been filled in correctly
        /// </summary>
        public override bool ValidateChildren()
        {
            // Checks run in order (blank name, taken name, missing range), and the first failure
            // shows its message and stops. IsNullOrEmpty lets a whitespace-only name such as "  "
            // through this check.
            if (string.IsNullOrEmpty(ParameterName))
            {
                MessageBox.Show(TextResources.GetString("cellParamBlankName"));
                return false;
            }

            // A non-null lookup means the name is taken. When editing, keeping the parameter's own
            // name is allowed.
            if (workbook.Parameters[ParameterName] != null
                && !string.Equals(ParameterName, originalName, StringComparison.Ordinal))
            {
                MessageBox.Show(TextResources.GetString("cellParamAlreadyExists"));
                return false;
            }

            // Reached only with a non-blank name that is either free or the edited parameter's own
            // name.
            if (cell.SelectionRange == null)
            {
                MessageBox.Show(TextResources.GetString("cellParamSelRange"));
                return false;
            }

            // Base validation runs only after all three custom checks pass.
            return base.ValidateChildren();
        }

        #endregion

        #region Properties

        /// <summary>
        /// The selected cell
        /// </summary>
        public TalmeVio.Model.Range Cell { 
            get 
            { 
                return cell.SelectionRange; 
            } 
        }

        /// <summary>
        /// The entered Parameter Name
        /// </summary>
        public string ParameterName
        {
            get
            {
                return paramName.Text;
            }
        }

        /// <summary>
        /// Should we make a named range
        /// </summary>
        public bool MakeNamedRange
        {
            get
            {
                return makeNamedRange.Checked;
            }
        }


        /// <summary>
        /// These two values have no controls on the form. Init copies them from an edited
        /// parameter; otherwise they stay null and 0 unless the caller sets them.
        /// </summary>
        public string HierarchyUniqueName { get; set; }

        public int ConnectionId { get; set; }

        #endregion

        #region Event handlers

        /// <summary>
        /// The OK button's DialogResult is OK, so a click would close the dialog. Resetting it to
        /// None on failed validation keeps the dialog open for correction.
        /// </summary>
        void ok_Click(object sender, EventArgs e)
        {
            if (!ValidateChildren())
            {
                this.DialogResult = DialogResult.None;
            }
        }

        #endregion

        #region HelpUrl

        protected override string HelpUrl
        {
            get { return "https://help.vendor.example/web-parameters-a8750645-b5df-42ff-9b4c-7a608e006def"; }
        }

        #endregion

        #region Windows Form Designer generated code

        /// <summary>
        /// Cancel has CausesValidation off and is the CancelButton, so Escape or Cancel closes the
        /// dialog without validating. OK is the AcceptButton, so Enter runs ok_Click.
        /// </summary>
        private void InitializeComponent()
        {
            this.cell = new ExcelRangePicker();
            this.label1 = new Label();
            this.ok = new Button();
            this.cancel = new Button();
            this.label2 = new Label();
            this.paramName = new TextBox();
            this.makeNamedRange = new CheckBox();
            this.SuspendLayout();
            // 
            // butBaseHelp
            // 
            this.butBaseHelp.Location = new Point(3, 111);
            // 
            // cell
            // 
            this.cell.AllowResizeableControlSelection = false;
            this.cell.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.cell.Enabled = false;
            this.cell.Location = new Point(77, 12);
            this.cell.Name = "cell";
            this.cell.ShowTextbox = true;
            this.cell.SingleCellSelection = false;
            this.cell.Size = new Size(192, 21);
            this.cell.TabIndex = 1;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(12, 16);
            this.label1.Name = "label1";
            this.label1.Size = new Size(24, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Cell";
            // 
            // ok
            // 
            this.ok.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.ok.DialogResult = DialogResult.OK;
            this.ok.Location = new Point(116, 111);
            this.ok.Name = "ok";
            this.ok.Size = new Size(75, 23);
            this.ok.TabIndex = 5;
            this.ok.Text = "OK";
            this.ok.UseVisualStyleBackColor = true;
            this.ok.Click += new EventHandler(this.ok_Click);
            // 
            // cancel
            // 
            this.cancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.cancel.CausesValidation = false;
            this.cancel.DialogResult = DialogResult.Cancel;
            this.cancel.Location = new Point(197, 111);
            this.cancel.Name = "cancel";
            this.cancel.Size = new Size(75, 23);
            this.cancel.TabIndex = 6;
            this.cancel.Text = "Cancel";
            this.cancel.UseVisualStyleBackColor = true;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new Point(12, 42);
            this.label2.Name = "label2";
            this.label2.Size = new Size(35, 13);
            this.label2.TabIndex = 2;
            this.label2.Text = "Name";
            // 
            // paramName
            // 
            this.paramName.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.paramName.Location = new Point(77, 39);
            this.paramName.Name = "paramName";
            this.paramName.Size = new Size(195, 20);
            this.paramName.TabIndex = 3;
            // 
            // makeNamedRange
            // 
            this.makeNamedRange.AutoSize = true;
            this.makeNamedRange.Location = new Point(77, 65);
            this.makeNamedRange.Name = "makeNamedRange";
            this.makeNamedRange.Size = new Size(123, 17);
            this.makeNamedRange.TabIndex = 4;
            this.makeNamedRange.Text = "CreateNamedRange";
            this.makeNamedRange.UseVisualStyleBackColor = true;
            // 
            // CellParameterForm
            // 
            this.AcceptButton = this.ok;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.cancel;
            this.ClientSize = new Size(284, 146);
            this.Controls.Add(this.makeNamedRange);
            this.Controls.Add(this.paramName);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.cancel);
            this.Controls.Add(this.ok);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.cell);
            this.Name = "CellParameterForm";
            this.Text = "CellParameterForm";
            this.Controls.SetChildIndex(this.butBaseHelp, 0);
            this.Controls.SetChildIndex(this.cell, 0);
            this.Controls.SetChildIndex(this.label1, 0);
            this.Controls.SetChildIndex(this.ok, 0);
            this.Controls.SetChildIndex(this.cancel, 0);
            this.Controls.SetChildIndex(this.label2, 0);
            this.Controls.SetChildIndex(this.paramName, 0);
            this.Controls.SetChildIndex(this.makeNamedRange, 0);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
