/*
 * Reads the first cell of a range as a sort direction, accepting "asc"/"ascending" and
 * "desc"/"descending" in any case. GetValueFromRange, IsValid and both TryValidateValue overloads
 * re-parse the cell through TryGetValueFromRange on each call.
 */
using System;
using System.Xml.Serialization;
using TalmeVio.Xml.Serialization;

using TalmeVio.Resources;

namespace TalmeVio.Model
{
  public class SortingDirectionRangeVariable : RangeVariable<SortingDirection>, IVariableWithValidation<SortingDirection>
  {
    public SortingDirectionRangeVariable() : base()
    {
    }

    public SortingDirectionRangeVariable(Range range) : base(range)
    {
    }

    protected override string TypeString => "SortingDirection";

    private bool TryGetValueFromRange(out SortingDirection value)
    {
      StringRangeVariable.TryGetValue(this.Range.FirstCell, out string strSortDir);

      switch (strSortDir?.ToLowerInvariant())
      {
        case "asc":
        case "ascending":
          value = SortingDirection.Ascending;
          return true;
        case "desc":
        case "descending":
          value = SortingDirection.Descending;
          return true;
      }
      // Unrecognised or null text defaults to Ascending with a false result. GetValueFromRange
      // therefore cannot tell "asc" from an unknown word; only IsValid or TryValidateValue can.
      value = SortingDirection.Ascending;
      return false;
    }

    protected override SortingDirection GetValueFromRange()
    {
      TryGetValueFromRange(out SortingDirection value);
      return value;
    }

    #region IVariableWithValidation Members

    public bool IsValid
    {
      get => TryGetValueFromRange(out _);
    }

    /// <summary>
    /// The object overload boxes the typed result and returns the same success flag and message.
    /// </summary>
    public bool TryValidateValue(out object value, out string validationErrorMessage)
    {
      bool result = TryValidateValue(out SortingDirection sortDir, out validationErrorMessage);
      value = sortDir;
      return result;
    }

    public bool TryValidateValue(out SortingDirection value, out string validationErrorMessage)
    {
      // Failure fills the "sortingDirectionInvalid" resource with the range address, or with
      // "#REF!" when the range is invalid.
      bool result = TryGetValueFromRange(out value);
      if (result)
        validationErrorMessage = null;
      else
        validationErrorMessage = string.Format(TextResources.GetString("sortingDirectionInvalid"), Range.IsValid ? Range.GetAddress(true, true, true) : "#REF!");
      return result;
    }
    #endregion
  }
}
