/*
 * Computes one number from the chart height, the font size, the maximum and the axis offset. It
 * repeats that number down a column with one row per item of argument 0.
 */
using System;
using System.Linq;
using SSG = SpreadsheetGear;

namespace TalmeVio.Web.SpreadsheetFunctions.RalteTra
{
    class ContributionAxis : Function
    {
        public ContributionAxis(string prefix) : base($"{prefix}ContributionAxis", SSG.CustomFunctions.Volatility.NonVolatile, SSG.CustomFunctions.ValueType.Number) { }

        /// <summary>
        /// Argument positions; positions 3 and 4 are not read here.
        /// </summary>
        private const int argValues = 0;
        private const int argMax = 1;
        private const int argAxisOffset = 2;
        private const int argHeight = 5;
        private const int argFontSize = 6;
        private const int argSemantic = 7;

        protected override void EvaluateImpl(SSG.CustomFunctions.IArguments arguments, SSG.CustomFunctions.IValue result)
        {
            arguments.ClearError();

            double height = arguments.GetNumber(argHeight);
            double fontSize = arguments.GetNumber(argFontSize);
            double semantic = arguments.GetNumber(argSemantic);

            // Below a height of 250 the size factor grows as the height shrinks: height 125 gives
            // 0.95 + 2/20 = 1.05, while 250 or more gives 1.
            double size = height < 250 ? 0.95 + (250.0 / height) / 20 : 1.0;

            arguments.GetArrayDimensions(argValues, out int rows, out int columns);
            double max = Function.GetArrayValueAsDouble(arguments, argMax, 0, 0, true);
            double maxLimited = Math.Max(0, max);
            double axisOffset = Function.GetArrayValueAsDouble(arguments, argAxisOffset, 0, 0, true);
            double axisOffsetLimited = Math.Max(0, axisOffset);
            Function.DataInRows(ref rows, ref columns);
            object[,] valuesArray = new object[rows, 1];
            // A negative maximum or offset counts as 0. Example: max 100, offset 0, height 200 and
            // font 10 give v0 0.5; with semantic 0 and size 1.0125 the result is 10 × 0.5 × 0.07 ×
            // 1.0125 ≈ 0.354.
            double v0 = Math.Max(0, (maxLimited + axisOffsetLimited) / height);
            double v1 = fontSize * v0;
            // Semantic 0 uses the 0.07 factor, and any other number uses 0.27.
            if (semantic == 0)
            {
                v1 *= 0.07 * size;
            }
            else
            {
                v1 *= 0.27 * size;
            }

            for (int i = 0; i < rows; i++)
            {
                valuesArray[i, 0] = v1;
            }

            result.SetArray(valuesArray);
        }
    }
}
