namespace TalmeVio.Excel.UserInterface
{
    using System.ComponentModel;
    using System.Windows.Forms;

    public class NumericToolStripTextBox : ToolStripTextBox, INumericTextBox
	{
		public NumericToolStripTextBox()
		{
			TextBoxTextAlign = HorizontalAlignment.Right;
		}

		/// <summary>
		/// Only allow integers to be entered in this control
		/// </summary>
		[DefaultValue(false)]
		public bool IntegersOnly { get; set; }

		/// <summary>
		/// Restrict the characters we let through
		/// </summary>
		/// <param name="e">The character etc.</param>
		protected override void OnKeyPress(KeyPressEventArgs e)
		{
			// Filtering runs before the base raises KeyPress, so handlers already see Handled set
			// for rejected characters.
			NumericTextBoxValidator.OnKeyPress(this, e);
			base.OnKeyPress(e);
		}

		protected override void OnValidating(System.ComponentModel.CancelEventArgs e)
		{
			base.OnValidating(e);
			// Runs after the Validating handlers. If one of them cancels, the numeric check is
			// skipped.
			NumericTextBoxValidator.OnValidating(this, e);
		}

		public decimal? ValueDecimal
		{
			get
			{
				return NumericTextBoxValidator.GetValueDecimal(this);
			}

			set
			{
				// Null becomes empty text, because a Nullable with no value formats as "".
				this.Text = value.ToString();
			}
		}

		public int? ValueInteger
		{
			get
			{
				return NumericTextBoxValidator.GetValueInteger(this);
			}
			set
			{
				this.Text = value.ToString();
			}
		}
	}
}
