/*
 * Returns the gap between a maximum and a cumulative value, clamped at 0. Each of the three inputs
 * is read from its first element and counts as 0 when it is not a number.
 */
using System;
using System.Linq;
using SSG = SpreadsheetGear;

namespace TalmeVio.Web.SpreadsheetFunctions.RalteTra
{
    class ContributionFirstCumulative : Function
    {
        public ContributionFirstCumulative(string prefix) : base($"{prefix}ContributionFirstCumulative", SSG.CustomFunctions.Volatility.NonVolatile, SSG.CustomFunctions.ValueType.Number) { }

        private const int argCumulative = 0;
        private const int argMax = 1;
        private const int argBreak = 2;

        protected override void EvaluateImpl(SSG.CustomFunctions.IArguments arguments, SSG.CustomFunctions.IValue result)
        {
            SSG.CustomFunctions.IValue vBreak = Function.GetArrayValue(arguments, argBreak, 0, 0, true);
            double highestPart = vBreak.IsNumber ? vBreak.Number : 0;

            SSG.CustomFunctions.IValue vCum = Function.GetArrayValue(arguments, argCumulative, 0, 0, true);
            double cumulative = vCum.IsNumber ? vCum.Number : 0;

            SSG.CustomFunctions.IValue vMax = Function.GetArrayValue(arguments, argMax, 0, 0, true);
            double max = vMax.IsNumber ? vMax.Number : 0;

            double rslt = 0;
            // A negative cumulative value is replaced by the break value. Max 100 with cumulative
            // 30 gives 70; cumulative -5 with break 40 gives 60; any result below 0 becomes 0.
            if (cumulative < 0)
            {
                rslt = Math.Max(0.0, max - highestPart);
            }
            else
            {
                rslt = Math.Max(0, max - cumulative);
            }

            arguments.ClearError();
            result.Number = rslt;
        }
    }
}
