using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Forms;
using TalmeVio.Excel.Model;
using TalmeVio.Model;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.Controls.Excel
{
	/// <summary>
	/// A control which allows the user to input a decimal number either by typing it or by
	/// selecting or entering a cell range or name (the double counterpart of ExcelRangeIntPicker).
	/// </summary>
	public class ExcelRangeDoublePicker : ExcelRangePicker
	{
		private double _value;

		public ExcelRangeDoublePicker()
		{
			SingleCellSelection = true;
			txtAddress.Validating += (s, e) => OnValidating(e);
		}

		/// <summary>true if the current selection is for a range of values</summary>
		public bool IsRange { get; private set; }

		[DefaultValue(double.MaxValue)]
		public double Maximum { get; set; } = double.MaxValue;

		[DefaultValue(double.MinValue)]
		public double Minimum { get; set; } = double.MinValue;

		[DefaultValue(true)]
		[Category("Behavior")]
		public new bool SingleCellSelection
		{
			get { return base.SingleCellSelection; }
			set { base.SingleCellSelection = value; }
		}

		/// <summary>
		/// The number typed, or the selected range while IsRange is set.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public IVariable<double> Value
		{
			get
			{
				return IsRange ? (IVariable<double>)new DoubleRangeVariable(SelectionRange) : new DoubleVariable(_value);
			}
			set
			{
				if (value == null)
					SetSelection(string.Empty);
				else if (value is DoubleRangeVariable rv && rv.Range != null)
				{
					SetSelection(rv.Range);
					IsRange = true;
				}
				else if (value is DoubleVariable dv)
				{
					_value = Math.Max(Minimum, Math.Min(Maximum, dv.Value));
					txtAddress.Text = _value.ToString(CultureInfo.CurrentCulture);
					IsRange = false;
					OnValueChanged();
				}
			}
		}

		/// <summary>Initialise the control. Must always be called before use.</summary>
		public void InitExcelRangePicker(WorkbookSet oWorkbookSet, IVariable<double> oValue)
		{
			InitExcelRangePicker(oWorkbookSet);
			Value = oValue;
		}

		protected override void PostInit()
		{
			IsRange = SelectionRange != null;
			base.PostInit();
		}

		protected override void OnRangeSelected(EventArgs e)
		{
			base.OnRangeSelected(e);
			IsRange = true;
			OnValueChanged();
		}

		protected override void OnValidating(CancelEventArgs e)
		{
			string text = txtAddress.Text;
			if (string.IsNullOrWhiteSpace(text))
			{
				Value = null;
				return;
			}

			// A number is clamped to the bounds; anything else is treated as an address or name.
			if (double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out double number))
				Value = new DoubleVariable(number);
			else
			{
				base.OnValidating(e);
				IsRange = CheckTypedAddress(text);
			}
		}

		public event EventHandler ValueChanged;

		private void OnValueChanged()
		{
			ValueChanged?.Invoke(this, EventArgs.Empty);
		}
	}
}
