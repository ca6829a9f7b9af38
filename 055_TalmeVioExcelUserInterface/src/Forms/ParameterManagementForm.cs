/*
 * A dialog for editing the workbook's cell parameters in a grid. The constructor loads one row per
 * cell parameter, sorted by name. Each row keeps the parameter's current name in a hidden column,
 * so a row can still be matched after the user renames it. The delete button only hides a row.
 * When OK is clicked, visible rows are added or updated and hidden rows are deleted, all through
 * one WorkbookController. Clear Values works differently: it wipes every parameter's value at
 * once, without waiting for OK.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using TalmeVio.Controller;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface.Properties;
using TalmeVio.Model;

namespace TalmeVio.Excel.UserInterface.Forms
{
  public class ParameterManagementForm : BaseForm
  {
    // Columns in the grid
    private const int OriginalNameColumn = 0;
    private const int NameColumn = 1;
    private const int CellColumn = 2;
    private const int NamedRangeColumn = 3;
    private const int DeleteColumn = 5;

    TalmeVio.Excel.Model.WorkbookSet _workbookSet;
    TalmeVio.Model.Workbook _workbook;
    TalmeVio.Model.Worksheet _worksheet;

    private System.Windows.Forms.Button cancel;
    private ExcelAwareDataGridView parameterGrid;
    private System.Windows.Forms.Button ok;
    private System.Windows.Forms.Button btnClearValues;
    private System.Windows.Forms.DataGridViewTextBoxColumn dgvcolOriginalName;
    private System.Windows.Forms.DataGridViewTextBoxColumn dgvcolParameterName;
    private DataGridViewExcelRangePickerColumn dgvcolParameterCell;
    private System.Windows.Forms.DataGridViewCheckBoxColumn dgvcolParameterNamedRange;
    private System.Windows.Forms.DataGridViewTextBoxColumn dgvcolHierarchy;
    private DataGridViewImageButtonColumn dgvcolDelete;

    private System.ComponentModel.IContainer components = null;

    #region Properties

    protected override string HelpUrl => "https://help.vendor.example/web-parameters";  

    #endregion

    #region Constructor

    public ParameterManagementForm(TalmeVio.Excel.Model.WorkbookSet workbookSet)
    {
      InitializeComponent();
      UpdateForm( this );

      _workbookSet = workbookSet;
      _workbook = _workbookSet.GetWorkbook();
      _worksheet = _workbookSet.GetWorksheet();

      parameterGrid.Initialise(workbookSet);

      // Only CellParameter instances become rows, so OK never touches parameters of other kinds.
      var parameters = _workbook.Parameters.OrderBy(p => p.Name);
      foreach (TalmeVio.Model.Parameter oParameter in parameters)
      {
        if (oParameter is TalmeVio.Model.CellParameter)
        {
          TalmeVio.Model.CellParameter oCellParameter = (TalmeVio.Model.CellParameter)oParameter;
          // The first two values are both the name: one stays fixed as the original name and one
          // can be edited. A range that is missing or invalid is shown as the text "#REF!". The
          // checkbox is ticked when the workbook already has a name equal to the parameter's name.
          var row = new object[]
          {
            oCellParameter.Name,
            oCellParameter.Name,
            oCellParameter.Range != null && oCellParameter.Range.IsValid ? oCellParameter.Range.GetAddress(true,true,true) : "#REF!",
            _workbook.Names[oCellParameter.Name] != null, 
            oCellParameter.HierarchyUniqueName,
            oCellParameter.ConnectionId, 
            null
          };

          parameterGrid.Rows.Add(row);          
        }
      }
    }

    #endregion

    #region Event Handlers

    private void ok_Click(object sender, EventArgs e)
    {
      using (ExcelSafeLocale.BeginSafeLocale())
      {
        WorkbookController oWorkbookController = new TalmeVio.Controller.WorkbookController( _workbook );

        foreach (DataGridViewRow oGridRow in parameterGrid.Rows)
        {
          // This is read before the visibility check because both the update branch and the delete
          // branch need it.
          string sOriginalName = (string)oGridRow.Cells[OriginalNameColumn].Value;
          if (oGridRow.Visible)
          {
            TalmeVio.Model.Range oCell = _worksheet.EvaluateRange((string)oGridRow.Cells[CellColumn].Value);
            string sParameterName = (string)oGridRow.Cells[NameColumn].Value;
            var bParameterNamedRange = (bool)oGridRow.Cells[NamedRangeColumn].Value;

            if (String.IsNullOrEmpty( sOriginalName ))
            {
              // add new parameter
              oWorkbookController.AddCellParameter(oCell, sParameterName, bParameterNamedRange,"", 0);
            }
            else
            {              
              // The original name tells the controller which parameter to change, since the name
              // in the Name cell may have been edited.
              oWorkbookController.UpdateCellParameter( sOriginalName , oCell, sParameterName, bParameterNamedRange, null, -1 );
            }        
          }
          else
          {
            // A hidden row is one the user marked with the delete button, so the parameter is
            // removed under its original name.
            oWorkbookController.DeleteCellParameter(sOriginalName);
          }
        }
      }
    }

    private void parameterGrid_CellContentClick(object sender, DataGridViewCellEventArgs e)
    {
      // A RowIndex of -1 means the header was clicked, which must not hide anything.
      if ((e.ColumnIndex == DeleteColumn) && (e.RowIndex > -1))
      {
        // The row is hidden rather than removed so that ok_Click can still find its original name
        // and delete the parameter.
        this.parameterGrid.Rows[e.RowIndex].Visible = false;
      }
    }

    private void btnClearValues_Click(object sender, EventArgs e)
    {

      // This changes the model straight away, so pressing Cancel afterwards does not bring the
      // values back.
      foreach (var param in _workbook.Parameters)
      {
        param.Value = null;
      }
    }
    #endregion

    #region Designer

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
      System.Windows.Forms.DataGridViewCellStyle deleteCellStyle = new System.Windows.Forms.DataGridViewCellStyle();
      this.cancel = new System.Windows.Forms.Button();
      this.parameterGrid = new ExcelAwareDataGridView();
      this.ok = new System.Windows.Forms.Button();
      this.btnClearValues = new System.Windows.Forms.Button();
      this.dgvcolOriginalName = new System.Windows.Forms.DataGridViewTextBoxColumn();
      this.dgvcolParameterName = new System.Windows.Forms.DataGridViewTextBoxColumn();
      this.dgvcolParameterCell = new DataGridViewExcelRangePickerColumn();
      this.dgvcolParameterNamedRange = new System.Windows.Forms.DataGridViewCheckBoxColumn();
      this.dgvcolHierarchy = new System.Windows.Forms.DataGridViewTextBoxColumn();
      this.dgvcolDelete = new DataGridViewImageButtonColumn();
      ((System.ComponentModel.ISupportInitialize)(this.parameterGrid)).BeginInit();
      this.SuspendLayout();
      // 
      // butBaseHelp
      // 
      this.butBaseHelp.Location = new System.Drawing.Point(3, 546);
      this.butBaseHelp.Margin = new System.Windows.Forms.Padding(6, 8, 6, 8);
      // 
      // cancel
      // 
      this.cancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
      this.cancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
      this.cancel.Location = new System.Drawing.Point(621, 546);
      this.cancel.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
      this.cancel.Name = "cancel";
      this.cancel.Size = new System.Drawing.Size(112, 35);
      this.cancel.TabIndex = 2;
      this.cancel.Text = "Cancel";
      this.cancel.UseVisualStyleBackColor = true;
      // 
      // parameterGrid
      // 
      this.parameterGrid.AllowUserToAddRows = false;
      this.parameterGrid.AllowUserToDeleteRows = false;
      this.parameterGrid.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
      this.parameterGrid.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
      this.parameterGrid.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.dgvcolOriginalName,
            this.dgvcolParameterName,
            this.dgvcolParameterCell,
            this.dgvcolParameterNamedRange,
            this.dgvcolHierarchy,
            this.dgvcolDelete});
      this.parameterGrid.Location = new System.Drawing.Point(18, 18);
      this.parameterGrid.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
      this.parameterGrid.Name = "parameterGrid";
      this.parameterGrid.RowHeadersVisible = false;
      this.parameterGrid.RowHeadersWidth = 62;
      this.parameterGrid.Size = new System.Drawing.Size(716, 518);
      this.parameterGrid.TabIndex = 0;
      this.parameterGrid.CellContentClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.parameterGrid_CellContentClick);
      // 
      // ok
      // 
      this.ok.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
      this.ok.DialogResult = System.Windows.Forms.DialogResult.OK;
      this.ok.Location = new System.Drawing.Point(500, 546);
      this.ok.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
      this.ok.Name = "ok";
      this.ok.Size = new System.Drawing.Size(112, 35);
      this.ok.TabIndex = 1;
      this.ok.Text = "OK";
      this.ok.UseVisualStyleBackColor = true;
      this.ok.Click += new System.EventHandler(this.ok_Click);
      // 
      // btnClearValues
      // 
      this.btnClearValues.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
      this.btnClearValues.Location = new System.Drawing.Point(46, 546);
      this.btnClearValues.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
      this.btnClearValues.Name = "btnClearValues";
      this.btnClearValues.Size = new System.Drawing.Size(112, 35);
      this.btnClearValues.TabIndex = 100000;
      this.btnClearValues.Text = "ClearValues";
      this.btnClearValues.UseVisualStyleBackColor = true;
      this.btnClearValues.Click += new System.EventHandler(this.btnClearValues_Click);
      // 
      // dgvcolOriginalName
      // 
      this.dgvcolOriginalName.HeaderText = "Original Name";
      this.dgvcolOriginalName.MinimumWidth = 8;
      this.dgvcolOriginalName.Name = "dgvcolOriginalName";
      this.dgvcolOriginalName.ReadOnly = true;
      this.dgvcolOriginalName.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
      this.dgvcolOriginalName.Visible = false;
      this.dgvcolOriginalName.Width = 150;
      // 
      // dgvcolParameterName
      // 
      this.dgvcolParameterName.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
      this.dgvcolParameterName.HeaderText = "Name";
      this.dgvcolParameterName.MinimumWidth = 8;
      this.dgvcolParameterName.Name = "dgvcolParameterName";
      this.dgvcolParameterName.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
      // 
      // dgvcolParameterCell
      // 
      this.dgvcolParameterCell.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
      this.dgvcolParameterCell.HeaderText = "Cell";
      this.dgvcolParameterCell.MinimumWidth = 8;
      this.dgvcolParameterCell.Name = "dgvcolParameterCell";
      // 
      // dgvcolParameterNamedRange
      // 
      this.dgvcolParameterNamedRange.HeaderText = "NamedRange";
      this.dgvcolParameterNamedRange.MinimumWidth = 8;
      this.dgvcolParameterNamedRange.Name = "dgvcolParameterNamedRange";
      this.dgvcolParameterNamedRange.Width = 150;
      // 
      // dgvcolHierarchy
      // 
      this.dgvcolHierarchy.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
      this.dgvcolHierarchy.HeaderText = "Hierarchy";
      this.dgvcolHierarchy.MinimumWidth = 8;
      this.dgvcolHierarchy.Name = "dgvcolHierarchy";
      this.dgvcolHierarchy.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
      // 
      // dgvcolDelete
      // 
      deleteCellStyle.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter;
      deleteCellStyle.Padding = new System.Windows.Forms.Padding(1, 1, 2, 2);
      this.dgvcolDelete.DefaultCellStyle = deleteCellStyle;
      this.dgvcolDelete.HeaderText = "";
      this.dgvcolDelete.Image = Properties.Resources.delete2;
      this.dgvcolDelete.MinimumWidth = 21;
      this.dgvcolDelete.Name = "dgvcolDelete";
      this.dgvcolDelete.Width = 21;
      // 
      // ParameterManagementForm
      // 
      this.AcceptButton = this.ok;
      this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 20F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.CancelButton = this.cancel;
      this.ClientSize = new System.Drawing.Size(752, 600);
      this.Controls.Add(this.btnClearValues);
      this.Controls.Add(this.ok);
      this.Controls.Add(this.parameterGrid);
      this.Controls.Add(this.cancel);
      this.Margin = new System.Windows.Forms.Padding(6, 8, 6, 8);
      this.Name = "ParameterManagementForm";
      this.Text = "ParameterManagementForm";
      this.Controls.SetChildIndex(this.cancel, 0);
      this.Controls.SetChildIndex(this.parameterGrid, 0);
      this.Controls.SetChildIndex(this.ok, 0);
      this.Controls.SetChildIndex(this.butBaseHelp, 0);
      this.Controls.SetChildIndex(this.btnClearValues, 0);
      ((System.ComponentModel.ISupportInitialize)(this.parameterGrid)).EndInit();
      this.ResumeLayout(false);
    }

    #endregion
  }
}
