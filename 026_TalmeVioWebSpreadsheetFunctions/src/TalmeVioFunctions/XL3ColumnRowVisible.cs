/*
 * Abstract base for logical functions that take a single visibility flag. Derived types supply the
 * function name and call CheckArguments, which validates the argument, converts it to a boolean
 * and also writes it as the result.
 */
using SpreadsheetGear.CustomFunctions;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;
using System;
using TalmeVio.SpreadsheetFunctions;

namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
	internal abstract class XL3ColumnRowVisible : XL3FunctionBase
	{
		internal XL3ColumnRowVisible(FunctionRuntime FuncRuntime, string Prefix, string Name)
			: base(FuncRuntime, Prefix + Name, Volatility.Unknown, ValueType.Logical)
		{ }

		/// <summary>
		/// Returns false when the caller should stop. That happens on an error argument, a count
		/// other than one, unparsable text or any other value type; the last three leave "#args!"
		/// in the result.
		/// </summary>
		protected bool CheckArguments(IArguments arguments, IValue result, out bool Visible)
		{
			if (!XL3FunctionBase.CheckForErrors(arguments, result))
			{
				// Error already set
				Visible = false;
				return false;
			}

			if (arguments.Count != 1)
			{
				Visible = false;
				result.Text = "#args!";
				return false;
			}

			IValue Arg = arguments[0];
			switch (Arg.Type)
			{
				case ValueType.Logical: Visible = Arg.Logical; break;
				// Any nonzero number counts as visible, so 0 gives false and both 0.5 and -1 give
				// true.
				case ValueType.Number: Visible = (Arg.Number != 0); break;
				case ValueType.Empty: Visible = false; break;
				case ValueType.Text:
					{
						// Text must parse with bool.TryParse, so "TRUE" or "false" pass but "yes"
						// or "1" fail.
						if (!bool.TryParse(Arg.Text, out Visible))
						{
							Visible = false;
							result.Text = "#args!";
							return false;
						}
					}
					break;
				default:
					Visible = false;
					result.Text = "#args!";
					return false;
			}

			result.Logical = Visible;
			return true;
		}
	}
}
