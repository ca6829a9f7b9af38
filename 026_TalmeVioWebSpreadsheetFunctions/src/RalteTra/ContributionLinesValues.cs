/*
 * Shifts the values of argument 1 by the number in argument 0, which counts as 0 when it is not a
 * number, and returns them in one column.
 */
using System;
using SSG = SpreadsheetGear;

namespace TalmeVio.Web.SpreadsheetFunctions.RalteTra
{
    class ContributionLinesValues : Function
    {
        public ContributionLinesValues(string prefix) : base($"{prefix}ContributionLinesValues", SSG.CustomFunctions.Volatility.NonVolatile, SSG.CustomFunctions.ValueType.Number) { }

        protected override void EvaluateImpl(SSG.CustomFunctions.IArguments arguments, SSG.CustomFunctions.IValue result)
        {
            double initial = arguments[0].IsNumber ? arguments[0].Number : 0;

            arguments.GetArrayDimensions(1, out int rows, out int columns);
            bool dataInRows = Function.DataInRows(ref rows, ref columns);

            // The output has one row fewer than the input and drops the last item: a start of 100
            // with values 5, 10, 15 gives 105, 110.
            double[,] outArray = new double[rows - 1, 1];
            for (int i = 0; i < rows - 1; i++)
            {
                double value = Function.GetArrayValueAsDouble(arguments, 1, i, 0, dataInRows);
                outArray[i, 0] = value + initial;
            }
            arguments.ClearError();
            result.SetArray(outArray);
        }
    }
}
