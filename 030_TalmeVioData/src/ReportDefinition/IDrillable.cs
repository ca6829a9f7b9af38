using System.Xml.Schema;

namespace TalmeVio.Data.ReportDefinition
{
  /// <summary>
  ///   Raw Save/Load functionality of items in a report.
  ///   Interface for object that contain drill downs
  /// </summary>
  public interface IDrillable
  {
    /// <summary>
    ///   Gets the drill members.
    /// </summary>
    /// <value>The drill members.</value>
    DrilledMemberCollection DrilledMembers { get; }

    /// <summary>
    ///   Gets the drill members asym.
    /// </summary>
    /// <value>The drill members asym.</value>
    DrilledMemberAsymmetricCollection DrilledMembersAsym { get; }

    /// <summary>
    ///   Gets the drill and replace members.
    /// </summary>
    /// <value>The drill and replace members.</value>
    MemberSet DrillAndReplaceMembers { get; }

    /// <summary>
    /// If this is true,
    /// Drill Members will occur before set functions are applied, to the previous result
    /// Otherwise, it will be replacing the item
    /// Can affect the output when using subselects
    /// </summary>
    bool DrillMembersBeforeApplyingSetFunctions { get; set; }

    /// <summary>
    /// When drilling down the values will normally appear in the order of hierarchy
    /// If this item is set to True the hierarchize call will be flipped
    /// Hierarchize(member1, member2) becomes Hierarchize(member2, member1)
    /// </summary>
    bool DrillHierarchyReversed { get; set; }

    /// <summary>
    /// Removes recorded drills. Drills are kept in three places, one for each drill style:
    /// DrilledMembers, DrilledMembersAsym and DrillAndReplaceMembers. The DrillMember overload is
    /// chosen by the argument type, symmetric or asymmetric. DrillMembersBeforeApplyingSetFunctions
    /// and DrillHierarchyReversed are settings, not drills.
    /// </summary>
    void ClearDrills();

    /// <summary>Drills the member.
    /// </summary>
    /// <param name="MemToDrill">The mem to drill.</param>
    void DrillMember(DrilledMember MemToDrill);

    /// <summary>
    ///   Drills the member asym.
    /// </summary>
    /// <param name="MemToDrill">The mem to drill.</param>
    void DrillMember(DrilledMemberAsymmetric MemToDrill);
  }
}
