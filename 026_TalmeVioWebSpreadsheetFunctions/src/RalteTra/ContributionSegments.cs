/*
 * Takes the values in argument 0 that match a sign and a total or non-total choice, using the
 * total flags in argument 4. It returns their magnitudes in one column, with 0 for every other
 * row. Each subclass sets the two flags, and ContributionFixSegments chooses the sign from
 * argument 6 on every call.
 */
using System;
using SSG = SpreadsheetGear;

namespace TalmeVio.Web.SpreadsheetFunctions.RalteTra
{
    abstract class ContributionValueSegmentsBase : Function
    {
        /// <summary>
        /// These are fields, not constants, because ContributionFixSegments overwrites
        /// _returnPositive before each evaluation, and the value stays on the instance until the
        /// next call.
        /// </summary>
        protected bool _returnPositive;
        protected bool _returnTotals;
        public ContributionValueSegmentsBase(string prefix, string name, bool returnPositive, bool returnTotals) : base($"{prefix}{name}", SSG.CustomFunctions.Volatility.NonVolatile, SSG.CustomFunctions.ValueType.Number) {
            _returnPositive = returnPositive;
            _returnTotals = returnTotals;
        }

        protected override void EvaluateImpl(SSG.CustomFunctions.IArguments arguments, SSG.CustomFunctions.IValue result)
        {
            double[,] doubles = EvaluateValues(arguments, result);

            arguments.ClearError();
            result.SetArray(doubles);
        }

        /// <summary>
        /// Shared with the label functions, which call this method and then map its result; the
        /// result parameter is not written here.
        /// </summary>
        protected double[,] EvaluateValues(SSG.CustomFunctions.IArguments arguments, SSG.CustomFunctions.IValue result)
        {
            arguments.GetArrayDimensions(0, out int rowsValues, out int colsValues);
            arguments.GetArrayDimensions(4, out int rowsIsTotal, out int colsIsTotal);

            bool dataInRowsValues = Function.DataInRows(ref rowsValues, ref colsValues);
            bool dataInRowsIsTotal = Function.DataInRows(ref rowsIsTotal, ref colsIsTotal);
            double[,] outArray = new double[rowsValues, 1];

            // Only rows present in both lists are examined; all other rows stay 0.
            for (int i = 0; i < rowsValues && i < rowsIsTotal; i++)
            {
                bool isTotal = Function.IsTotal(Function.GetArrayValue(arguments, 4, i, 0, dataInRowsIsTotal));

                double value = Function.GetArrayValueAsDouble(arguments, 0, i, 0, dataInRowsValues);
                bool totalQualifies = _returnTotals == isTotal;
                // Zero never qualifies for either sign. With both flags false, a non-total -8
                // gives 8, while a non-total 5 or any total gives 0.
                bool valueQualifies = _returnPositive && value > 0 || !_returnPositive && value < 0;

                if (totalQualifies && valueQualifies)
                    outArray[i, 0] = Math.Abs(value);
            }
            return outArray;
        }
    }

    class ContributionPositiveSegments : ContributionValueSegmentsBase
    {
        public ContributionPositiveSegments(string prefix) : base(prefix, "ContributionPositiveSegments", true, false) { }
    }

    class ContributionNegativeSegments : ContributionValueSegmentsBase
    {
        public ContributionNegativeSegments(string prefix) : base(prefix, "ContributionNegativeSegments", false, false) { }
    }

    class ContributionFixSegments : ContributionValueSegmentsBase
    {
        public ContributionFixSegments(string prefix) : base(prefix, "ContributionFixSegments", false, true) { }
        protected override void EvaluateImpl(SSG.CustomFunctions.IArguments arguments, SSG.CustomFunctions.IValue result)
        {
            SSG.CustomFunctions.IValue isFixPositiveArg = arguments[6];
            // An argument 6 of exactly 1 selects positive totals; any other number, or a
            // non-number, selects negative totals.
            _returnPositive = isFixPositiveArg.IsNumber && isFixPositiveArg.Number == 1;
            base.EvaluateImpl(arguments, result);
        }
    }
}
