using System;
using System.Windows.Forms;
using System.Drawing.Design;

using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface.Controls.Excel;

namespace TalmeVio.Excel.UserInterface.Controls
{
    /// <summary>
    /// Specify the picker to be used for the integer range from Excel.  This allows the user
    /// to enter a fixed, variable (including function calls) valid within Excel.
    /// </summary>
    public class ToolStripExcelRangeIntPicker : ToolStripControlHost
    {
        #region Properties

        /// <summary>
        /// The hosted integer range picker.
        /// </summary>
        public ExcelRangeIntPicker Picker
        {
            get
            {
                // The constructor always hosts an ExcelRangeIntPicker, so this cast yields the
                // picker rather than null.
                return Control as ExcelRangeIntPicker;
            }
        }
        #endregion Properties

        #region Constructor
        /// <summary>
        /// Initialise this control and set it up to handle the value changing event.
        /// </summary>
        public ToolStripExcelRangeIntPicker()
            : base(new ExcelRangeIntPicker())
        {
            // Re-raises the picker's change as this item's own ValueChanged, so toolbar code need
            // not reach into the hosted control.
            this.Picker.ValueChanged += new EventHandler(Picker_ValueChanged);
            // Validation runs on each key press, not only when the value is committed.
            this.Picker.ValidateOnKeyPress = true;
        }
        #endregion // Constructor

        #region Initialise
        /// <summary>
        /// Link to the excel picker to validate ranges refer to the current workbook.
        /// </summary>
        /// <param name="wbs">Used to find the current workbook</param>
        public void InitExcelRangePicker(WorkbookSet wbs)
        {
            // Both overloads pass the workbook set on, so ranges can be checked against the
            // current workbook.
            Picker.InitExcelRangePicker(wbs);
        }

        /// <summary>
        /// Initialises the picker through the picker base class, optionally without a default value.
        /// </summary>
        /// <param name="wbs">Used to find the current workbook</param>
        /// <param name="noDefault">Whether to set a default or just leave it without one.  This is the behaviour of the picker base class.</param>
        public void InitExcelRangePicker(WorkbookSet wbs, bool noDefault)
        {
            ((ExcelRangePicker)Picker).InitExcelRangePicker(wbs, noDefault);
        }

        /// <summary>
        /// The variable is an Excel range so to be initialised with the range from Excel then we need to determine
        /// which one it is.
        /// </summary>
        /// <param name="wbs">Used to find the current workbook</param>
        /// <param name="value">The range that is linked to the value member</param>
        public void InitExcelRangePicker(WorkbookSet wbs, IVariable<int> value)
        {
            // Passing the bound variable lets the picker start from the range linked to it.
            Picker.InitExcelRangePicker(wbs, value);
        }
        #endregion // Initialise

        #region Value

        /// <summary>
        /// This is raised when the user has chosen an Excel range.  We need to pass this on in case
        /// the parent has a handler and needs to refresh its UI.
        /// </summary>
        public event EventHandler ValueChanged;

        /// <summary>
        /// Pass this on to the value changed event of the parent.
        /// </summary>
        private void Picker_ValueChanged(object sender, EventArgs e)
        {
            // The sender is replaced by this host, so handlers see the toolbar item, not the inner
            // picker.
            OnValueChanged();
        }

        /// <summary>
        /// Pass this on to the value changed event of the parent.
        /// </summary>
        protected void OnValueChanged()
        {
            // With no subscribers the event is null, so raising it without this check would throw.
            if (ValueChanged != null)
            {
                ValueChanged(this, EventArgs.Empty);
            }
        }
        #endregion Value
    }
}
