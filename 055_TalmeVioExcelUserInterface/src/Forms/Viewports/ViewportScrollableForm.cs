/*
 * A dialog that edits a viewport whose content is either a worksheet range, optionally scaled to
 * fit with or without a locked aspect ratio, or a floating object picked from a tree. The
 * constructors set up the pickers with the workbook set and store the workbook, worksheet and
 * viewport. When a viewport is given, SetupForm copies its fields into the controls. ok_Click
 * writes the controls back into that same viewport object and then attaches it to the workbook.
 * EnableControls keeps the enabled state of the controls in step with the radio buttons and the
 * scale-to-fit box.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using RadioButton = System.Windows.Forms.RadioButton;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.Model.Shapes;
using TalmeVio.Model;
using TalmeVio.Model.Shapes;
using TalmeVio.Excel.UserInterface.Controls;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;
using Viewport = TalmeVio.Model.Viewport;
using Workbook = TalmeVio.Excel.Model.Workbook;
using Worksheet = TalmeVio.Excel.Model.Worksheet;
using Range = TalmeVio.Model.Range;
using Shape = TalmeVio.Excel.Model.Shapes.Shape;
using TalmeVio.Excel.UserInterface.Controls.Viewports;
using SmallMultipleChart = TalmeVio.Excel.Model.SmallMultipleChart;

namespace TalmeVio.Excel.UserInterface.Forms.Viewports
{
  public partial class ViewportScrollableForm : BaseForm, TalmeVio.ViewModel.Forms.IViewportEditor
  {
    protected override string HelpUrl => "https://help.vendor.example/viewports-04d153ef-70a8-4007-bfce-6e6c529ebb64";
    WorkbookSet _wbs;
    Worksheet _ws;
    Workbook _wb;
    Viewport _vp;
    Button ok;
    Button cancel;
    Controls.Excel.PlacementPicker placementPicker1;
    ExcelRangePicker rngSource;
    Label label3;
    ExcelRangePicker rngDest;
    Label lblDest;
    Label label4;
    Label label5;
    NumericUpDown numBorderWidth;
    ColorPickerDDLB colBorder;
    CheckBox chkScaleToFit;
    Label label2;
    TextBox txtName;
    RadioButton rdViewportRange;
    RadioButton rdViewportFloatingObject;
    FloatingObjectTreeViewComboBox tvFloatingObject;
    CheckBox chkLockAspectRatio;
    Label label1;
    ColorPickerDDLB colBackground;
    Label label6;
    AlignmentComboBox alignmentComboBox1;
    CheckBox chkPrintObject;

    /// <summary>
    /// The chained constructor runs first, so the controls exist here. This then shows the
    /// destination picker and label, which the designer hides, and preselects insertAt. InsertAt
    /// reads the picker back after the dialog closes.
    /// </summary>
    public ViewportScrollableForm(WorkbookSet wbs, Workbook wb, Worksheet ws, Viewport vp, Range insertAt)
      : this(wbs, wb, ws, vp)
    {
      lblDest.Visible = rngDest.Visible = true;
      rngDest.SetSelection(insertAt);
    }

    /// <summary>
    /// Uses the workbook's active worksheet and no viewport, so SetupForm is skipped and the
    /// controls keep their designer defaults until the Viewport property is set.
    /// </summary>
    public ViewportScrollableForm(WorkbookSet wbs, Workbook wb)
      : this(wbs, wb, (Worksheet)wb.ActiveWorksheet, null)
    {
    }

    public ViewportScrollableForm(WorkbookSet wbs, Workbook wb, Worksheet ws, Viewport vp)
    {
      InitializeComponent();
      UpdateForm(this);
      // The pickers are given the workbook set before SetupForm, at the end of this constructor,
      // sets any selection on them.
      rngSource.InitExcelRangePicker(wbs);
      rngDest.InitExcelRangePicker(wbs);
      colBorder.Init(wbs);
      colBackground.Init(wbs);
      tvFloatingObject.CloseOnFirstClick = true;
      tvFloatingObject.Workbook = wb;
      alignmentComboBox1.CloseOnFirstClick = true;
      _wbs = wbs;
      _wb = wb;
      _ws = ws;
      _vp = vp;
      // SetupForm reads _vp's members, so it only runs when a viewport is supplied.
      if (vp != null)
      {
        SetupForm();
      }
    }

    protected override Version FormDesignChangeVersion => new Version(9, 0, 27);

    void SetupForm()
    {
      placementPicker1.Placement = _vp.Placement;
      // All four range-based types select the range radio button. A type not listed here leaves
      // both radio buttons as they were.
      switch (_vp.Type)
      {
        case TalmeVio.Model.Viewport.Types.Range:
        case TalmeVio.Model.Viewport.Types.AspectLocked:
        case TalmeVio.Model.Viewport.Types.Stretched:
        case TalmeVio.Model.Viewport.Types.Legacy:
          rdViewportRange.Checked = true;
          rngSource.SetSelection(_vp.Range);
          break;
        case TalmeVio.Model.Viewport.Types.FloatingObject:
          rdViewportFloatingObject.Checked = true;
          tvFloatingObject.SetSelectedNode(_vp.FloatingObjectSheetName, _vp.FloatingObjectID);
          break;
      }
      // Two check boxes encode the range variant. AspectLocked sets both, Stretched sets only
      // scale-to-fit, and Range or Legacy set neither, so saving a Legacy viewport stores it as
      // Range.
      chkScaleToFit.Checked = (_vp.Type == Viewport.Types.Stretched || _vp.Type == Viewport.Types.AspectLocked);
      chkLockAspectRatio.Checked = (_vp.Type == Viewport.Types.AspectLocked);
      chkPrintObject.Checked = _vp.PrintObject;

      colBorder.Color = _vp.BorderColor;
      // NumericUpDown throws if Value is outside Minimum..Maximum, and the designer leaves the
      // default range of 0 to 100.
      numBorderWidth.Value = _vp.BorderWidth;

      colBackground.Color = _vp.BackColor;

      alignmentComboBox1.HorizontalAlignment = _vp.HorizontalAlignment;
      alignmentComboBox1.VerticalAlignment = _vp.VerticalAlignment;

      txtName.Text = _vp.Name;

      // Runs after the radio buttons and check boxes are set, so the enabled states match the
      // loaded viewport.
      EnableControls();
    }

    private void ok_Click(object sender, EventArgs e)
    {
      // This requires _vp to be a TalmeVio.Excel.Model.Viewport. A form built without a viewport
      // must receive one through the Viewport property before OK.
      TalmeVio.Excel.Model.Viewport excelViewport = (TalmeVio.Excel.Model.Viewport)_vp;

      // A floating object viewport needs a selected object on a worksheet. Without one the dialog
      // stays open and _vp is left untouched.
      if (rdViewportRange.Checked != true)
      {
        var selectedNode = DropDownWrapperItemHelper.GetSelectedValue<TreeNode>(tvFloatingObject);
        if (selectedNode == null || FloatingObjectTreeView.GetParentWorksheetNode(selectedNode) == null)
        {
          this.DialogResult = DialogResult.None;
          return;
        }
      }

      // Both kinds of source are cleared before the chosen one is written, so a viewport switched
      // between range and floating object keeps no old range, sheet name, ID or shape.
      _vp.Range = null;
      _vp.FloatingObjectSheetName = null;
      _vp.FloatingObjectID = null;
      excelViewport.Shape = null;

      if (rdViewportRange.Checked == true)
      {
        if (chkScaleToFit.Checked)
        {
          if(chkLockAspectRatio.Checked)
          {
            _vp.Type = Viewport.Types.AspectLocked;
          }
          else
          {
            _vp.Type = Viewport.Types.Stretched;
          }
        }
        else
        {
          _vp.Type = Viewport.Types.Range;
        }
        _vp.Range = rngSource.SelectionRange;
      }
      else
      {
        _vp.Type = Viewport.Types.FloatingObject;
        var floatingObjectNode = DropDownWrapperItemHelper.GetSelectedValue<TreeNode>(tvFloatingObject);
        var parentSheetNode = FloatingObjectTreeView.GetParentWorksheetNode(floatingObjectNode);
        if (floatingObjectNode != null && parentSheetNode != null)
        {
          _vp.FloatingObjectSheetName = parentSheetNode.Name;
          _vp.FloatingObjectID = floatingObjectNode.Name;

          // The node's Tag decides FloatingObjectType. Only the Image and UserControl shapes set
          // Shape, and UserControl is stored as PivotTable. Any other shape type leaves
          // FloatingObjectType unchanged.
          if (floatingObjectNode.Tag is Shape)
          {
            Shape s = floatingObjectNode.Tag as Shape;
            switch (s.Type)
            {
              case TalmeVio.Model.Shapes.Types.Image:
                _vp.FloatingObjectType = TalmeVio.Model.FloatingObjectTypes.Image;
                excelViewport.Shape = s;
                break;
              case TalmeVio.Model.Shapes.Types.UserControl:
                _vp.FloatingObjectType = TalmeVio.Model.FloatingObjectTypes.PivotTable;
                excelViewport.Shape = s;
                break;
            }
          }
          else if (floatingObjectNode.Tag is SmallMultipleChart)
          {
            _vp.FloatingObjectType = TalmeVio.Model.FloatingObjectTypes.SmallMultipleChart;
          }
          else if (floatingObjectNode.Tag is Treemap)
          {
            _vp.FloatingObjectType = TalmeVio.Model.FloatingObjectTypes.Treemap;
          }
        }
        else
        {
          // This keeps the dialog open, because the OK button's DialogResult is OK. The check at
          // the top of this method normally returns before this point.
          this.DialogResult = DialogResult.None;
        }
      }
      // These settings are written for both kinds of viewport, including on the path that set
      // DialogResult to None.
      _vp.Placement = placementPicker1.Placement;

      _vp.BorderColor = colBorder.Color;
      // The decimal is truncated to int. With the designer's zero decimal places, the value is
      // already whole.
      _vp.BorderWidth = (int)numBorderWidth.Value;
      _vp.BackColor = colBackground.Color;

      _vp.HorizontalAlignment = alignmentComboBox1.HorizontalAlignment;
      _vp.VerticalAlignment = alignmentComboBox1.VerticalAlignment;

      _vp.Name = txtName.Text;
      _vp.PrintObject = chkPrintObject.Checked;

      // Runs last, after every field has been written.
      _vp.AttachSpreadsheetObjects(_wb);
    }

    public Range InsertAt
    {
      get
      {
        return rngDest.SelectionRange;
      }
    }

    /// <summary>
    /// OK maps to true. Cancel, or closing the window, maps to false. The result is never null.
    /// </summary>
    bool? TalmeVio.ViewModel.Forms.IForm.ShowDialog()
    {
      return ShowDialog() == DialogResult.OK;
    }

    public Viewport Viewport
    {
      get
      {
        return _vp;
      }
      set
      {
        // SetupForm reads the new value's members right away, so a null value cannot be assigned
        // here.
        _vp = value;
        SetupForm();
      }
    }

    private void rdViewport_CheckedChanged(object sender, EventArgs e)
    {
      EnableControls();
    }


    /// <summary>
    /// Scale-to-fit and the source range apply only to range viewports. Lock aspect ratio also
    /// needs scale-to-fit to be both enabled and checked. For example, choosing the floating object
    /// radio disables scale-to-fit, which disables lock aspect ratio even if it is still checked.
    /// </summary>
    void EnableControls()
    {
      rngSource.Enabled = chkScaleToFit.Enabled = rdViewportRange.Checked;
      tvFloatingObject.Enabled = rdViewportFloatingObject.Checked;

      chkLockAspectRatio.Enabled = chkScaleToFit.Enabled && chkScaleToFit.Checked;
    }

    /// <summary>
    /// Shares EnableControls with the radio buttons, so ticking scale-to-fit enables lock aspect
    /// ratio at once.
    /// </summary>
    private void chkScaleToFit_CheckedChanged(object sender, EventArgs e)
    {
      EnableControls();
    }
  }
}
