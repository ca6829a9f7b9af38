/*
 * Reads the first cell of a range as a search-mode keyword and maps it, ignoring case, to
 * SearchStringTypes. Several spellings or symbols are accepted per mode. GetValueFromRange,
 * IsValid and both TryValidateValue overloads all parse the cell afresh through
 * TryGetValueFromRange, and only the validation path reports failure with a localized message.
 */
using System;
using System.Xml.Serialization;
using TalmeVio.Xml.Serialization;

using TalmeVio.Resources;

namespace TalmeVio.Model
{
  public class SearchStringTypeRangeVariable : RangeVariable<SearchStringTypes>, IVariableWithValidation<SearchStringTypes>
  {
    public SearchStringTypeRangeVariable() : base()
    {
    }

    public SearchStringTypeRangeVariable(Range range) : base(range)
    {
    }

    protected override string TypeString => "SearchStringType";

    private bool TryGetValueFromRange(out SearchStringTypes value)
    {
      StringRangeVariable.TryGetValue(this.Range.FirstCell, out string strStringType);

      // Null text matches no case because of the ?. operator. Lower-casing makes "BeginsWith" and
      // "BEGIN" both map to StartsWith. Surrounding spaces are not trimmed, so " contains" fails.
      switch (strStringType?.ToLowerInvariant())
      {
        case "equals":
        case "=":
          value = SearchStringTypes.Exact;
          return true;
        case "begin":
        case "beginswith":
          value = SearchStringTypes.StartsWith;
          return true;
        case "contains":
          value = SearchStringTypes.Contains;
          return true;
        case "endswith":
        case "end":
          value = SearchStringTypes.EndsWith;
          return true;
        case "notequals":
        case "<>":
          value = SearchStringTypes.NotExact;
          return true;
        case "notbegin":
        case "notbeginswith":
          value = SearchStringTypes.NotStartsWith;
          return true;
        case "notcontains":
          value = SearchStringTypes.NotContains;
          return true;
        case "notend":
        case "notendswith":
          value = SearchStringTypes.NotEndsWith;
          return true;
      }
      // Unrecognised text yields -1 cast to the enum, and GetValueFromRange passes it on
      // unchanged. Callers need IsValid or TryValidateValue to tell a failure apart.
      value = (SearchStringTypes)(-1);
      return false;
    }

    protected override SearchStringTypes GetValueFromRange()
    {
      TryGetValueFromRange(out SearchStringTypes value);
      return value;
    }

    #region IVariableWithValidation Members

    public bool IsValid
    {
      get => TryGetValueFromRange(out _);
    }

    public bool TryValidateValue(out object value, out string validationErrorMessage)
    {
      // The object overload boxes the typed result and keeps the same success flag and message.
      bool result = TryValidateValue(out SearchStringTypes searchStringType, out validationErrorMessage);
      value = searchStringType;
      return result;
    }

    public bool TryValidateValue(out SearchStringTypes value, out string validationErrorMessage)
    {
      // On failure the "searchStringTypesInvalid" resource is filled with the range address, or
      // with "#REF!" if the range is invalid. On success the message is null.
      bool result = TryGetValueFromRange(out value);
      if (result)
        validationErrorMessage = null;
      else
        validationErrorMessage = string.Format(TextResources.GetString("searchStringTypesInvalid"), Range.IsValid ? Range.GetAddress(true, true, true) : "#REF!");
      return result;
    }
    #endregion
  }
}
