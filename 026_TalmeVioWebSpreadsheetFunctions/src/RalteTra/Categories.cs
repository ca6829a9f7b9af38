/*
 * Turns the items of argument 0 into a one-column array of text, with one entry per item in the
 * same order.
 */
using System;
using SSG = SpreadsheetGear;

namespace TalmeVio.Web.SpreadsheetFunctions.RalteTra
{
    class Categories : Function
    {
        public Categories(string prefix) : base($"{prefix}Categories", SSG.CustomFunctions.Volatility.NonVolatile, SSG.CustomFunctions.ValueType.Text) { }

        protected override void EvaluateImpl(SSG.CustomFunctions.IArguments arguments, SSG.CustomFunctions.IValue result)
        {
            arguments.GetArrayDimensions(0, out int rows, out int columns);
            // The returned orientation flag is passed on to GetArrayValue, so index i is read
            // along the same direction that DataInRows settled on for the counts.
            bool dataInRows = Function.DataInRows(ref rows, ref columns);

            object[,] outArray = new object[rows, 1];
            for (int i = 0; i < rows; i++)
            {
                SSG.CustomFunctions.IValue v = Function.GetArrayValue(arguments, 0, i, 0, dataInRows);
                outArray[i, 0] = Function.GetStringValue(v);
            }

            arguments.ClearError();
            result.SetArray(outArray);
        }
    }
}
