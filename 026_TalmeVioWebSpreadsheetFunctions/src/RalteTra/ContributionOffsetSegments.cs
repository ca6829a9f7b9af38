/*
 * Lowers each value of argument 0 by the matching offset in argument 1 when that offset is
 * positive. Every item that argument 5 marks as a total returns 0.
 */
using System;
using SSG = SpreadsheetGear;

namespace TalmeVio.Web.SpreadsheetFunctions.RalteTra
{
    class ContributionOffsetSegments : Function
    {
        public ContributionOffsetSegments(string prefix) : base($"{prefix}ContributionOffsetSegments", SSG.CustomFunctions.Volatility.NonVolatile, SSG.CustomFunctions.ValueType.Number) { }

        protected override void EvaluateImpl(SSG.CustomFunctions.IArguments arguments, SSG.CustomFunctions.IValue result)
        {
            arguments.GetArrayDimensions(0, out int rowsValues, out int colsValues);
            arguments.GetArrayDimensions(1, out int rowsValuesOffset, out int colsValuesOffset);
            arguments.GetArrayDimensions(5, out int rowsIsTotal, out int colsIsTotal);

            bool dataInRowsValues = Function.DataInRows(ref rowsValues, ref colsValues);
            bool dataInRowsValuesOffset = Function.DataInRows(ref rowsValuesOffset, ref colsValuesOffset);
            bool dataInRowsIsTotal = Function.DataInRows(ref rowsIsTotal, ref colsIsTotal);
            double[,] outArray = new double[rowsValues, 1];

            // Iterates up to the shortest of the three lists; any remaining rows stay 0.
            for (int i = 0; i < rowsValues && i < rowsValuesOffset && i < rowsIsTotal; i++)
            {
                if (Function.IsTotal(Function.GetArrayValue(arguments, 5, i, 0, dataInRowsIsTotal)))
                {
                    outArray[i, 0] = 0;
                }
                else
                {
                    double value    = Function.GetArrayValueAsDouble(arguments, 0, i, 0, dataInRowsValues);
                    double offset   = Function.GetArrayValueAsDouble(arguments, 1, i, 0, dataInRowsValuesOffset);
                    double newValue = value;
                    // A zero or negative offset leaves the value unchanged: value 50 with offset
                    // 20 gives 30, and with offset -10 gives 50.
                    if (offset > 0)
                    {
                        newValue -= offset;
                    }

                    outArray[i, 0] = newValue;
                }
            }

            arguments.ClearError();
            result.SetArray(outArray);
        }
    }
}
