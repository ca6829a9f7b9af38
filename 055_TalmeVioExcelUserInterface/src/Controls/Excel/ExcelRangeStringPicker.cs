using System;
using System.ComponentModel;
using TalmeVio.Model;

namespace TalmeVio.Excel.UserInterface.Controls.Excel
{
	/// <summary>
	/// A text box whose value is either the text typed or a cell range picked in the workbook.
	/// </summary>
	public class ExcelRangeStringPicker : ExcelRangePicker
	{
		public ExcelRangeStringPicker()
		{
			txtAddress.Validating += (s, e) => OnValidating(e);
		}

		/// <summary>true if the value is the selected range rather than the typed text</summary>
		public bool IsRange { get; private set; }

		/// <summary>Title of the range selection prompt.</summary>
		public string PromptTitle
		{
			get => DialogTitle;
			set => DialogTitle = value;
		}

		public bool TextboxReadOnly
		{
			get => txtAddress.ReadOnly;
			set => txtAddress.ReadOnly = value;
		}

		/// <summary>The selected range; setting it selects that range.</summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public TalmeVio.Model.Range Range
		{
			get => SelectionRange;
			set
			{
				SetSelection(value);
				IsRange = value != null;
			}
		}

		/// <summary>The typed text.</summary>
		[Browsable(true), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public override string Text
		{
			get => txtAddress.Text;
			set => txtAddress.Text = value;
		}

		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public IVariable<string> Value
		{
			get => IsRange ? (IVariable<string>)new StringRangeVariable(SelectionRange) : new StringVariable(txtAddress.Text);
			set
			{
				if (value is IRangeVariable rv && rv.Range != null)
					Range = rv.Range;
				else
				{
					SetSelection(string.Empty);
					txtAddress.Text = value?.Value ?? string.Empty;
					IsRange = false;
				}
			}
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
		}

		protected override void OnValidating(CancelEventArgs e)
		{
			// Text starting with "=" is an address or name; anything else is literal text.
			if (txtAddress.Text.StartsWith("="))
			{
				base.OnValidating(e);
				IsRange = CheckTypedAddress(txtAddress.Text);
			}
			else
				IsRange = false;
		}
	}
}
