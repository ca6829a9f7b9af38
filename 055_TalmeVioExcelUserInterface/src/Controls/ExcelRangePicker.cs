using System;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

using System.Runtime.InteropServices;

using TalmeVio.Excel.Model;
using TalmeVio.Model;
using TalmeVio.Excel.UserInterface.Interop;

namespace TalmeVio.Excel.UserInterface.Controls
{
	/// <summary>
	/// Control that manages the selection range
	/// </summary>
    public class ExcelRangePicker : BaseUserControl
	{
        #region --- Initialisation ---

        private bool m_blnShowTextBox;
		private string m_strSelectionAddress;
        private System.Windows.Forms.Button butBrowse;
        protected System.Windows.Forms.TextBox txtAddress;

		protected TalmeVio.Excel.Model.WorkbookSet WorkbookSet
		{
			get;
			private set;
		}

		public bool Initialised
		{
			get;
			private set;
		}

		/// <summary>
		/// Also decides whether validation parses the typed text; a hidden box is never checked.
		/// </summary>
		public virtual bool ShowTextbox 
		{
			get { return(m_blnShowTextBox); }
			set 
			{
                m_blnShowTextBox = value;
                txtAddress.Visible = value;
			}
		}

        /// <summary>
        /// Allow/disable moving or resizing controls on ReportXL, only when used with the "Paste Control" button
        /// </summary>
        public bool AllowResizeableControlSelection
        {
            get;
            set;
        }

        #endregion


        #region --- Selection ---

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]//Prevent form serialisation
		public string SelectionAddress
		{
            get
            {
                return m_strSelectionAddress;
            }
			// Writing the text box raises TextChanged, and HandleTextChanged copies the same text
			// back into m_strSelectionAddress, so the field and the box stay equal.
			protected set 
			{
				m_strSelectionAddress = value;
				TypedText = value;
			}
		}

