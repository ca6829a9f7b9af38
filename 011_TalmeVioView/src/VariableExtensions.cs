/*
 * Turns variables into formula argument text. A variable bound to a range gives the range's
 * address, so the formula follows the cell; any other variable gives its current value as a
 * literal.
 */
using System;
using System.Globalization;
using TalmeVio.Model;

namespace TalmeVio.View
{
    public static class VariableExtensions
    {
        public static string GenerateArgumentForFormula(this IVariable<String> stringVariable, bool absoluteAddress)
        {
            if (stringVariable is RangeVariable<String> rangeVariable)
            {
                // Only an unnamed range gets an absolute address, with sheet-name inclusion taken
                // from the range; a named range keeps its Address.
                if (absoluteAddress && String.IsNullOrEmpty(rangeVariable.RangeName))
                {
                    return rangeVariable.Range.GetAddress(true, true, rangeVariable.Range.SheetNameInAddress);
                }
                return rangeVariable.Address;
            }
            return SpreadsheetCommon.MakeStringForFormula(stringVariable.Value);
        }

        public static string GenerateArgumentForFormula(this IVariable<String> stringVariable)
        {
            if (stringVariable is RangeVariable<String> rangeVariable)
                return rangeVariable.Address;
            return SpreadsheetCommon.MakeStringForFormula(stringVariable.Value);
        }

        public static string GenerateArgumentForFormula(this IVariable<int> intVariable)
        {
            if (intVariable is RangeVariable<int> rangeVariable)
            {
                return rangeVariable.Address;
            }
            // Invariant formatting keeps the decimal separator a period, so 1.5 never appears as
            // 1,5 in a formula.
            return intVariable.Value.ToString(NumberFormatInfo.InvariantInfo);
        }

        public static string GenerateArgumentForFormula(this IVariable<double> doubleVariable)
        {
            if (doubleVariable is RangeVariable<double> rangeVariable)
            {
                return rangeVariable.Address;
            }
            return doubleVariable.Value.ToString(NumberFormatInfo.InvariantInfo);
        }
    }
}
