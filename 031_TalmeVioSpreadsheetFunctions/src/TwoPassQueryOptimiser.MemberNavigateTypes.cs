/*
 * Declares, inside the partial optimiser class, the set of member navigation steps. These cover
 * moving from a member to its parent, siblings, children, descendants, leaves, periods or shifted
 * positions, plus default-member and item access.
 */
using System.Xml.Serialization;

using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.SpreadsheetFunctions.Queries;
using TalmeVio.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.SpreadsheetFunctions
{
    public abstract partial class TwoPassQueryOptimiser : SerialisableObject, IQueryOptimiser, IHierarchyNameFixer
    {
        /// <summary>
        /// Values are numbered implicitly from 0 in declaration order: Members is 0, Item is 18 and
        /// ChildShift is 19. Inserting or reordering entries renumbers every later name, while
        /// appending new names keeps the existing numbers.
        /// </summary>
        public enum MemberNavigateTypes
        {
            Members,
            FirstMember,
            LastMember,
            Parent,
            ParentAtLevel,
            Next,
            Previous,
            Siblings,
            FirstSibling,
            LastSibling,
            Children,
            FirstChild,
            LastChild,
            FirstDescendantAtLevel,
            LastDescendantAtLevel,
            FirstDescendantAtDistance,
            LastDescendantAtDistance,
            DefaultMember,
            Item,
            // Steps the providers' navigators (036, 037) handle; GetMemberNavigateType parses none of them.
            ChildShift, ClosingMember, ClosingPeriod, FirstChildShift, FirstSiblingShift, HierarchyCurrentMember,
            LagParentMember, LagPeriod, LagShift, LastChildShift, LastSiblingShift, LeadLevelMember, LeadParentMember,
            LeadPeriod, LeadShift, LeftShift, LevelEndMember, LevelMemberByOffset, LevelMemberToEndByOffset,
            LevelRootMember, MemberFirstLeaf, MemberFromEnd, MemberFromStart, MemberFromStartAllowNegative,
            MemberLastLeaf, MemberNthChild, MemberNthLeaf, MemberNthNestedChild, MemberSiblingNext,
            MemberSiblingPrevious, MemberSkipSiblings, NLeftShift, NLevelLeftShift, NLevelRightShift, NRightShift,
            NextSiblingMember, OpeningPeriod, ParallelPeriod, PreviousSiblingMember, RightShift, Shift, ShiftDown,
            ShiftUp, SiblingShift, TupleShift
        }
    }
}
