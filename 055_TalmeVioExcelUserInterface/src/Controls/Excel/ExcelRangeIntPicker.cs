using System;
using System.ComponentModel;
using System.Windows.Forms;
using TalmeVio.Excel.Model;
using TalmeVio.Model;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.Controls.Excel
{
	/// <summary>
	/// A control which allows the user to input a integer number either by entering 
	/// a number or by selecting or entering a cell range or name
	/// </summary>
	public class ExcelRangeIntPicker : ExcelRangePicker
	{
		private NumericUpDown numVal;
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// The bounds are widened to the full int range here so that any int can be stored and the
		/// Maximum/Minimum casts back to int cannot overflow.
		/// </summary>
		public ExcelRangeIntPicker()
		{ 
			InitializeComponent();

			// setup initial settings
			numVal.Maximum = int.MaxValue;
			numVal.Minimum = int.MinValue;
			// This must stay in step with the DefaultValue(true) on SingleCellSelection.
			SingleCellSelection = true;

			// adjust for high resolution
			if (WorkbookSet.VeryHighDpi)
			{
				numVal.Width = 16;
				numVal.Font = new System.Drawing.Font(numVal.Font.FontFamily, 12);
			}
		}

		/// <summary>
		/// true if the current selection is for a range of values
		/// </summary>
		public bool IsRange { get; private set; }

		/// <summary>
		/// The maximum number permitted
		/// </summary>
		[DefaultValue(int.MaxValue)]
		public int Maximum
		{
			get { return (int)numVal.Maximum; }
			set { numVal.Maximum = value; }
		}

		/// <summary>
		/// The minimum number permitted
		/// </summary>
		[DefaultValue(int.MinValue)]
		public int Minimum
		{
			get { return (int)numVal.Minimum; }
			set { numVal.Minimum = value; }
		}

		/// <summary>
		/// Managed the value displayed/allowed as either a number or a range depending on
		/// what the user has chosen or last selected in the spreadsheet
		/// </summary>
		public IVariable<int> Value
		{
			get
			{
				// A new variable object is built on every read. It is the selected range while
				// IsRange is set, otherwise the spinner's number.
				return IsRange ? (IVariable<int>)new IntRangeVariable(SelectionRange) : (IVariable<int>)new IntVariable((int)numVal.Value);
			}
			set
			{
				if (value == null)
					SetSelection(string.Empty);
				else if (value is IntRangeVariable && ((IntRangeVariable)value).Range != null)
				{
					SetSelection(((IntRangeVariable)value).Range);
					IsRange = true;
				}
				else if (value is IntVariable)
				{
					// NumericUpDown throws if the value lies outside Minimum..Maximum. The
					// explicit update rewrites the text even when the number is unchanged and
					// ValueChanged does not fire.
					numVal.Value = ((IntVariable)value).Value;
					UpdateAddressWithValue();
				}
			}
		}

		[DefaultValue(true)]
		[Category("Behavior")]
		public new bool SingleCellSelection
		{
			get { return base.SingleCellSelection; }
			set { base.SingleCellSelection = value; }
		}

		/// <summary>
		/// Initialise the control.  Must always be called before use.
		/// </summary>
		/// <param name="oWorkbookSet"></param>
		/// <param name="oValue"></param>
		public void InitExcelRangePicker(WorkbookSet oWorkbookSet, IVariable<int> oValue)
		{
			// The base initialisation has to run before Value is assigned, because the setter
			// relies on SetSelection.
			InitExcelRangePicker(oWorkbookSet);
			Value = oValue;
		}

		protected override void PostInit()
		{
			// IsRange follows whatever selection the base initialisation left behind.
			IsRange = SelectionRange != null;
			base.PostInit();
		}

		protected override void OnRangeSelected(EventArgs e)
		{
			base.OnRangeSelected(e);
			IsRange = true;
			OnValueChanged();
		}

		[DefaultValue(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[System.ComponentModel.Browsable(false)]
		public bool ValidateOnKeyPress { get; set; }

		private void txtAddress_KeyUp(object sender, KeyEventArgs e)
		{
			if (ValidateOnKeyPress)
			{
				CancelEventArgs args = new CancelEventArgs();
				OnValidating(args);
			}
		}
		private void txtAddress_Validating(object sender, CancelEventArgs e)
		{
			OnValidating(e);
		}

		protected override void OnValidating(CancelEventArgs e)
		{
			// Blank or whitespace text clears the value instead of being parsed.
			string ty = txtAddress.Text;
			if (string.IsNullOrWhiteSpace(ty))
			{
				Value = null;
				return;
			}

			decimal value;
			if (decimal.TryParse(txtAddress.Text, out value))	// explicitly not look for currency symbols etc
			{
				// An out-of-range number is replaced by the nearest bound, which avoids the
				// NumericUpDown exception. The explicit update rewrites the text and clears
				// IsRange even when the number is unchanged and ValueChanged does not fire.
				if (value < Minimum)
					numVal.Value = Minimum;
				else if (value > Maximum)
					numVal.Value = Maximum;
				else
					numVal.Value = value;
				UpdateAddressWithValue();
			}
			else
			{
				// Text that is not a number is treated as an address or name, and IsRange takes
				// the result of that check.
				base.OnValidating(e);
				IsRange = CheckTypedAddress(txtAddress.Text);
			}
		}

		private void UpdateAddressWithValue(object sender, EventArgs e)
		{
			numVal.Enabled = false;
			UpdateAddressWithValue();
			numVal.Enabled = true;
		}

		private void UpdateAddressWithValue()
		{
			txtAddress.Text = numVal.Value.ToString();
			IsRange = false;
			OnValueChanged();
		}

		public event EventHandler ValueChanged;

		private void OnValueChanged()
		{
			var ev = ValueChanged;
			if (ev != null)
				ev(this, EventArgs.Empty);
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

		#region Component Designer generated code

		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.numVal = new System.Windows.Forms.NumericUpDown();
            ((System.ComponentModel.ISupportInitialize)(this.numVal)).BeginInit();
            this.SuspendLayout();
            // 
            // txtAddress
            // 
            this.txtAddress.Size = new System.Drawing.Size(192, 23);
            this.txtAddress.KeyUp += new System.Windows.Forms.KeyEventHandler(this.txtAddress_KeyUp);
            this.txtAddress.Validating += new System.ComponentModel.CancelEventHandler(this.txtAddress_Validating);
            // 
            // numVal
            // 
            this.numVal.Dock = System.Windows.Forms.DockStyle.Right;
            this.numVal.Location = new System.Drawing.Point(192, 0);
            this.numVal.Name = "numVal";
            this.numVal.Size = new System.Drawing.Size(17, 20);
            this.numVal.TabIndex = 2;
            this.numVal.ValueChanged += new System.EventHandler(this.UpdateAddressWithValue);
            // 
            // ExcelRangeIntPicker
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.Controls.Add(this.numVal);
            this.Name = "ExcelRangeIntPicker";
            this.Size = new System.Drawing.Size(233, 23);
            this.Controls.SetChildIndex(this.numVal, 0);
            this.Controls.SetChildIndex(this.txtAddress, 0);
            ((System.ComponentModel.ISupportInitialize)(this.numVal)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
		}

		#endregion
	}
}
