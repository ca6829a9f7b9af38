/*
 * Lets the user edit a workbook's report links: picking a linked report in the combo box re-points
 * the grid at that report within the workbook set. InitManageReportLinks snapshots the links' XML,
 * and cancelling or the user closing the window writes that snapshot back. Until
 * InitManageReportLinks runs with a workbook, the combo box is unbound and cancelling restores
 * nothing.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface.Controls;
using TalmeVio.Model;
using Workbook = TalmeVio.Excel.Model.Workbook;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;
using AnchorStyles = System.Windows.Forms.AnchorStyles;

namespace TalmeVio.Excel.UserInterface.Forms
{
  public partial class ManageReportLinks : BaseForm
  {
    private WorkbookSet _workbookSet;
    private Workbook _workbook;
    /// <summary>
    /// Report links XML as it was at initialisation; null means there is nothing to restore.
    /// </summary>
    private string _reportLinksXmlBackup;
    private LinkedReportComboBox _linkedReportsCombobox;
    private ReportLinkDataGridView _reportLinkGrid;

    protected override string HelpUrl
    {
      get
      {
        return "https://help.example/link-grids-in-reporting";
      }
    }

    private System.ComponentModel.IContainer components = null;

    public ManageReportLinks()
    {
      InitializeComponent();

      UpdateForm(this);
    }

    public void InitManageReportLinks(WorkbookSet workbookSet, Workbook workbook)
    {
      _workbook = workbook;
      _workbookSet = workbookSet;

      // A null workbook leaves both the backup and the combo box unset.
      if (_workbook != null)
      {
        // Save away the existing xml incase we decide to cancel.
        _reportLinksXmlBackup = _workbook.ReportLinks.Xml;

        _linkedReportsCombobox.Workbook = _workbook;
      }
    }

    private void _linkedReportsCombobox_SelectedItemChanged(object sender, CustomItemComboBox<ILinkedReport>.ItemEventArgs e)
    {
      // The grid takes the newly selected report as its context within the current workbook set.
      _reportLinkGrid.SetContext(_workbookSet, _workbook, e.NewItem);
    }

    /// <summary>Puts the workbook's report links back as they were when the form opened.</summary>
    private void CancelChanges()
    {
      // The Cancel button and a user close can both call this; writing the same snapshot twice
      // gives the same result.
      if (_workbook != null && _reportLinksXmlBackup != null)
      {
        _workbook.ReportLinks.Xml = _reportLinksXmlBackup;
      }
    }

    private void _cancelButton_Click(object sender, EventArgs e)
    {
      CancelChanges();
      DialogResult = DialogResult.Cancel;
    }

    private void ManageReportLinks_FormClosing(object sender, FormClosingEventArgs e)
    {
      // Only user-initiated closes roll back; closes for any other reason keep the edits.
      if (e.CloseReason == CloseReason.UserClosing)
      {
        CancelChanges();
      }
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

    private void InitializeComponent()
    {
      this._linkedReportsCombobox = new LinkedReportComboBox();
      this._reportLinkGrid = new ReportLinkDataGridView();
      System.Windows.Forms.Button _cancelButton = new System.Windows.Forms.Button();
      System.Windows.Forms.Button _okButton = new System.Windows.Forms.Button();
      this.SuspendLayout();
      // butBaseHelp - from base Form
      this.butBaseHelp.Location = new Point(3, 359);
      // _cancelButton
      _cancelButton.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
      _cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
      _cancelButton.Location = new System.Drawing.Point(566, 359);
      _cancelButton.Name = "_cancelButton";
      _cancelButton.Size = new System.Drawing.Size(75, 23);
      _cancelButton.TabIndex = 4;
      _cancelButton.Text = "Cancel";
      _cancelButton.UseVisualStyleBackColor = true;
      _cancelButton.Click += new System.EventHandler(this._cancelButton_Click);
      // _okButton
      _okButton.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
      _okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
      _okButton.Location = new System.Drawing.Point(485, 359);
      _okButton.Name = "_okButton";
      _okButton.Size = new System.Drawing.Size(75, 23);
      _okButton.TabIndex = 3;
      _okButton.Text = "OK";
      _okButton.UseVisualStyleBackColor = true;
      // _linkedReportsCombobox
      this._linkedReportsCombobox.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left)
            | AnchorStyles.Right)));
      this._linkedReportsCombobox.Location = new System.Drawing.Point(12, 12);
      this._linkedReportsCombobox.Name = "_linkedReportsCombobox";
      this._linkedReportsCombobox.Size = new System.Drawing.Size(629, 21);
      this._linkedReportsCombobox.TabIndex = 1;
      this._linkedReportsCombobox.SelectedItemChanged += new System.EventHandler<CustomItemComboBox<ILinkedReport>.ItemEventArgs>(_linkedReportsCombobox_SelectedItemChanged);
      // _reportLinkGrid
      this._reportLinkGrid.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom)
            | AnchorStyles.Left)
            | AnchorStyles.Right)));
      this._reportLinkGrid.Location = new System.Drawing.Point(12, 39);
      this._reportLinkGrid.Name = "_reportLinkGrid";
      this._reportLinkGrid.Size = new System.Drawing.Size(629, 314);
      this._reportLinkGrid.TabIndex = 2;
      // ManageReportLinks
      this.AcceptButton = _okButton;
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = AutoScaleMode.Font;
      this.CancelButton = _cancelButton;
      this.ClientSize = new System.Drawing.Size(653, 394);
      this.Controls.Add(_cancelButton);
      this.Controls.Add(_okButton);
      this.Controls.Add(this._reportLinkGrid);
      this.Controls.Add(this._linkedReportsCombobox);
      this.Name = "ManageReportLinks";
      this.Text = "reportLinksFormTitle";
      this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.ManageReportLinks_FormClosing);
      // Ordering required - Note control indexes are in reverse order of how they were added
      this.Controls.SetChildIndex(this._linkedReportsCombobox, 0);
      this.Controls.SetChildIndex(this._reportLinkGrid, 0);
      this.Controls.SetChildIndex(_okButton, 0);
      this.Controls.SetChildIndex(_cancelButton, 0);
      this.Controls.SetChildIndex(this.butBaseHelp, 0); // Relative to other controls, Base Help has reversed order
      this.ResumeLayout(false);
    }
  }
}
