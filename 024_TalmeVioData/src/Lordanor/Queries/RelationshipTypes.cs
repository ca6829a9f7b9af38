/*
 * Relative member selections, from Self through SelfAndPrevious; no values are set, so Self is 0
 * and the default, and reordering changes every integer.
 */
namespace TalmeVio.Data.Lordanor.Queries
{
    public enum RelationshipTypes
    {
        Self,
        Children,
        SelfAndChildren,
        Descendants,
        SelfAndDescendants,
        LeafDescendants,
        FirstChild,
        LastChild,
        SameLevel,
        Siblings,
        Parent,
        Ancestors,
        FirstSibling,
        LastSibling,
        Next,
        SelfAndNext,
        Previous,
        SelfAndPrevious
    } 
}
