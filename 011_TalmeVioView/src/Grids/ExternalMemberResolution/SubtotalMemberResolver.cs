/*
 * Inserts subtotal members into the member lists of one axis, after each run of repeated members
 * in the subtotalled dimension and once more at the end. A run ends where IsMemberSameAsLast
 * reports a change, and subclasses can override it and the BeforeCheckCells hook to tighten that
 * rule. Each insertion puts a titled total into the subtotalled dimension's list and a
 * blank-captioned one into every other list at the same index. It then records the run length and
 * raises ExternalMemberInserted so other resolvers shift. CreateMemberInfos and
 * GetHierarchyUniqueNameFromSubtotal share one name suffix, so a total's unique name leads back to
 * its dimension.
 */
using System;
using TalmeVio.Collections;
using TalmeVio.Data.ReportDefinition;
using System.Collections.Generic;
using TalmeVio.Data;
using TalmeVio.Model;
using TalmeVio.Data.Access;

namespace TalmeVio.View.Grids.ExternalMemberResolution
{
    public class SubtotalMemberResolver : TotalBaseMemberResolver
    {
        protected Subtotal m_Subtotal;
        protected int m_DimIndex;
        protected List<MemberInfoList> m_AxisMembers;

        public SubtotalMemberResolver(Subtotal subtotal, int langID) : base(subtotal, subtotal.AggregateFunction, langID)
        {
            m_Subtotal = subtotal;
        }

        #region Resolution (end product)

        public class SubtotalMemberInsertion : TotalBaseMemberInsertion
        {
            public SubtotalMemberInsertion(int insertPosition, int size) : base(insertPosition, size) { }
        }

        #endregion

        internal override void FindInsertions(DataEngine de, Grid grd)
        {
            // A missing aggregate, a client-side calculation or the List layout produces no
            // insertions here.
            if ((m_Subtotal.AggregateFunction == AggregateTypes.None)
                || (m_Subtotal.CalculationLocation == Subtotal.CalculationLocations.Client)
                || (grd.Layout == MultidimensionalLayouts.List))
            {
                m_IsValid = false;
                return;
            }

            DimensionCollection dims = m_Subtotal.Dimension.Dimensions;
            Axis axis = dims.Axis;
            m_DimIndex = dims.IndexOf(m_Subtotal.Dimension);

            m_Axis = axis.ID;
            m_FoundAtIndex = m_DimIndex;
            switch (axis.ID)
            {
                case Axes.Columns:
                    m_AxisMembers = grd.MembersOnColumns;
                    break;
                case Axes.Rows:
                    m_AxisMembers = grd.MembersOnRows;
                    break;
                default:
                    m_AxisMembers = null;
                    break;
            }

            // The innermost dimension is never subtotalled; its index equals dims.Count - 1.
            m_IsValid = (m_AxisMembers != null && m_AxisMembers.Count > 0 && m_DimIndex != -1 && m_DimIndex != dims.Count - 1);
            if (!m_IsValid) return;

            if (m_AxisMembers == null) return;
            MemberInfoList SubtotalMemberInfos = m_AxisMembers[m_DimIndex];
            m_IsValid = ((SubtotalMemberInfos != null) && (SubtotalMemberInfos.Count > 0));
            if (!m_IsValid) return;

            m_Insertions = new List<ExternalMemberInsertion>();

            // The first run starts at the first member, so that member's name and caption label
            // the first total.
            string lastFieldUn = SubtotalMemberInfos[0].UniqueName;
            string LastCaption = SubtotalMemberInfos[0].Caption;
            int insertAt;
            int size = 0;

            BeforeCheckCells();

            for (int cell = 0; cell < SubtotalMemberInfos.Count; cell++)
            {
                MemberInfo info = SubtotalMemberInfos[cell];
                // Example with names A, A, B, where a change is reported only at B. Cells 0 and 1
                // extend the run to size 2, and at cell 2 a total is inserted before B, giving A,
                // A, total, B.
                if (info.MemberType == MemberInfo.MemberTypes.ClientSubtotal || IsMemberSameAsLast(lastFieldUn, info, cell))
                {
                    // ignore internal totals
                    size++;
                }
                else
                {
                    // The new total goes in front of the member that starts the next run, so it
                    // closes the previous run.
                    insertAt = cell;

                    // Add All Members

                    MemberInfo totOn;
                    MemberInfo totOff;

                    CreateMemberInfos(m_Subtotal, LastCaption, m_Subtotal.AggregateFunction, out totOn, out totOff);

                    for (int d = 0; d < m_AxisMembers.Count; d++)
                    {
                        // Add on
                        MemberInfo add = (d == m_DimIndex) ? totOn : totOff;
                        m_AxisMembers[d].Insert(insertAt, add);
                    }
                    // size is the length of the run just closed, including any ClientSubtotal
                    // entries counted inside it.
                    m_Insertions.Add(new SubtotalMemberInsertion(insertAt, size));
                    OnExternalMemberInserted(Axis, insertAt);

                    lastFieldUn = info.UniqueName;
                    LastCaption = info.Caption;

                    // The member that was at this index now starts the new run and counts as its
                    // first entry.
                    size = 1;

                    // coz we added one
                    cell++;
                }
            }
            // The list has grown with each insertion, so Count now points past its last entry, and
            // the final run always gets a trailing total. Continuing the example: A, A, total, B,
            // total, with insertions (2, 2) and (4, 1).
            insertAt = SubtotalMemberInfos.Count;

            // Add All Members

            MemberInfo al;
            MemberInfo total;

            CreateMemberInfos(m_Subtotal, LastCaption, m_Subtotal.AggregateFunction, out al, out total);

            for (int d = 0; d < m_AxisMembers.Count; d++)
            {
                // Add on
                MemberInfo add = (d == m_DimIndex) ? al : total;
                m_AxisMembers[d].Add(add);
            }
            m_Insertions.Add(new SubtotalMemberInsertion(insertAt, size));
            OnExternalMemberInserted(Axis, insertAt);
        }

