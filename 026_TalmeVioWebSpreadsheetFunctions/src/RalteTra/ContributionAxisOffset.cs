/*
 * Returns 0 as a single number on every call, whatever the arguments, after clearing any error
 * recorded on the arguments.
 */
using System;
using SSG = SpreadsheetGear;

namespace TalmeVio.Web.SpreadsheetFunctions.RalteTra
{
    class ContributionAxisOffset : Function
    {
        public ContributionAxisOffset(string prefix) : base($"{prefix}ContributionAxisOffset", SSG.CustomFunctions.Volatility.NonVolatile, SSG.CustomFunctions.ValueType.Number) { }

        protected override void EvaluateImpl(SSG.CustomFunctions.IArguments arguments, SSG.CustomFunctions.IValue result)
        {
            arguments.ClearError();

            result.Number = 0;
        }
    }
}
