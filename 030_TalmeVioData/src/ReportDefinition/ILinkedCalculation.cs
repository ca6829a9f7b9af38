using System.Collections.Generic;

namespace TalmeVio.Data.ReportDefinition
{
    /// <summary>
    /// A calculation computed on the client and placed in the grid next to the members it is linked (pinned) to:
    /// a client calculated member or a Pareto member. LinkedMembers and LinkedDimensions match by index.
    /// </summary>
    public interface ILinkedCalculation : ILinkedMember
    {
        List<string> LinkedMembers { get; }

        List<string> LinkedDimensions { get; }

        int LinkedPosition { get; set; }

        bool InsertBefore { get; }

        LinkedMemberType LinkedMemberType { get; set; }

        Axes LinkedAxis { get; set; }

        Axes FoundOnAxis { get; set; }

        int FoundAtIndex { get; set; }

        List<int> FoundAtPositions { get; }
    }
}