        protected virtual void BeforeCheckCells() { }

        /// <summary>
        /// A change is reported only when the member has type Null and its unique name differs from
        /// the run's. Every member of any other type continues the current run.
        /// </summary>
        protected virtual bool IsMemberSameAsLast(string LastUn, MemberInfo info, int cell)
        {
            return (info.MemberType != MemberInfo.MemberTypes.Null) ||
                (info.UniqueName == LastUn && info.MemberType == MemberInfo.MemberTypes.Null);
        }

        /// <summary>
        /// Used both by the unique names built below and by the stripping in
        /// GetHierarchyUniqueNameFromSubtotal, so a change here affects both.
        /// </summary>
        private const string suffix = ":SubTotal";
        private const int level = -1;
        private const int dispInfo = 0;

        /// <summary>
        /// Both infos share the unique name (dimension name plus suffix), level -1 and type
        /// ClientSubtotal. Only newItemWithTitle carries a caption: the given caption, a space and
        /// the function description.
        /// </summary>
        protected void CreateMemberInfos(Subtotal subtotal, string Caption, AggregateTypes aggType, out MemberInfo newItemWithTitle,
            out MemberInfo newItem)
        {
            newItemWithTitle = new MemberInfo(subtotal.Dimension.UniqueName + SubtotalMemberResolver.suffix, Caption + " " + GetFunctionDescription(aggType), level, (MemberDisplayInfo)SubtotalMemberResolver.dispInfo, null, MemberInfo.MemberTypes.ClientSubtotal);
            newItem = new MemberInfo(subtotal.Dimension.UniqueName + SubtotalMemberResolver.suffix, "", level, (MemberDisplayInfo)SubtotalMemberResolver.dispInfo, null, MemberInfo.MemberTypes.ClientSubtotal);
        }

        /// <summary>
        /// Drops the suffix's length from the end without checking that the suffix is there.
        /// "[Region]:SubTotal" gives "[Region]", and a string shorter than the suffix makes
        /// Substring throw ArgumentOutOfRangeException.
        /// </summary>
        internal static string GetHierarchyUniqueNameFromSubtotal(string uniqueName)
        {
            return uniqueName.Substring(0, uniqueName.Length - SubtotalMemberResolver.suffix.Length);
        }
    }
}
