/*
 * Drill behaviours with implicit values, so Expand is zero and the default.
 */
namespace TalmeVio.Data.ReportDefinition
{
    public enum DrillModes
    {
        Expand,
        Replace,
        Asymmetric,
        Into,
        DownReturnParentMembers,
        NoDrill
    }
}
