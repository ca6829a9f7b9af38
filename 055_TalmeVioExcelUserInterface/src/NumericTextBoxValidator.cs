/*
 * Shared key filtering, validation and parsing for numeric text boxes. Keys are filtered as they
 * are typed, and the full text is checked on validation.
 */
namespace TalmeVio.Excel.UserInterface
{
	using System;
	using System.ComponentModel;
	using System.Globalization;
	using System.Windows.Forms;

	public static class NumericTextBoxValidator
	{
		public static void OnKeyPress(INumericTextBox source, KeyPressEventArgs e)
		{
			if (!e.Handled)
			{
				// The separator follows the current culture, for example "." in en-US and "," in
				// de-DE. The typed character is compared as a one-character string.
				string decimalSeparator = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;

				// Digits, one separator character and control keys such as Backspace pass.
				// Everything else, including a minus sign, is swallowed. A second separator passes
				// here but fails validation.
				if (Char.IsDigit(e.KeyChar))
				{
					// Digits are OK
				}
				else if (!source.IntegersOnly && e.KeyChar.ToString() == decimalSeparator)
				{
					// Decimal separator is OK
				}
				else if (Char.IsControl(e.KeyChar))
				{
					// Control characters are OK
				}
				else
				{
					// Anything else is not OK
					e.Handled = true;
				}
			}
		}

		public static void OnValidating(INumericTextBox source, CancelEventArgs e)
		{
			// A cancel already set by earlier handlers is respected.
			if (!e.Cancel)
			{
				// Null is OK
				if (source.Text == "")
				{
					// Empty text is valid and means no value.
					return;
				}
				else if (source.IntegersOnly)
				{
					// Check for valid integer
					int valueInteger;
					// With IntegersOnly set, "1.5" fails and cancels validation.
					e.Cancel = !Int32.TryParse(source.Text, out valueInteger);
				}
				else
				{
					// Check for valid decimal
					decimal valueDecimal;
					e.Cancel = !Decimal.TryParse(source.Text, out valueDecimal);
				}
			}
		}

        public static decimal? GetValueDecimal(INumericTextBox source)
		{
			decimal valueDecimal;

			if (Decimal.TryParse(source.Text, out valueDecimal))
			{
				return valueDecimal;
			}
			else
			{
				return null;
			}
		}

        public static int? GetValueInteger(INumericTextBox source)
		{
			var valueDecimal = GetValueDecimal(source);

			if (!valueDecimal.HasValue)
			{
				return null;
			}
			else
			{
				try
				{
					// The cast truncates toward zero, so 2.9 gives 2 and -2.9 gives -2. Values
					// beyond the int range throw, and the result is null.
					return (int)valueDecimal.Value;
				}
				catch (OverflowException)
				{
					return null;
				}
			}
		}

        public static double? GetValueDouble(INumericTextBox source)
		{
			double valueDouble;

			// This is parsed separately from the decimal and with different default number styles,
			// so "1e3" yields 1000 here while GetValueDecimal returns null.
			if (Double.TryParse(source.Text, out valueDouble))
			{
				return valueDouble;
			}
			else
			{
				return null;
			}
		}
	}
}
