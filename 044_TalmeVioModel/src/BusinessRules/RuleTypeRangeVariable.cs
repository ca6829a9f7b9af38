/*
 * Parses a business rule type from the first cell of a range, matching known names regardless of
 * case and spaces. One private parser backs the value getter, IsValid and both validation methods,
 * so they all accept the same text.
 */
using TalmeVio.Resources;

using TalmeVio.Model.BusinessRules;

namespace TalmeVio.Model.BusinessRules
{
	/// <summary>
	/// Range (not single value) variable for a business rule type
	/// </summary>
	public class RuleTypeRangeVariable: TalmeVio.Model.RangeVariable<TalmeVio.Model.BusinessRules.RuleTypes>, TalmeVio.IVariableWithValidation<TalmeVio.Model.BusinessRules.RuleTypes>
	{
		public RuleTypeRangeVariable()
		{
		}

		public RuleTypeRangeVariable(Range range) : base(range)
		{
		}

		protected override string TypeString => "BusinessRuleType";

		private bool TryGetValueFromRange(out RuleTypes value)
		{
			StringRangeVariable.TryGetValue(Range.FirstCell, out string tempValue);

			// Text is lower-cased with the invariant culture and stripped of spaces, so "Previous
			// Year" becomes "previousyear" and maps to PastYear; null text falls to the default
			// case.
			switch (tempValue?.ToLowerInvariant()?.Replace(" ", ""))
			{
				case "pastyear":
				case "previousyear":
					value = RuleTypes.PastYear;
					return true;
				case "current":
					value = RuleTypes.Current;
					return true;
				case "futuremonth":
					value = RuleTypes.FutureMonth;
					return true;
				case "actual":
					value = RuleTypes.Actual;
					return true;
				case "forecast":
					value = RuleTypes.Forecast;
					return true;
				case "plan":
					value = RuleTypes.Plan;
					return true;
				case "revenue":
					value = RuleTypes.Revenue;
					return true;
				case "expense":
					value = RuleTypes.Expense;
					return true;
				case "total":
					value = RuleTypes.Total;
					return true;
				case "subtotal":
					value = RuleTypes.Subtotal;
					return true;
				// Unrecognized text still yields PastYear, and the false result is what marks it
				// as invalid.
				default:
					value = RuleTypes.PastYear;
					return false;
			}
		}

		/// <summary>
		/// The success flag is discarded, so unrecognized text reads as PastYear; use IsValid or
		/// TryValidateValue to tell the cases apart.
		/// </summary>
		protected override RuleTypes GetValueFromRange()
		{
			TryGetValueFromRange(out RuleTypes value);
			return value;
		}

		public bool IsValid
		{
			get
			{
				return TryGetValueFromRange(out RuleTypes _);
			}
		}

		public bool TryValidateValue(out object value, out string validationErrorMessage)
		{
			bool returnValue = TryValidateValue(out RuleTypes val, out validationErrorMessage);
			value = val;
			return returnValue;
		}

		public bool TryValidateValue(out RuleTypes value, out string validationErrorMessage)
		{
			bool ok = TryGetValueFromRange(out value);

			if (ok)
			{
				validationErrorMessage = null;
				return ok;
			}

			// The message shows the cell address, or #REF! when the range itself is no longer
			// valid.
			validationErrorMessage = string.Format(TextResources.GetString("ruleTypeInvalid"),
				Range.IsValid ? Range.GetAddress(true, true, true) : "#REF!"); // Not localized

			return ok;
		}
	}
}
