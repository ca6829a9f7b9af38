namespace TalmeVio.Data.ReportDefinition
{
    /// <summary>
    /// Values are implicit and follow declaration order, so inserting or reordering an entry
    /// changes the number of every later one. Member is zero and therefore the default.
    /// </summary>
    public enum MemberSelectionType
    {
        Member,
        Children,
        FirstChild,
        LastChild,
        Descendants,
        LowestDescendants,
        DescendantsAt,
        NextX,
        PrevX,
        SameLevel,
        Siblings,
        Parent,
        Ancestors,
        FirstSibling,
        LastSibling,
        Ascendants,
        Aggregate,
        DescendantsBetween,
        FirstVisibleAncestorLevel,
        LowestDescendantsAt,
        LowestDescendantAncestorAtDistance,
        Level,
        All,
        Range,
        None,
        Include,
        SessionSet,
        RelativeLevel,
        RelativeLevelRange,
        RangeBetweenLevels,
        PercentThroughLevel,
        NTop,
        NBottom,
        ChildrenToLevel,
        SelfAndChildren,
        Root,
        DescendantsToLevel,
        LeadMember,
        LagMember,
        AsFilter,
        CustomNoDefault,
        DynamicHeader,
        MemberWithFixedRowHeader,
        MemberWithFixedRowHeaderUnit,
        CustomChart,
        Text,
        PlaceholderMember
    }
}