        /// <summary>
        /// A string representing the typed address, not including potential "=" prefixes or validation
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]//Prevent form serialisation
        public virtual string TypedText
        {
            get { return txtAddress.Text; }
            set { txtAddress.Text = value; }
        }

        /// <summary>
		/// A cached evaluation of the address string, to avoid unnecessary re-evaluation.
		/// </summary>
		public TalmeVio.Model.Range SelectionRange
		{
			// Null after the string overload of SetSelection or after Clear. Typing alone never
			// updates it; only CheckTypedAddress or another SetSelection call does.
			get; 
			private set;
		}

		/// <summary>
		/// The sheet relative to which the selection is being made
		/// </summary>
		public TalmeVio.Excel.Model.Worksheet RelativeSheet
		{
            get;
			internal set;
		}

        /// <summary>
        /// Gets the selected range in terms of the Excel range object.
        /// </summary>
        public TalmeVio.Excel.Model.Range ExcelSelectionRange
        {
            get
            {
                return TalmeVio.Excel.Model.Range.Convert(SelectionRange);
            }
        }

        #endregion


        #region --- Settings ---

        /// <summary>
        /// This property is set to indicate that we want the excel selection to be for a single cell only,
        /// so no user clicks or drag across multiple cells is necessary.
        /// </summary>
        [Category("Behavior")]
        [DefaultValue(false)]
        public bool SingleCellSelection { get; set; }

        /// <summary>
        /// Indicates whether or not to auto-populate with any current selection in ReportXL.
        /// </summary>
        [Category("Behavior")]
        [DefaultValue(false)]
        public bool AutoPickAllData { get; set; }



        /// <summary>
        /// The caption to show at the title of the dialog box.
        /// </summary>
        [Category("Appearance")]
        [DefaultValue("")]
        public string DialogTitle { get; set; }

        /// <summary>
        /// An explanation of what the user must select.
        /// </summary>
        [Category("Appearance")]
        [DefaultValue("")]
        public string DialogPrompt { get; set; }

        #endregion


        public ExcelRangePicker()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();

            this.Initialised = false;
            this.AllowResizeableControlSelection = false;

            // Must agree with the DefaultValue(true) attribute on the property.
            this.AutoValidateRange = true;

            m_blnShowTextBox = true;

			// The larger image replaces the one set in InitializeComponent, so this must run after
			// it.
			if( TalmeVio.Excel.Model.WorkbookSet.VeryHighDpi )
			{
				this.butBrowse.Image = global::TalmeVio.Excel.UserInterface.Properties.Resources.ExcelRange_24;	
			}
		}

		public void InitExcelRangePicker(TalmeVio.Excel.Model.WorkbookSet oWorkbookSet, bool blnNoDefaultSelection)
		{
			// A null workbook set disables the control and leaves Initialised false.
			if (oWorkbookSet == null)
			{
				Clear();
				return;
			}

			WorkbookSet = oWorkbookSet;
			// Captured once here. Later selections on any other sheet are shown with the sheet
			// name.
			RelativeSheet = WorkbookSet.ActiveSheet;

			// Passing true keeps whatever selection is already shown.
			if (!blnNoDefaultSelection)
				SetSelection(WorkbookSet.ActiveCell);

			Enabled = true;

            // Overrides run before Initialised is set, so they still see it as false.
            PostInit();

			Initialised = true;
		}

		public void InitExcelRangePicker(TalmeVio.Excel.Model.WorkbookSet oWorkbookSet)
		{
			InitExcelRangePicker(oWorkbookSet, false);
		}

        protected virtual void PostInit()
        {
        }

		/// <summary>
		/// Leaves an empty address, a null SelectionRange and a disabled control.
		/// </summary>
		public void Clear()
		{
			WorkbookSet = null;
			RelativeSheet = null;
			SetSelection(string.Empty);
			Enabled = false;
			Initialised = false;
		}

		/// <summary>
		/// Keeps the address in step with the typed text without parsing it, so SelectionRange may
		/// no longer match it.
		/// </summary>
		protected void HandleTextChanged(object sender, EventArgs e)
		{
			m_strSelectionAddress = TypedText;
			OnTextChanged(new EventArgs());
		}

		public event EventHandler RangeSelected;

		protected virtual void OnRangeSelected(EventArgs e)
		{
			if (RangeSelected != null)
				RangeSelected(this, e);
		}

		#region --- Get Selection ---

		/// <summary>
		/// Mapping from SelectionAddress to range
		/// </summary>
		/// <param name="address">Selection address</param>
		/// <param name="sheet">The sheet on which the selection was made</param>
		/// <param name="nr">Where the selection is a named reference, will contain the element.</param>
		/// <returns>True where the selection was a named reference</returns>
		private bool TryGetNamedRange(string address, TalmeVio.Excel.Model.Worksheet sheet, out TalmeVio.Model.NamedRange nr)
		{
			return TalmeVio.Model.Range.TryGetNamedRange(address, sheet, out nr);
		}

        /// <summary>
        /// This sets the selected range, and the address that should be typed into the text box.
        /// </summary>
        /// <param name="oRange"></param>
        /// <param name="strAddressAsEntered"></param>
        public void SetSelection(TalmeVio.Model.Range oRange, string strAddressAsEntered)
        {
            var rng = oRange;

            // A null range empties the text box and sets SelectionRange to null.
            if(oRange == null)
            {
                SelectionAddress = null;
            }
            else if(!string.IsNullOrEmpty(strAddressAsEntered))
            {
                TalmeVio.Model.NamedRange nr;

                // When the typed text names a named range, the name is shown and the named range
                // is stored instead of oRange.
                if(TryGetNamedRange(strAddressAsEntered, (TalmeVio.Excel.Model.Worksheet)oRange.Worksheet, out nr))
                {
                    strAddressAsEntered = nr.Name;
                    rng = nr;
                }
                else
                {
                    rng = oRange;
                }

                //The address as entered should be prefixed with an "=" to make it clear that it's an Excel address.
                string strAddress = strAddressAsEntered.TrimStart('=');

                SelectionAddress = "=" + strAddress;
            }
            else if (oRange is TalmeVio.Model.NamedRange && !string.IsNullOrEmpty(oRange.Name))
            {
                SelectionAddress = "=" + oRange.Name;
            }
            else if (oRange.Worksheet != RelativeSheet)
            {
                SelectionAddress = "=" + oRange.GetAddress(oRange.RowAbsolute, oRange.ColumnAbsolute, true);
            }
            else if (!oRange.IsValid)
            {
                SelectionAddress = "#REF!";
            }
            else
            {
                SelectionAddress = "=" + oRange.GetAddress(oRange.RowAbsolute, oRange.ColumnAbsolute);
            }

            // Set on every branch, including to null.
            SelectionRange = rng;
        }

        public void SetSelection(TalmeVio.Model.Range oRange)
        {
            SetSelection(oRange, null);
        }

        /// <summary>
        /// Only call this if you don't have a range object, hence don't want / need validation.
        /// The address string needs to be formatted as expected by the Excel object engine, ie. prefixed with "=" and unprefixed with  ".//"
        /// This function replaces the calling of Evaluate.
        /// </summary>
        /// <param name="address"></param>
        public void SetSelection(string address)
        {
            if (address != null)
            {
                if (address.StartsWith("="))
                {
                    SelectionAddress = address;
                }
                else
                {
                    if (string.IsNullOrEmpty(address))
                    {
                        SelectionAddress = "";
                    }
                    else
                    {
                        SelectionAddress = "=" + address;
                    }
                }
            }
            else
            {
                SelectionAddress = "";
            }

            SelectionRange = null;
        }

        #endregion


        /// <summary>
        /// This is the method called when the range picker button is clicked.
        /// It will initiate the range selection process.
        /// </summary>
        private void butBrowse_Click(object sender, EventArgs e)
		{
            // The parent form is passed so the picker prompt can hide it while the user selects on
            // the sheet. _permanentlyVisibleForms stays null until SetPermanentlyVisibleForms is
            // called.
            Form oParentForm = GetParentForm();

            TalmeVio.Excel.Model.Range oRange = ExcelUserInterfaces.ShowRangePickerPromptWhileHidingForms(oParentForm, WorkbookSet,
                txtAddress.Text, DialogTitle, DialogPrompt,
                SingleCellSelection, true,
                _permanentlyVisibleForms, AutoPickAllData);

            // Null from the prompt leaves the selection unchanged and raises no event.
            if (oRange != null)
            {
                SetSelection(oRange);
                OnRangeSelected(new EventArgs());
            }
        }

        /// <summary>
        /// ParentForm is null when the control is hosted in a ToolStripDropDown. This walks up
        /// through nested dropdowns to the first tool strip that sits on a control. It returns null
        /// if none is found.
        /// </summary>
        private Form GetParentForm()
        {
            Form oParentForm = base.ParentForm;

            //Check to see if we are on a ToolStripDropDown
            if (oParentForm == null)
            {
                ToolStripDropDown oToolStripDropDown = Parent as ToolStripDropDown;
                while (oToolStripDropDown != null)
                {
                    ToolStrip oToolStrip = oToolStripDropDown.OwnerItem.Owner;
                    if (oToolStrip.Parent != null)
                    {
                        oParentForm = oToolStrip.Parent.FindForm();
                        break;
                    }
                    else
                    {
                        oToolStripDropDown = oToolStrip as ToolStripDropDown;
                    }
                }
            }

            return oParentForm;
        }

        Form[] _permanentlyVisibleForms;
        /// <summary>
        /// Calling with no arguments stores an empty array, not null.
        /// </summary>
        public void SetPermanentlyVisibleForms(params Form[] forms)
		{
			_permanentlyVisibleForms = forms;
		}

        #region --- Auto-Validation ---

        [DefaultValue(true)]
        public bool AutoValidateRange { get; set; }

        /// <summary>
        /// With AutoValidateRange off, base.OnValidating is skipped, so Validating handlers are not
        /// raised. Validation never cancels focus, whatever CheckTypedAddress returns.
        /// </summary>
        protected override void OnValidating(CancelEventArgs e)
        {
            if (AutoValidateRange)
            {
                base.OnValidating(e);

                if (ShowTextbox)
                {
                    CheckTypedAddress(TypedText);
                }
            }
        }

        /// <summary>
        /// Returns true if the address string could be parsed, though possibly as an invalid address.
        /// Will never return false for strings prefixed with "=" or ".//".
        /// Recognises unicode and localised worksheet.range strings such as "工作表1.ＡＢＣ"
        /// </summary>
        /// <param name="strText"></param>
        /// <returns></returns>
        public bool CheckTypedAddress(string strText)
        {
            // A false return leaves the selection and the text untouched.
            if (RelativeSheet == null) return false;    //This can happen if the user deletes the current sheet, for instance.

            // Null when the text resolves to no range.
            TalmeVio.Model.Range rng = RelativeSheet.EvaluateRangeAndDollaring(strText);

            if (rng != null)
            {
                TalmeVio.Model.NamedRange nr;

                if (TryGetNamedRange(strText, (TalmeVio.Excel.Model.Worksheet)rng.Worksheet, out nr))
                {
                    rng = nr;
                }

                //Check for locale problems - if the user hasn't carefully used the "=X1000", we might have hit "X" as a number in their locale.
                //In this case we can't determine the modified value, because locale specific formatting is lost in the numerical representation.
                string keyAddress = rng.GetAddress(rng.RowAbsolute, rng.ColumnAbsolute, rng.SheetNameInAddress);
                string thisAddress = SelectionRange != null && SelectionRange.IsValid ? SelectionRange.GetAddress(SelectionRange.RowAbsolute, SelectionRange.ColumnAbsolute, SelectionRange.SheetNameInAddress) : null;

                // Retyping the address already selected, e.g. "A1" while A1 is selected, raises no
                // RangeSelected.
                bool blnChanged = (SelectionRange == null || keyAddress != thisAddress);

                // Keeps the user's own spelling of the address, prefixed with a single "=".
                SetSelection((TalmeVio.Model.Range)rng, strText);

                if (blnChanged)
                {
                    OnRangeSelected(new EventArgs());
                }

                return true;
            }

            return false; //address cannot be resolved into a known format
        }


        protected void HandleKeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F4)
            {
                // Only acts once the text has been parsed into a range.
                if (!string.IsNullOrEmpty(SelectionAddress) && SelectionRange != null)
                {
                    // The sheet name stays when it was already shown, when there is no relative
                    // sheet, or when the sheet names differ.
                    bool blnShowSheetName = (SelectionRange.SheetNameInAddress || RelativeSheet == null || SelectionRange.Worksheet.Name != RelativeSheet.Name);

                    // Changes SelectionRange in place, before the new address is parsed again.
                    SelectionRange.CycleDollaring();
                    CheckTypedAddress(SelectionRange.GetAddress(SelectionRange.RowAbsolute, SelectionRange.ColumnAbsolute, blnShowSheetName));
                    // Places the caret at the end of the rewritten text.
                    SelectText(TypedText.Length, 0);
                }
            }
            else if (e.KeyCode == Keys.Return)
            {
                CheckTypedAddress(TypedText);
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
        }

        /// <summary>
        /// Virtual so a subclass that shows the address elsewhere can move the caret there.
        /// </summary>
        protected virtual void SelectText(int start, int length)
        {
            txtAddress.Select(start, length);
        }

        #endregion


        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private System.ComponentModel.IContainer components = null;

        #region Component Designer generated code
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.txtAddress = new System.Windows.Forms.TextBox();
            this.butBrowse = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // txtAddress
            // 
            this.txtAddress.Dock = System.Windows.Forms.DockStyle.Fill;
            this.txtAddress.Location = new System.Drawing.Point(0, 0);
            this.txtAddress.Multiline = true;
            this.txtAddress.Name = "txtAddress";
            this.txtAddress.Size = new System.Drawing.Size(281, 21);
            this.txtAddress.TabIndex = 0;
            this.txtAddress.TextChanged += new System.EventHandler(this.HandleTextChanged);
            this.txtAddress.KeyDown += new System.Windows.Forms.KeyEventHandler(this.HandleKeyDown);
            // 
            // butBrowse
            // 
            this.butBrowse.Dock = System.Windows.Forms.DockStyle.Right;
            this.butBrowse.Image = global::TalmeVio.Excel.UserInterface.Properties.Resources.ExcelRange;
            this.butBrowse.Location = new System.Drawing.Point(281, 0);
            this.butBrowse.Name = "butBrowse";
            this.butBrowse.Size = new System.Drawing.Size(24, 21);
            this.butBrowse.TabIndex = 1;
            this.butBrowse.UseVisualStyleBackColor = true;
            this.butBrowse.Click += new System.EventHandler(this.butBrowse_Click);
            // 
            // ExcelRangePicker
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.Controls.Add(this.txtAddress);
            this.Controls.Add(this.butBrowse);
            this.Enabled = false;
            this.Name = "ExcelRangePicker";
            this.Size = new System.Drawing.Size(305, 21);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
