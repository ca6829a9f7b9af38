/*
 * Bit flags for how a member is shown or handled; each value is a distinct power of two, so they
 * combine with bitwise OR.
 */
namespace TalmeVio.Data.Access
{
    using System;

    [Flags]
    public enum MemberDisplayInfo
    {
        None = 0,
        HasChildren = 0x1,
        IsDrilled = 0x2,
        ParentSameAsPrev = 0x4,
        IsWriteable = 0x8,
        MDX = 0x10,
        IsLeaf = 0x20,
        Attribute = 0x40,
        NotDeletable = 0x80,
        SameEntityDifferentProperties = 0x100,
        Relevant = 0x200,
    }
}
