namespace TalmeVio.Data.ReportDefinition
{
    /// <summary>
    /// Member is zero, so an unset field links to a specific member.
    /// </summary>
    public enum LinkedMemberType
    {
        Member, // linked to a specific member
        EndPosition, // linked to first or last position on an axis
        FixedPosition, // linked to a specific position on an axis
        OnlyLinkedMembers,
        OnlyCalculation,
        LinkedMembersAndCalc,
        None,
        Maximum // linked to the member after which a chart leaves a gap (SmallMultipleChartJsonRenderer spacers)
    }
}
