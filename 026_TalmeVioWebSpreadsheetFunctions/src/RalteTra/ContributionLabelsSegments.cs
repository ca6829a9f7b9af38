/*
 * Label versions of the segment functions. They reuse the segment values from
 * ContributionValueSegmentsBase and turn them into a column where each segment with a value gets 0
 * and each empty one gets #N/A. The four subclasses only choose the sign and total flags passed to
 * the base.
 */
using SSG = SpreadsheetGear;

namespace TalmeVio.Web.SpreadsheetFunctions.RalteTra
{
    abstract class ContributionLabelsSegmentsBase : ContributionValueSegmentsBase
    {
        public ContributionLabelsSegmentsBase(string prefix, string name, bool returnPositive, bool returnTotals) 
            : base(prefix, name, returnPositive, returnTotals) { }

        protected override void EvaluateImpl(SSG.CustomFunctions.IArguments arguments, SSG.CustomFunctions.IValue result)
        {
            double[,] doublesValues = EvaluateValues(arguments, result);

            // The Length of an [n,1] array is n, so there is one label per segment row.
            object[,] labels = new object[doublesValues.Length, 1];
            for (int i = 0; i < doublesValues.Length; i++)
            {
                // Zero means the row did not qualify for this sign and total choice, so #N/A
                // leaves it without a label; a nonzero segment such as 3 gets 0.0.
                labels[i, 0] = doublesValues[i, 0] == 0 ? (object)SSG.ValueError.NA : (object)0.0;
            }

            arguments.ClearError();
            result.SetArray(labels);
        }
    }

    class ContributionLabelsPositiveSegments : ContributionLabelsSegmentsBase
    {
        public ContributionLabelsPositiveSegments(string prefix) 
            : base(prefix, "ContributionLabelsPositiveSegments", true, false) { }
    }


    class ContributionLabelsNegativeSegments : ContributionLabelsSegmentsBase
    {
        public ContributionLabelsNegativeSegments(string prefix) 
            : base(prefix, "ContributionLabelsNegativeSegments", false, false) { }
    }

    /// <summary>
    /// Unlike ContributionFixSegments, these subclasses fix the sign in the constructor and never
    /// read argument 6.
    /// </summary>
    class ContributionLabelsFixPositiveSegments : ContributionLabelsSegmentsBase
    {
        public ContributionLabelsFixPositiveSegments(string prefix) 
            : base(prefix, "ContributionLabelsFixPositiveSegments", true, true) { }
    }

    class ContributionLabelsFixNegativeSegments : ContributionLabelsSegmentsBase
    {
        public ContributionLabelsFixNegativeSegments(string prefix) 
            : base(prefix, "ContributionLabelsFixNegativeSegments", false, true) { }
    }
}
