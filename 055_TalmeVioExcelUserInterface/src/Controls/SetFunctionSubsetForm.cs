/*
 * Edits a Subset's take-from mode and its Start and Count values, changing the passed object in
 * place. The constructor stores the subset and its context, builds the designer controls, then
 * InitControls binds all four integer pickers to the workbook set and loads the subset's values
 * into the pickers for its current mode. When OK is clicked, ok_Click writes the checked mode and
 * that mode's picker values back to the subset before the OK button's DialogResult closes the
 * dialog. The subset is written only in ok_Click, so closing any other way leaves it as it was.
 */
namespace TalmeVio.Excel.UserInterface.Controls
{
    using System;
    using System.ComponentModel;
    using System.Windows.Forms;

    using TalmeVio.Data.ReportDefinition;
    using TalmeVio.Excel.Model;
    using TalmeVio.Excel.UserInterface.Controls.Excel;
    using TalmeVio.Excel.UserInterface.Forms;
    using TalmeVio.Extensions;
    using TalmeVio.Xml.Serialization;

    using static TalmeVio.Data.ReportDefinition.Subset;

    /// <summary>
    /// Dialog to edit and create a range
    /// </summary>
    public class SetFunctionSubsetForm : BaseForm
    {
        /// <summary>
        /// specified range
        /// </summary>
        private Subset _subset;

        /// <summary>
        /// Excel workbook
        /// </summary>
        private WorkbookSet _oWorkbookSet;

        /// <summary>
        /// Database connection object
        /// </summary>
        private Data.Connection? _oConnection;

        /// <summary>
        /// The Base Report
        /// </summary>
        private Report _oBaseReport;

        /// <summary>
        /// The Base Dimension
        /// </summary>
        private Dimension _oBaseDimension;

        /// <summary>
        /// XML of range
        /// </summary>
        private string _xml;

        /// <summary>
        /// Cancel button
        /// </summary>
        private System.Windows.Forms.Button cancel;

        /// <summary>
        /// OK button
        /// </summary>
        private System.Windows.Forms.Button ok;

        /// <summary>
        /// Selects Head mode, which takes only a count, read from headCount.
        /// </summary>
        private System.Windows.Forms.RadioButton rdHead;

        private ExcelRangeIntPicker headCount;

        /// <summary>
        /// Start position for Middle mode, used together with midCount.
        /// </summary>
        private ExcelRangeIntPicker midStart;

        /// <summary>
        /// Count for Tail mode; Tail, like Head, has no start picker of its own.
        /// </summary>
        private ExcelRangeIntPicker tailCount;

        private ExcelRangeIntPicker midCount;
        private System.Windows.Forms.RadioButton rdMid;
        private System.Windows.Forms.RadioButton rdTail;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;

        /// <summary>
        /// Gets the help URL for the control
        /// </summary>
        protected override string HelpUrl => "https://help.example/subsets-hierarchy-mode-b76f7048-cbfb-4159-94ef-4dec388a4174";

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer? components = null;

        /// <summary>
        /// Initializes a new instance of the <see cref="SetFunctionSubsetForm"/> class.
        /// </summary>
        /// <param name="subset">the subset to edit</param>
        /// <param name="oWorkbookSet">the current workbook</param>
        /// <param name="oConnection">the connection to use for data retrieval</param>
        /// <param name="oBaseReport">The base report</param>
        /// <param name="oBaseDimension">The base dimension</param>
        public SetFunctionSubsetForm(Subset subset, WorkbookSet oWorkbookSet, Data.Connection? oConnection, Report oBaseReport, Dimension oBaseDimension)
        {
            _subset = subset;
            _oWorkbookSet = oWorkbookSet;
            _oConnection = oConnection;
            _oBaseReport = oBaseReport;
            _oBaseDimension = oBaseDimension;
            _xml = subset.Xml;

            // The controls must exist before UpdateForm and InitControls touch the form and its
            // pickers, so this call comes first.
            InitializeComponent();
            UpdateForm(this);

            InitControls();
        }

