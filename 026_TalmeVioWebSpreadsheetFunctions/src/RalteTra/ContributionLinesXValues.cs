/*
 * Returns x positions for the items of argument 0, each index moved 0.33 to the left, in one
 * column; only the item count of argument 0 is used, not its values.
 */
using System;
using SSG = SpreadsheetGear;

namespace TalmeVio.Web.SpreadsheetFunctions.RalteTra
{
    class ContributionLinesXValues : Function
    {
        public ContributionLinesXValues(string prefix) : base($"{prefix}ContributionLinesXValues", SSG.CustomFunctions.Volatility.NonVolatile, SSG.CustomFunctions.ValueType.Number) { }

        private const int argValues = 0;

        protected override void EvaluateImpl(SSG.CustomFunctions.IArguments arguments, SSG.CustomFunctions.IValue result)
        {
            arguments.ClearError();

            arguments.GetArrayDimensions(argValues, out int rows, out int columns);
            DataInRows(ref rows, ref columns);

            object[,] outArray = new object[rows, 1];
            for (int i = 0; i < rows; i++)
            {
                // Item 0 gets -0.33, item 1 gets 0.67 and item 2 gets 1.67.
                outArray[i, 0] = i - 0.33;
            }

            result.SetArray(outArray);

        }
    }
}
