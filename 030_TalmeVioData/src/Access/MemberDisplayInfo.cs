namespace TalmeVio.Data.Access
{
    using System;

    /// <summary>
    /// Bit flags; combine values, e.g. HasChildren | IsDrilled = 3.
    /// </summary>
    [Flags]
    public enum MemberDisplayInfo
    {
        None = 0,
        HasChildren = 0x1,
        IsDrilled = 0x2,
        ParentSameAsPrev = 0x4,
        IsWriteable = 0x8,
        MDX = 0x10,
    }
}
