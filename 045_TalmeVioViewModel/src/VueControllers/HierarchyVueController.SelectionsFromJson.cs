/*
 * Applies a dynamic JSON description of a dimension onto an existing Dimension, replacing its
 * member selections and flags in place. Member selections are converted entry by entry and nulls
 * are dropped. The hierarchize flag decides whether all of the dimension's set functions sit
 * wrapped inside one Reverse Sorting or at top level.
 */
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Core;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Extensions;
using TalmeVio.Model;
using TalmeVio.Resources;

namespace TalmeVio.ViewModel.VueControllers
{
    public partial class HierarchyVueController : VueController
    {
        public void SetHierarchyFromJson(Workbook book, Connection conn, Report report, dynamic dim, Dimension h)
        {
            var memberSelections = GetMemberSelectionsFromJson(book, conn, report, dim.memberSelections, h);
            h.MemberSelections.Clear();
            h.MemberSelections.AddRange(memberSelections);
            h.DrillHierarchyReversed = (bool)(dim.drillHierarchyReversed);

            // Only the first Reverse Sorting at top level counts; deeper or later ones are left
            // alone.
            Sorting existingReversedHierarchy = h.SetFunctions.OfType<Sorting>().FirstOrDefault(s => s.Type == TalmeVio.Data.ReportDefinition.SortingType.Reverse);

            if((bool)dim.hierarchize)
            {
                if(existingReversedHierarchy == null)
                {
                    var newSorting = new TalmeVio.Data.ReportDefinition.Sorting() { Type = TalmeVio.Data.ReportDefinition.SortingType.Reverse };
                    // The current functions become children of the wrapper, so afterwards it is
                    // the only top-level entry.
                    newSorting.SetFunctions.AddRange(h.SetFunctions);
                    h.SetFunctions.Clear();
                    h.SetFunctions.Add(newSorting);
                }
            }
            else
            {
                if(existingReversedHierarchy != null)
                {
                    h.SetFunctions.Remove(existingReversedHierarchy);
                    // The unwrapped children are appended, so they land after any other top-level
                    // functions rather than at the wrapper's old position.
                    h.SetFunctions.AddRange(existingReversedHierarchy.SetFunctions);
                }
            }

            // JSON stores "hidden", so the value is negated.
            h.Visible = !(bool)(dim.hidden);
            h.AggregateFunction = Enum.ParseEnum<AggregateTypes>((string)dim.aggregatefunction);
        }

        public List<TalmeVio.Data.ReportDefinition.MemberSelection> GetMemberSelectionsFromJson(Workbook book, Connection conn, Report report, dynamic memberSelections, Dimension h)
        {
            var newMemberSelections = new List<MemberSelection>();
            foreach (var ms in memberSelections)
            {
                var memberSelection = GetMemberSelectionFromJson(ms, book, conn, report, h);
                // Null results are skipped, so the returned list can be shorter than the input.
                if (memberSelection != null)
                    newMemberSelections.Add(memberSelection);
            }

            return newMemberSelections;
        }
    }
}
