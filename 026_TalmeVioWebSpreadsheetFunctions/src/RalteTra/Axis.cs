/*
 * Returns a two-row column holding the axis bounds for the items of argument 0: half a unit before
 * the first item and half a unit after the last.
 */
using System;
using SSG = SpreadsheetGear;

namespace TalmeVio.Web.SpreadsheetFunctions.RalteTra
{
    class Axis : Function
    {
        public Axis(string prefix) : base($"{prefix}Axis", SSG.CustomFunctions.Volatility.NonVolatile, SSG.CustomFunctions.ValueType.Number) { }

        protected override void EvaluateImpl(SSG.CustomFunctions.IArguments arguments, SSG.CustomFunctions.IValue result)
        {
            arguments.GetArrayDimensions(0, out int rows, out int columns);
            // Called for its effect on the ref counts, and its result is ignored; rows is then the
            // item count, so 4 items give {0.5; 4.5}.
            DataInRows(ref rows, ref columns);

            double[,] outArray = new double[2, 1] { { 0.5 }, { rows + 0.5 } };
            arguments.ClearError();
            result.SetArray(outArray);
        }
    }
}
