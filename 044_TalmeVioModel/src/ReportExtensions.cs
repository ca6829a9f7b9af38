/*
 * Treats a dimension as advanced when it has several member sets, or one set with any set
 * functions.
 */
namespace TalmeVio.Model
{
    public static class ReportExtensions
    {
        public static bool HasAdvancedSelections(this TalmeVio.Data.ReportDefinition.Dimension dim)
        {
            return dim.MemberSets.Count > 1 || (dim.MemberSets.Count == 1 && dim.MemberSets[0].SetFunctions.Count > 0);
        }
    }
}
