/*
 * Builds a running total of the values in argument 0 as one column, and restarts the total at each
 * item that argument 4 marks as a total.
 */
using System;
using SpreadsheetGear;
using SSG = SpreadsheetGear;

namespace TalmeVio.Web.SpreadsheetFunctions.RalteTra
{
    class ContributionCumulativeSegments : Function
    {
        public ContributionCumulativeSegments(string prefix) : base($"{prefix}ContributionCumulativeSegments", SSG.CustomFunctions.Volatility.NonVolatile, SSG.CustomFunctions.ValueType.Number) { }

        protected override void EvaluateImpl(SSG.CustomFunctions.IArguments arguments, SSG.CustomFunctions.IValue result)
        {
            arguments.GetArrayDimensions(0, out int rowsValues, out int colsValues);
            arguments.GetArrayDimensions(4, out int rowsIsTotal, out int colsIsTotal);

            bool dataInRowsValues = Function.DataInRows(ref rowsValues, ref colsValues);
            bool dataInRowsIsTotal = Function.DataInRows(ref rowsIsTotal, ref colsIsTotal);
            double[,] outArray = new double[rowsValues, 1];

            double rollingTotal = 0;
            // Stops at the shorter of the values list and the flags list; any rows past that point
            // keep the array default of 0.
            for (int i = 0; i < rowsValues && i < rowsIsTotal; i++)
            {
                SSG.CustomFunctions.IValue vIsTotal = Function.GetArrayValue(arguments, 4, i, 0, dataInRowsIsTotal);
                bool isTotal = Function.IsTotal(vIsTotal);

                double value = Function.GetArrayValueAsDouble(arguments, 0, i, 0, dataInRowsValues);

                // A total replaces the running sum instead of adding to it: values 10, 5, 20
                // (total), -3 give 10, 15, 20, 17.
                if (isTotal)
                {
                    rollingTotal = value;
                }
                else
                {
                    rollingTotal += value;
                }

                outArray[i, 0] = rollingTotal;
            }

            arguments.ClearError();
            result.SetArray(outArray);
        }
    }
}
