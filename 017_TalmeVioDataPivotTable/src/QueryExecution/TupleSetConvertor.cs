/*
 * Builds a report for a tuple set request, starting from the accessor's default report for the
 * connection. The default filters are cleared, and each Where entry becomes a filter dimension
 * holding its members. Each requested hierarchy goes on rows with the distinct members found at
 * its position in the tuples. With no hierarchies, onlyOneCell is set and a dimension is still
 * placed on rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Data.PivotTable.QueryExecution
{
    /// <summary>
    /// Convert a TupleSetInstruction into a Report that can be passed to the QueryExecutor
    /// </summary>
    internal class TupleSetConvertor
    {
        private readonly DataAccessor _accessor;
        private TupleSetInstruction _tsi;

        internal TupleSetConvertor(DataAccessor accessor)
        {
            _accessor = accessor;
        }

        internal Report Convert(Connection conn, TupleSetInstruction tsi, out bool onlyOneCell)
        {
            _tsi = tsi;
            onlyOneCell = false;

            var rep = _accessor.BuildReport(conn);

            // Clear out the default report setup
            while (rep.Axes[Axes.Filters].Dimensions.Count > 0)
            {
                // The index is always 0, so the loop ends only because Move takes the dimension
                // out of the filters list.
                rep.Axes[Axes.Filters].Dimensions[0].Move(Axes.Unused);
            }

            // Put the where clauses into the slicer
            foreach (var item in tsi.Where)
            {
                var dim = rep.FindDimension(item.Key);
                dim.Move(Axes.Filters);
                AddMembers(dim, item.Value);
            }

            // Put the hierarchies onto the row axis
            for (int i = 0; i < _tsi.Hierarchies.Count; i++)
            {
                var dim = rep.FindDimension(_tsi.Hierarchies[i]);
                dim.Move(Axes.Rows);
                // Distinct selects each member once, even when it appears in many tuples.
                var members = _tsi.Tuples.Select(t => t[i]).Distinct();
                AddMembers(dim, members);
            }

            if (rep.Axes[Axes.Rows].Dimensions.Count == 0)
            {
                onlyOneCell = true;
                // With two or more measures selected, the measures dimension isn't moved. A filter
                // dimension with one selection, or an unused dimension with none, goes on rows
                // instead.
                if (rep.MeasuresDimension.MemberSelections.Count >= 2)
                {
                    // Put onto any 1 member dimension, or failing that, any 0 member dimension
                    var dim = rep.Axes[Axes.Filters].Dimensions.FirstOrDefault(d => d.MemberSelections.Count == 1) ??
                        rep.Axes[Axes.Unused].Dimensions.FirstOrDefault(d => d.MemberSelections.Count == 0);
                    if (dim == null)
                    {
                        throw new ArgumentException("Could not find a hierarchy with 0 or 1 selections.");
                    }
                    dim.Move(Axes.Rows);
                }
                else
                {
                    rep.MeasuresDimension.Move(Axes.Rows);
                }
            }

            return rep;
        }

        private void AddMembers(Dimension hier, IEnumerable<string> members)
        {
            foreach (var item in members)
            {
                // Only the unique name is filled in, and each member is added as a plain member
                // selection.
                Member m = new Member();
                m.UniqueName = item;
                hier.MemberSelections.Add(new MemberSelection(m, MemberSelectionType.Member, 0));
            }
        }
    }
}
