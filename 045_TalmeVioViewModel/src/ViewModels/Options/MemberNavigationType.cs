/*
 * Twelve ways to navigate from a member: by first or last position, parent, siblings, children or
 * level.
 */
namespace TalmeVio.ViewModel.ViewModels.Options
{
    public enum MemberNavigationType
    {
        FirstMember,
        LastMember,
        Members,
        Parent,
        Next,
        Previous,
        FirstSibling,
        LastSibling,
        FirstChild,
        LastChild,
        Children,
        Level
    }
}