        /// <summary>
        /// Initialise the controls
        /// </summary>
        private void InitControls()
        {
            // Each picker is bound to the workbook set before it is given a value.
            headCount.InitExcelRangePicker(_oWorkbookSet, true);
            midStart.InitExcelRangePicker(_oWorkbookSet, true);
            midCount.InitExcelRangePicker(_oWorkbookSet, true);
            tailCount.InitExcelRangePicker(_oWorkbookSet, true);

            // Because default shares the Head branch, any TakeFrom value other than Middle or Tail
            // checks rdHead and fills headCount only.
            switch (_subset.TakeFrom)
            {
                case TakeFromPlaces.Head:
                default:
                    rdHead.Checked = true;
                    headCount.Value = _subset.Count;
                    break;

                case TakeFromPlaces.Middle:
                    // Middle is the only mode that loads a start; for example, Start 3 and Count 4
                    // fill midStart with 3 and midCount with 4.
                    rdMid.Checked = true;
                    midStart.Value = _subset.Start;
                    midCount.Value = _subset.Count;
                    break;

                case TakeFromPlaces.Tail:
                    rdTail.Checked = true;
                    tailCount.Value = _subset.Count;
                    break;
            }
        }

        /// <summary>
        /// Acceptance of the control contents
        /// </summary>
        /// <param name="sender">event sender</param>
        /// <param name="e">event arguments</param>
        private void ok_Click(object sender, EventArgs e)
        {
            // Only the checked mode's pickers are read; values in the other pickers are ignored.
            // If no radio button is checked, the subset is left unchanged.
            if (rdHead.Checked)
            {
                _subset.TakeFrom = TakeFromPlaces.Head;
                // Start is reset to 0 because Head uses only a count. Switching from Middle with
                // Start 3 and Count 4 to Head with headCount 4 gives Start 0 and Count 4.
                _subset.Start = new IntVariable(0);
                _subset.Count = headCount.Value!;
            }
            else if (rdMid.Checked)
            {
                _subset.TakeFrom = TakeFromPlaces.Middle;
                // The null-forgiving operator means the picker value is assumed to be set; it is
                // assigned without any check.
                _subset.Start = midStart.Value!;
                _subset.Count = midCount.Value!;
            }
            else if (rdTail.Checked)
            {
                _subset.TakeFrom = TakeFromPlaces.Tail;
                // Tail also resets Start to 0, so a stale Middle start does not carry over into
                // Tail mode.
                _subset.Start = new IntVariable(0);
                _subset.Count = tailCount.Value!;
            }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // Only the designer container is disposed here; the base form handles its own
            // resources afterward.
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.cancel = new System.Windows.Forms.Button();
            this.ok = new System.Windows.Forms.Button();
            this.rdHead = new System.Windows.Forms.RadioButton();
            this.headCount = new TalmeVio.Excel.UserInterface.Controls.Excel.ExcelRangeIntPicker();
            this.midStart = new TalmeVio.Excel.UserInterface.Controls.Excel.ExcelRangeIntPicker();
            this.tailCount = new TalmeVio.Excel.UserInterface.Controls.Excel.ExcelRangeIntPicker();
            this.midCount = new TalmeVio.Excel.UserInterface.Controls.Excel.ExcelRangeIntPicker();
            this.rdMid = new System.Windows.Forms.RadioButton();
            this.rdTail = new System.Windows.Forms.RadioButton();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // butBaseHelp
            // 
            this.butBaseHelp.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.butBaseHelp.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.butBaseHelp.Location = new System.Drawing.Point(3, 243);
            // 
            // cancel
            // 
            this.cancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.cancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancel.Location = new System.Drawing.Point(340, 235);
            this.cancel.Name = "cancel";
            this.cancel.Size = new System.Drawing.Size(75, 23);
            this.cancel.TabIndex = 100000;
            this.cancel.Text = "Cancel";
            this.cancel.UseVisualStyleBackColor = true;
            // 
            // ok
            // 
            this.ok.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.ok.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.ok.Location = new System.Drawing.Point(259, 235);
            this.ok.Name = "ok";
            this.ok.Size = new System.Drawing.Size(75, 23);
            this.ok.TabIndex = 100001;
            this.ok.Text = "OK";
            this.ok.UseVisualStyleBackColor = true;
            this.ok.Click += new System.EventHandler(this.ok_Click);
            // 
            // rdHead
            // 
            this.rdHead.AutoSize = true;
            this.rdHead.Location = new System.Drawing.Point(12, 15);
            this.rdHead.Name = "rdHead";
            this.rdHead.Size = new System.Drawing.Size(137, 17);
            this.rdHead.TabIndex = 100002;
            this.rdHead.TabStop = true;
            this.rdHead.Text = "TakeFromPlaces_Head";
            this.rdHead.UseVisualStyleBackColor = true;
            // 
            // headCount
            // 
            this.headCount.AllowResizeableControlSelection = false;
            this.headCount.DialogPrompt = null;
            this.headCount.DialogTitle = null;
            this.headCount.Enabled = false;
            this.headCount.Location = new System.Drawing.Point(34, 38);
            this.headCount.Name = "headCount";
            this.headCount.ShowTextbox = true;
            this.headCount.Size = new System.Drawing.Size(162, 23);
            this.headCount.TabIndex = 100003;
            // 
            // midStart
            // 
            this.midStart.AllowResizeableControlSelection = false;
            this.midStart.DialogPrompt = null;
            this.midStart.DialogTitle = null;
            this.midStart.Enabled = false;
            this.midStart.Location = new System.Drawing.Point(34, 127);
            this.midStart.Name = "midStart";
            this.midStart.ShowTextbox = true;
            this.midStart.Size = new System.Drawing.Size(162, 23);
            this.midStart.TabIndex = 100004;
            // 
            // tailCount
            // 
            this.tailCount.AllowResizeableControlSelection = false;
            this.tailCount.DialogPrompt = null;
            this.tailCount.DialogTitle = null;
            this.tailCount.Enabled = false;
            this.tailCount.Location = new System.Drawing.Point(34, 194);
            this.tailCount.Name = "tailCount";
            this.tailCount.ShowTextbox = true;
            this.tailCount.Size = new System.Drawing.Size(162, 23);
            this.tailCount.TabIndex = 100005;
            // 
            // midCount
            // 
            this.midCount.AllowResizeableControlSelection = false;
            this.midCount.DialogPrompt = null;
            this.midCount.DialogTitle = null;
            this.midCount.Enabled = false;
            this.midCount.Location = new System.Drawing.Point(235, 127);
            this.midCount.Name = "midCount";
            this.midCount.ShowTextbox = true;
            this.midCount.Size = new System.Drawing.Size(162, 23);
            this.midCount.TabIndex = 100006;
            // 
            // rdMid
            // 
            this.rdMid.AutoSize = true;
            this.rdMid.Location = new System.Drawing.Point(12, 87);
            this.rdMid.Name = "rdMid";
            this.rdMid.Size = new System.Drawing.Size(142, 17);
            this.rdMid.TabIndex = 100007;
            this.rdMid.TabStop = true;
            this.rdMid.Text = "TakeFromPlaces_Middle";
            this.rdMid.UseVisualStyleBackColor = true;
            // 
            // rdTail
            // 
            this.rdTail.AutoSize = true;
            this.rdTail.Location = new System.Drawing.Point(12, 171);
            this.rdTail.Name = "rdTail";
            this.rdTail.Size = new System.Drawing.Size(128, 17);
            this.rdTail.TabIndex = 100008;
            this.rdTail.TabStop = true;
            this.rdTail.Text = "TakeFromPlaces_Tail";
            this.rdTail.UseVisualStyleBackColor = true;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(31, 109);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(152, 13);
            this.label1.TabIndex = 100009;
            this.label1.Text = "TakeFromPlaces_Middle_Start";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(232, 109);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(158, 13);
            this.label2.TabIndex = 100010;
            this.label2.Text = "TakeFromPlaces_Middle_Count";
            // 
            // SetFunctionSubsetForm
            // 
            this.AcceptButton = this.ok;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.butBaseHelp;
            this.ClientSize = new System.Drawing.Size(427, 270);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.rdTail);
            this.Controls.Add(this.rdMid);
            this.Controls.Add(this.midCount);
            this.Controls.Add(this.tailCount);
            this.Controls.Add(this.midStart);
            this.Controls.Add(this.headCount);
            this.Controls.Add(this.rdHead);
            this.Controls.Add(this.ok);
            this.Controls.Add(this.cancel);
            this.Name = "SetFunctionSubsetForm";
            this.Text = "setFuncSubset";
            this.Controls.SetChildIndex(this.butBaseHelp, 0);
            this.Controls.SetChildIndex(this.cancel, 0);
            this.Controls.SetChildIndex(this.ok, 0);
            this.Controls.SetChildIndex(this.rdHead, 0);
            this.Controls.SetChildIndex(this.headCount, 0);
            this.Controls.SetChildIndex(this.midStart, 0);
            this.Controls.SetChildIndex(this.tailCount, 0);
            this.Controls.SetChildIndex(this.midCount, 0);
            this.Controls.SetChildIndex(this.rdMid, 0);
            this.Controls.SetChildIndex(this.rdTail, 0);
            this.Controls.SetChildIndex(this.label1, 0);
            this.Controls.SetChildIndex(this.label2, 0);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
