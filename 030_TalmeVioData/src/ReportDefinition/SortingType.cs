/*
 * Sort choices for members; None is zero, so an unset field means None.
 */
namespace TalmeVio.Data.ReportDefinition
{
    public enum SortingType
    {
        None,
        Caption,
        MemberKey,
        Value,
        Hierarchize,
        Reverse,
        Property,
        RetainHierarchiesWithSlice
    }
}
