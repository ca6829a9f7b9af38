/*
 * Interprets the first cell of a range as a comparison operator symbol and exposes it both as a
 * typed value and through validation. GetValueFromRange, IsValid and both TryValidateValue
 * overloads go through the private TryGetValueFromRange. The cell is therefore re-read and
 * re-parsed on each call, and nothing is cached.
 */
using System;
using System.Xml.Serialization;
using TalmeVio.Xml.Serialization;

using TalmeVio.Resources;

namespace TalmeVio.Model
{
  public class ComparisonOperatorRangeVariable : RangeVariable<ComparisonOperators>, IVariableWithValidation<ComparisonOperators>
  {
    public ComparisonOperatorRangeVariable() : base()
    {
    }

    public ComparisonOperatorRangeVariable(Range range) : base(range)
    {
    }

    protected override string TypeString => "ComparisonOperator";

    private bool TryGetValueFromRange(out ComparisonOperators value)
    {
      // The success flag from StringRangeVariable is not checked, and the returned string is
      // matched exactly. Matching is therefore case- and whitespace-sensitive: " >=" with a
      // leading space falls to the default case.
      StringRangeVariable.TryGetValue(Range.FirstCell, out string strOper);

      switch (strOper)
      {
        case "=":
          value = ComparisonOperators.EqualTo;
          return true;
        case ">":
          value = ComparisonOperators.GreaterThan;
          return true;
        case ">=":
          value = ComparisonOperators.GreaterThanOrEqualTo;
          return true;
        case "<":
          value = ComparisonOperators.LessThan;
          return true;
        case "<=":
          value = ComparisonOperators.LessThanOrEqualTo;
          return true;
        case "<>":
          value = ComparisonOperators.NotEqualTo;
          return true;
        default:
          // Unrecognised text still yields EqualTo, so only the false result tells it apart from a
          // real "=".
          value = ComparisonOperators.EqualTo;
          return false;
      }
    }

    protected override ComparisonOperators GetValueFromRange()
    {
      TryGetValueFromRange(out ComparisonOperators value);
      return value;
    }

    #region IVariableWithValidation Members

    public bool IsValid
    {
      get => TryGetValueFromRange(out ComparisonOperators oValue);
    }

    public bool TryValidateValue(out object value, out string validationErrorMessage)
    {
      // The object overload boxes the typed result and passes through the same success flag and
      // message.
      bool result = TryValidateValue(out ComparisonOperators compareValue, out validationErrorMessage);
      value = compareValue;
      return result;
    }

    public bool TryValidateValue(out ComparisonOperators value, out string validationErrorMessage)
    {
      bool result = TryGetValueFromRange(out value);
      // On failure the message fills the "comparisonOperatorInvalid" resource with the range
      // address, or with "#REF!" when the range itself is invalid.
      if (result)
        validationErrorMessage = null;
      else
        validationErrorMessage = string.Format(TextResources.GetString("comparisonOperatorInvalid"), Range.IsValid ? Range.GetAddress(true, true, true) : "#REF!");
      return result;
    }
    #endregion
  }
}
