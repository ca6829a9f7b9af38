/*
 * Runs every external member resolver for one grid and merges their results. ResolveAll builds
 * resolvers from the report's client calculated, Pareto and linked micro chart members and from
 * axis subtotals. It then drives them through removal, insertion and post-processing passes over
 * the grid's member lists. The lists on one axis are parallel, one per dimension, so each removal
 * or insertion is applied at the same index in all of them. Insert events are relayed between
 * resolvers so that earlier recorded positions stay correct as later resolvers insert. The merged
 * removal and insertion positions for each axis are then exposed through the Column and Row
 * properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;

namespace TalmeVio.View.Grids.ExternalMemberResolution
{
    public class ExternalMemberResolverCollection
    {
        private List<ExternalMemberResolver> m_Resolvers;
        public List<ExternalMemberResolver> Resolvers { get { return m_Resolvers; } }

        /// <summary>
        /// The sender is skipped so that its own recorded positions are not shifted by its own
        /// insertion.
        /// </summary>
        private void resolver_LinkedMemberInserted(object sender, ExternalMemberResolver.ExternalMemberInsertedEventArgs e)
        {
            ExternalMemberResolver src = (ExternalMemberResolver)sender;
            foreach (ExternalMemberResolver mbr in m_Resolvers)
            {
                if ((object)mbr != (object)src)
                {
                    mbr.OtherExternalMemberInserted(e.Axis, e.Position);
                }
            }
        }

        /// <summary>
        /// Order matters. Removals are gathered and applied before any insertion, so removal
        /// indices refer to the unmodified lists. Insertions then run resolver by resolver, with
        /// events keeping earlier positions current. Positions are collected only after all
        /// insertions, and overflow is trimmed before AfterResolution sees the final lists.
        /// </summary>
        public void ResolveAll(DataEngine de, Worksheet sheet, Grid grd)
        {
            m_Resolvers = new List<ExternalMemberResolver>();

            int langID = sheet.Workbook.LangID;

            // Add all the Linked Members as potential resolvers
            foreach (ILinkedCalculation lm in grd.Report.ClientCalculatedMembers)
            {
                if (lm is ClientCalculatedMember)
                {
                    var res = ClientCalculatedMemberResolver.Create((ClientCalculatedMember)lm, langID);
                    res.ExternalMemberInserted += new EventHandler<ExternalMemberResolver.ExternalMemberInsertedEventArgs>(resolver_LinkedMemberInserted);
                    m_Resolvers.Add(res);
                }
                else if (lm is ClientParetoMember)
                {
                    var res = new ClientParetoMemberResolver((ClientParetoMember)lm, langID);
                    res.ExternalMemberInserted += new EventHandler<ExternalMemberResolver.ExternalMemberInsertedEventArgs>(resolver_LinkedMemberInserted);
                    m_Resolvers.Add(res);
                }
            }
            foreach (MicroChartMemberWithLink LinkedMicroChart in grd.Report.MicroChartLinkedMembers)
            {
                var res = new MicroChartMemberWithLinkResolver(LinkedMicroChart, langID);
                res.ExternalMemberInserted += new EventHandler<ExternalMemberResolver.ExternalMemberInsertedEventArgs>(resolver_LinkedMemberInserted);
                m_Resolvers.Add(res);
            }

            // Subtotals

            CreateSubtotalResolvers(grd, Axes.Columns, langID);
            CreateSubtotalResolvers(grd, Axes.Rows, langID);

            // With no resolvers nothing changes, the Has properties stay false, and no compact
            // layout resolver is created.
            if (m_Resolvers.Count == 0)
            {
                return;
            }

            // Compact Layout Resolver

            if (grd.Layout == MultidimensionalLayouts.List)
            {
                // This resolver is created without an external member and is not subscribed to
                // ExternalMemberInserted. UpdateInsertionPositions therefore skips its member
                // bookkeeping, and no insert event from it reaches the others.
                CompactDisplayResolver compactResolver = new CompactDisplayResolver(null, langID, grd);
                m_Resolvers.Add(compactResolver);
            }

            // Check for Removals

            foreach (var tRes in m_Resolvers)
            {
                tRes.FindRemovals(de, grd);
            }

            RemoveTuples(grd);

            // Check for insertions

            foreach (var tRes in m_Resolvers)
            {
                tRes.FindInsertions(de, grd);
            }

            UpdateInsertionPositions();

            RemoveOverflow(sheet, grd);

            // After Resolution

            foreach (var tRes in m_Resolvers)
            {
                tRes.AfterResolution(de, grd, sheet);
            }
        }

        /// <summary>
        /// Trims each axis so its members fit between the grid's data origin and the sheet's limit.
        /// Only the first list's length is checked because all lists on an axis have the same
        /// length. Example: MaxColumns 10 with origin X 2 allows 8, so lists of 11 each lose their
        /// last 3 entries via RemoveRange(8, 3).
        /// </summary>
        private void RemoveOverflow(Worksheet sheet, Grid grd)
        {
            var dataOrigin = grd.GetDataOrigin();
            int maxThingy; 

            // Column Members
            maxThingy = sheet.MaxColumns - dataOrigin.X;
            if (grd.MembersOnColumns.Count > 0 && grd.MembersOnColumns[0].Count > maxThingy)
            {
                foreach (var colDim in grd.MembersOnColumns)
                {
                    colDim.RemoveRange(maxThingy, colDim.Count - maxThingy);
                }
            }

            // Rows Members
            maxThingy = sheet.MaxRows - dataOrigin.Y;
            if (grd.MembersOnRows.Count > 0 && grd.MembersOnRows[0].Count > maxThingy)
            {
                foreach (var rowDim in grd.MembersOnRows)
                {
                    rowDim.RemoveRange(maxThingy, rowDim.Count - maxThingy);
                }
            }
        }

        /// <summary>
        /// An axis with a single dimension gets only a grand total, and only when that dimension
        /// aggregates in the cube. Otherwise every dimension except the last may get a subtotal
        /// resolver, and ChangeTrigger picks between the plain resolver and the precedent-aware
        /// one. An axis with no dimensions adds nothing, because the loop starts at -2.
        /// </summary>
        private void CreateSubtotalResolvers(Grid grd, Axes axis, int langID)
        {
            var members = grd.Report.Axes[axis].Dimensions;

            if (members.Count == 1)
            {
                Dimension lastDim = members[0];

                // GRAND TOTALS
                // One Dimension only
                if (lastDim.Subtotal.AggregateFunction != AggregateTypes.None
                    && lastDim.Subtotal.CalculationLocation == Subtotal.CalculationLocations.Cube)
                {
                    GrandtotalMemberResolver grandtotal = new GrandtotalMemberResolver(lastDim.Subtotal, langID);
                    grandtotal.ExternalMemberInserted += new EventHandler<ExternalMemberResolver.ExternalMemberInsertedEventArgs>(resolver_LinkedMemberInserted);
                    m_Resolvers.Add(grandtotal);
                }
            }
            else
            {
                // Walking right to left adds the inner dimensions' resolvers first, so they also
                // run FindInsertions first. Outer resolvers then find the inner ClientSubtotal
                // entries already in their lists and count them into their run sizes.
                for (int i = members.Count - 2; i >= 0; i--) // right to left
                {
                    Dimension dimension = members[i];
                    if (dimension.Subtotal.AggregateFunction != AggregateTypes.None)
                    {
                        var resolver = dimension.Subtotal.ChangeTrigger == Subtotal.ChangeTriggers.DimensionAndPrecedents ? new SubtotalMemberResolver(dimension.Subtotal, langID)
                            : new SubtotalMemberResolverWithPrecedents(dimension.Subtotal, langID);

                        resolver.ExternalMemberInserted += new EventHandler<ExternalMemberResolver.ExternalMemberInsertedEventArgs>(resolver_LinkedMemberInserted);
                        m_Resolvers.Add(resolver);
                    }
                }
            }
        }

        /// <summary>
        /// Each is true only after at least one resolver has contributed on that axis; otherwise
        /// the backing dictionary or list stays null.
        /// </summary>
        public bool HasRemovalsOnColumns { get { return ColumnRemovals != null; } }
        public bool HasRemovalsOnRows { get { return RowRemovals != null; } }
        public bool HasInsertsOnColumns { get { return ColumnInserts != null; } }
        public bool HasInsertsOnRows { get { return RowInserts != null; } }

        /// <summary>
        /// Keyed by removal position. When two resolvers remove the same position, the one later in
        /// the resolver list is the one stored.
        /// </summary>
        public Dictionary<int, ExternalMemberResolver> ColumnRemovals { get; private set; }
        public Dictionary<int, ExternalMemberResolver> RowRemovals { get; private set; }

        /// <summary>
        /// Appended resolver by resolver, so entries are grouped by resolver rather than ordered by
        /// position.
        /// </summary>
        public List<int> ColumnInserts { get; private set; }
        public List<int> RowInserts { get; private set; }

        private void RemoveTuples(Grid grd)
        {
            foreach (var res in m_Resolvers)
            {
                if (res.Removals != null && res.Removals.Count > 0)
                {
                    Dictionary<int, ExternalMemberResolver> dic;
                    if (res.Axis == Axes.Columns)
                    {
                        if (ColumnRemovals == null) ColumnRemovals = new Dictionary<int, ExternalMemberResolver>();
                        dic = ColumnRemovals;
                    }
                    else if (res.Axis == Axes.Rows)
                    {
                        if (RowRemovals == null) RowRemovals = new Dictionary<int, ExternalMemberResolver>();
                        dic = RowRemovals;
                    }
                    else dic = null;

                    if (dic != null)
                    {
                        foreach (int index in res.Removals.Select(rem => rem.RemovalPosition))
                        {
                            dic[index] = res;
                        }
                    }
                }
            }

            // do the actual removal
            RemoveTuples(grd.MembersOnColumns, ColumnRemovals);
            RemoveTuples(grd.MembersOnRows, RowRemovals);
        }

        /// <summary>
        /// Applies every removal position to each dimension list of one axis, highest position
        /// first. Example: positions 2 and 5 remove index 5 and then index 2. Removing 2 first
        /// would move the old index 5 to 4 and delete the wrong member.
        /// </summary>
        private void RemoveTuples(List<MemberInfoList> DimensionsMembers, Dictionary<int, ExternalMemberResolver> removals)
        {
            // Removals are in order given.
            // We want to remove backwards though so we do not effect the index of the other removals!

            if (removals == null || removals.Count == 0) return;

            // First remove duplicates, then back through the collection
            foreach (var pos in removals.Keys.Select(rem => rem).Distinct().OrderByDescending(rem => rem))
            {
                foreach (MemberInfoList dimension in DimensionsMembers)
                {
                    dimension.RemoveAt(pos);
                }
            }
        }

        /// <summary>
        /// Runs after all insertions, so the collected positions already include every shift
        /// relayed by insert events. It also writes the result back to each resolver's external
        /// member. That member's found positions are cleared and refilled, and its axis and index
        /// are copied; a resolver without insertions marks its member's axis as Unused.
        /// </summary>
        private void UpdateInsertionPositions()
        {
            foreach (var res in this.Resolvers)
            {
                List<int> inserts;
                if (res.Insertions != null && res.Insertions.Count > 0)
                {
                    if (res.Axis == Axes.Columns)
                    {
                        if (ColumnInserts == null) ColumnInserts = new List<int>();
                        inserts = ColumnInserts;
                    }
                    else if (res.Axis == Axes.Rows)
                    {
                        if (RowInserts == null) RowInserts = new List<int>();
                        inserts = RowInserts;
                    }
                    else inserts = null;
                }
                else inserts = null;

                if (res.ExternalMember != null)
                {
                    res.ExternalMember.FoundAtPositions.Clear();
                    if (inserts != null)
                    {
                        res.ExternalMember.FoundOnAxis = res.Axis;
                        res.ExternalMember.FoundAtIndex = res.FoundAtIndex;

                        foreach (var ins in res.Insertions)
                        {
                            inserts.Add(ins.InsertPosition);
                            res.ExternalMember.FoundAtPositions.Add(ins.InsertPosition);
                        }
                    }
                    else
                    {
                        res.ExternalMember.FoundOnAxis = Axes.Unused;
                    }
                }
            }
        }
    }
}
