/*
 * Shows a slicer's settings in a dialog and writes them back into the same slicer object when OK
 * is pressed. The constructor copies the name, the type and six display flags into the controls,
 * and butOK_Click copies them back in the same order. Cancel skips that handler, so the slicer is
 * left as it was.
 */
using System;
using System.Windows.Forms;
using TalmeVio.Model;
using Workbook = TalmeVio.Excel.Model.Workbook;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.Forms
{
    /// <summary>
    /// Edits a slicer whose members come from a table (SQL) query: its name, kind and selection options. OK
    /// writes them into the slicer, which Slicer returns.
    /// </summary>
    public partial class DimensionSlicerTableForm : BaseForm
    {
        public DimensionSlicerTableForm(WorkbookSet workbookSet, Workbook workbook, DimensionSlicer slicer)
        {
            InitializeComponent();
            BaseForm.UpdateForm(this);

            Slicer = slicer;
            txtName.Text = slicer.Name;
            // DataSource is filled before SelectedItem is set, so the next line can find the
            // slicer's current type among every defined DimensionSlicerType value.
            ddlbType.DataSource = System.Enum.GetValues(typeof(DimensionSlicer.DimensionSlicerType));
            ddlbType.SelectedItem = slicer.SlicerType;
            chkShowTitle.Checked = slicer.ShowTitle;
            chkMultiSelect.Checked = slicer.MultiSelect;
            chkShowSelectAll.Checked = slicer.ShowSelectAll;
            chkShowAllItem.Checked = slicer.ShowAllItem;
            chkInPlaceSearch.Checked = slicer.InPlaceSearch;
            chkMustHaveSelection.Checked = slicer.MustHaveSelection;
        }

        /// <summary>The slicer edited.</summary>
        public DimensionSlicer Slicer { get; private set; }

        /// <summary>
        /// Changes the passed slicer in place, with no checks, so an empty name is stored as typed.
        /// The OK result itself comes from the button's DialogResult set in the designer.
        /// </summary>
        private void butOK_Click(object sender, EventArgs e)
        {
            Slicer.Name = txtName.Text;
            Slicer.SlicerType = (DimensionSlicer.DimensionSlicerType)ddlbType.SelectedItem;
            Slicer.ShowTitle = chkShowTitle.Checked;
            Slicer.MultiSelect = chkMultiSelect.Checked;
            Slicer.ShowSelectAll = chkShowSelectAll.Checked;
            Slicer.ShowAllItem = chkShowAllItem.Checked;
            Slicer.InPlaceSearch = chkInPlaceSearch.Checked;
            Slicer.MustHaveSelection = chkMustHaveSelection.Checked;
        }
    }
}
