/*
 * Adds a linked member to the member lists of one grid axis and records one insertion object for
 * each place it goes. The member can go beside every position whose chosen dimensions match the
 * linked members, after the last position, or at a fixed index. FindInsertions first calls
 * InitDimensionLocations, which runs only once per resolver. That call picks the axis, maps slice
 * positions to dimension positions and takes the grid's own member lists, so each insert changes
 * the grid directly. Later, GetRemovalMappedPosition turns a removal position into the matching
 * insertion position and caches the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.View.Grids.ExternalMemberResolution
{
    public abstract class LinkedMemberResolver : ExternalMemberResolver
    {
        readonly MemberInfo.MemberTypes m_MemberType;
        readonly ILinkedMember m_LinkedMember;
        /// <summary>
        /// Holds one entry per linked dimension, giving that dimension's index within the axis. It
        /// is null when a fixed or end position names its axis directly.
        /// </summary>
        protected int[] m_SliceToDimensionPosition;
        protected bool[] m_DimUsedInSlice;
        /// <summary>
        /// Inverse of the slice-to-dimension map. Entries for dimensions outside the slice stay 0,
        /// so read m_DimUsedInSlice before trusting a value here.
        /// </summary>
        protected int[] m_DimensionToSlicePosition;
        /// <summary>
        /// Holds one list per axis dimension, outermost first. All the lists are indexed by the
        /// same position, so every insert must touch every list.
        /// </summary>
        protected List<MemberInfoList> m_infos;
        bool DimLocationsInited = false;
        /// <summary>
        /// Caches removal position to insertion position, including -1 when nothing is found.
        /// </summary>
        Dictionary<int, int> m_RemovalMapping;

        public LinkedMemberResolver(MemberInfo.MemberTypes memberType, ILinkedMember linkedMember, int langID)
            : base(linkedMember, langID)
        {
            m_MemberType = memberType;
            m_LinkedMember = linkedMember;
            m_RemovalMapping = new Dictionary<int, int>();
        }


        public ILinkedMember LinkedMember
        {
            get { return m_LinkedMember; }
        }

        internal override void FindInsertions(DataEngine de, Model.Grid grd)
        {
            InitDimensionLocations(de, grd);
            if (!m_IsValid) return;
            m_Insertions = new List<ExternalMemberInsertion>();
            switch (LinkedMember.LinkedMemberType)
            {
                case LinkedMemberType.Member:
                    // The loop bound is read from the outer list on every pass, and that list
                    // grows with each insert, so positions added during the loop are still
                    // visited.
                    MemberInfoList infos = m_infos[0];
                    for (int i = 0; i < infos.Count; i++)
                    {
                        bool Comparison = true;
                        for (int j = 0; j < m_SliceToDimensionPosition.Length; j++)
                        {
                            // m_infos is indexed by axis dimension and LinkedMembers by slice
                            // position. The map translates between them, and only the linked
                            // dimensions are compared.
                            if (m_infos[m_SliceToDimensionPosition[j]][i].UniqueName != this.LinkedMember.LinkedMembers[j])
                            {
                                Comparison = false;
                                break;
                            }
                        }

                        if (Comparison)
                        {
                            int InsertPosition = i;
                            // When inserting after, the code skips following linked members that
                            // also insert after, so later members stack behind earlier ones. It
                            // stops at the first one that inserts before. Example: a match at 4,
                            // an after-type linked member at 5 and a normal member at 6 gives an
                            // insert position of 6.
                            if (!LinkedMember.InsertBefore)
                            {
                                InsertPosition++;
                                while (InsertPosition < infos.Count && infos[InsertPosition].IsLinkedMember)
                                {
                                    if (grd.Report.GetLinkedMember(infos[InsertPosition].UniqueName).InsertBefore)
                                    {
                                        break;
                                    }
                                    InsertPosition++;
                                }
                            }

                            MemberInfo newItemWithTitle, newItem;
                            GetMemberInfos(out newItemWithTitle, out newItem);

                            // The same item goes into every dimension list at the same index to
                            // keep the lists aligned.
                            for (int dimIndex = 0; dimIndex < m_infos.Count; dimIndex++)
                            {
                                MemberInfo itemToInsert = GetMemberInfo(dimIndex, newItemWithTitle, newItem);
                                m_infos[dimIndex].Insert(InsertPosition, itemToInsert);
                            }
                            // Inserting before pushes the matched member from i to i+1. Inserting
                            // after leaves it at i.
                            int pinnedTo = LinkedMember.InsertBefore ? i + 1 : i;
                            m_Insertions.Add(CreateInsertion(pinnedTo, InsertPosition));

                            // Other resolvers are told about the insert so their recorded
                            // positions can shift.
                            OnExternalMemberInserted(Axis, InsertPosition);

                            // Together with the loop increment, this moves past both the new entry
                            // and the matched member, so the same match is not handled twice.
                            i++;
                        }
                    }
                    break;

                case LinkedMemberType.EndPosition:
                    {
                        // On an empty outer list, the pinned position is -1 and the item is simply
                        // appended.
                        int PinnedPosition = m_infos[0].Count - 1;
                        int InsertPosition = PinnedPosition + 1;
                        CreateFixedInsertion(PinnedPosition, InsertPosition);
                        break;
                    }

                case LinkedMemberType.FixedPosition:
                    // A position outside the current list produces no insertion at all.
                    if (LinkedMember.LinkedPosition > -1 && LinkedMember.LinkedPosition < m_infos[0].Count)
                    {
                        int PinnedPosition = LinkedMember.LinkedPosition;
                        // Example: position 3 gives an insert position of 4 when inserting after
                        // and 3 when inserting before. The pinned position stays 3 in both cases.
                        int InsertPosition = LinkedMember.LinkedPosition + (LinkedMember.InsertBefore ? 0 : 1);
                        CreateFixedInsertion(PinnedPosition, InsertPosition);

                    }
                    break;
                default:
                    throw new NotImplementedException();

            }

        }

        void CreateFixedInsertion(int pinnedpos, int insertpos)
        {
            MemberInfo newItemWithTitle, newItem;
            GetMemberInfos(out newItemWithTitle, out newItem);

            // When the insert position equals the list length, the item is appended instead of
            // inserted.
            if (insertpos == m_infos[0].Count)
            {
                for (int dimIndex = 0; dimIndex < m_infos.Count; dimIndex++)
                {
                    MemberInfo itemToInsert = GetMemberInfo(dimIndex, newItemWithTitle, newItem);
                    m_infos[dimIndex].Add(itemToInsert);
                }
            }
            else
            {
                for (int dimIndex = 0; dimIndex < m_infos.Count; dimIndex++)
                {
                    MemberInfo itemToInsert = GetMemberInfo(dimIndex, newItemWithTitle, newItem);
                    m_infos[dimIndex].Insert(insertpos, itemToInsert);
                }
            }
            m_Insertions.Add(CreateInsertion(pinnedpos, insertpos));

            OnExternalMemberInserted(Axis, insertpos);
        }

        private void GetMemberInfos(out MemberInfo newItemWithTitle, out MemberInfo newItem)
        {
            // Two variants are built: one carries the caption and the other has an empty caption.
            // Both use position -1 and no parent.
            newItemWithTitle = new MemberInfo(LinkedMember.UniqueName, LinkedMember.Caption, -1, MemberDisplayInfo.None, null, m_MemberType);
            newItem = new MemberInfo(LinkedMember.UniqueName, "", -1, MemberDisplayInfo.None, null, m_MemberType);
        }
        private MemberInfo GetMemberInfo(int dimIndex, MemberInfo newItemWithTitle, MemberInfo newItem)
        {
            // With three dimensions and only the outer-title flag set, dimension 0 gets the
            // caption and dimensions 1 and 2 get the blank item. If both flags are set and there
            // is more than one dimension, every dimension gets the blank item.
            if ((dimIndex > 0 && OnlyShowTitleOnOuterDimension) || (dimIndex < m_infos.Count - 1 && OnlyShowTitleOnInnerDimension))
            {
                return newItem;
            }
            return newItemWithTitle;
        }

        protected abstract LinkedMemberInsertion CreateInsertion(int pinnedToPosition, int insertPosition);

        protected abstract bool OnlyShowTitleOnInnerDimension
        { get;}

        protected abstract bool OnlyShowTitleOnOuterDimension
        { get;}

        protected void InitDimensionLocations(DataEngine de, Model.Grid grd)
        {
            if (DimLocationsInited) return;
            // The flag is set before validation, so a failed setup is never retried and the
            // resolver stays invalid.
            DimLocationsInited = true;
            if (!TryGetAxis(de, grd, out m_Axis, out m_SliceToDimensionPosition))
            {
                m_IsValid = false;
                return;
            }
            // A null map means a fixed or end position with an explicit axis. In that case neither
            // dimension lookup table is built.
            if (m_SliceToDimensionPosition != null)
            {
                m_DimUsedInSlice = new bool[grd.AxisDimensionCount(m_Axis)];
                for (int i = 0; i < m_DimUsedInSlice.Length; i++)
                {
                    m_DimUsedInSlice[i] = m_SliceToDimensionPosition.Contains(i);
                }
                m_DimensionToSlicePosition = new int[m_DimUsedInSlice.Length];
                for (int i = 0; i < m_SliceToDimensionPosition.Length; i++)
                {
                    // Example: a slice map of [2,0] gives a dimension-to-slice map of [1,0,0].
                    // Dimension 1 is not used in the slice.
                    m_DimensionToSlicePosition[m_SliceToDimensionPosition[i]] = i;
                }
            }
            m_infos = m_Axis == Axes.Columns ? grd.MembersOnColumns : grd.MembersOnRows;

            // Only the number of dimension lists is checked here. An outer list with no positions
            // still counts as valid.
            if (m_infos == null || m_infos.Count == 0)
            {
                m_IsValid = false;
                return;
            }
            m_IsValid = true;
        }

        /// <summary>
        /// Returns the first position at or after StartAt where every dimension matches the
        /// matching entry of Slice. Slice needs at least one entry per dimension list.
        /// </summary>
        protected bool TryFindNextSlice(List<MemberInfoList> infos, string[] Slice, int StartAt, out int FoundAt)
        {
            for (int i = StartAt; i < infos[0].Count; i++)
            {
                bool Match = true;
                for (int j = 0; j < infos.Count; j++)
                {
                    if (infos[j][i].UniqueName != Slice[j])
                    {
                        Match = false;
                        break;
                    }
                }
                if (Match)
                {
                    FoundAt = i;
                    return true;
                }
            }
            FoundAt = -1;
            return false;
        }

        protected bool TryGetAxis(DataEngine de, Model.Grid grd, out Axes axis, out int[] SliceDimensionIndexes)
        {
            // A fixed or end position that names an axis skips the dimension lookups entirely.
            if (LinkedMember.LinkedMemberType == LinkedMemberType.FixedPosition
                || LinkedMember.LinkedMemberType == LinkedMemberType.EndPosition)
            {
                if (LinkedMember.LinkedAxis != Axes.Unused)
                {
                    axis = LinkedMember.LinkedAxis;
                    SliceDimensionIndexes = null;
                    return true;
                }
            }

            Axes? foundAxis = null;
            SliceDimensionIndexes = new int[LinkedMember.LinkedDimensions.Count];
            for (int i = 0; i < LinkedMember.LinkedDimensions.Count; i++)
            {
                string GridDim = LinkedMember.LinkedDimensions[i];
                // An empty dimension name, a dimension not found on rows or columns, or dimensions
                // spread across both axes all make the lookup fail.
                if (string.IsNullOrEmpty(GridDim))
                {
                    axis = Axes.Unused;
                    return false;
                }
                Axes nextDimAxis;
                int indexInAxis;
                grd.FindDimension(GridDim, out nextDimAxis, out indexInAxis);
                switch (nextDimAxis)
                {
                    case Axes.Columns:
                    case Axes.Rows:
                        break;
                    default:
                        axis = Axes.Unused;
                        return false;
                }
                if (foundAxis == null)
                {
                    foundAxis = nextDimAxis;
                }
                else if (foundAxis.Value != nextDimAxis)
                {
                    // mixed axes
                    axis = Axes.Unused;
                    return false;
                }
                // Records the dimension's index within its axis, so the array maps slice position
                // to axis position.
                SliceDimensionIndexes[i] = indexInAxis;
            }
            // A member with no linked dimensions never sets an axis and fails here.
            if (foundAxis == null)
            {
                axis = Axes.Unused;
                return false;
            }
            axis = foundAxis.Value;
            return true;
        }

        protected string[] GetTuple(int pos)
        {
            // Collects the unique name at this position from every dimension, outermost first.
            string[] ret = new string[m_infos.Count];
            for (int i = 0; i < m_infos.Count; i++)
            {
                ret[i] = m_infos[i][pos].UniqueName;
            }

            return ret;
        }

        internal override int GetRemovalMappedPosition(int pos, Model.Grid grd)
        {
            int PositionInUnpivotedGrid;
            if (!m_RemovalMapping.TryGetValue(pos, out PositionInUnpivotedGrid))
            {
                PositionInUnpivotedGrid = CalculateRemovalMappedPosition(pos, grd);
                m_RemovalMapping.Add(pos, PositionInUnpivotedGrid);
            }
            return PositionInUnpivotedGrid;
        }
        private int CalculateRemovalMappedPosition(int pos, Model.Grid grd)
        {
            // Without both removals and insertions there is nothing to map, so the result is -1.
            if (Removals == null || Insertions == null) return -1;
            ExternalMemberRemoval RemovalToFind = Removals.FirstOrDefault(r => r.RemovalPosition == pos);
            if (RemovalToFind == null) return -1;
            ExternalMemberInsertion Insert;
            switch (LinkedMember.LinkedMemberType)
            {
                case LinkedMemberType.Member:
                    Insert = FindMemberInsertion(grd, RemovalToFind);
                    break;
                case LinkedMemberType.EndPosition:
                    Insert = FindEndPositionInsertion(grd, RemovalToFind);
                    break;
                case LinkedMemberType.FixedPosition:
                    Insert = FindFixedPositionInsertion(grd, RemovalToFind);
                    break;
                default: throw new ArgumentException();
            }
            if (Insert == null) return -1;
            return Insert.InsertPosition;
        }

        /// <summary>
        /// FindInsertions creates at most one insertion for end and fixed positions, so the first
        /// insertion is the match whatever the removal.
        /// </summary>
        ExternalMemberInsertion FindEndPositionInsertion(Model.Grid grd, ExternalMemberRemoval rem)
        {
            return Insertions.FirstOrDefault();
        }


        ExternalMemberInsertion FindFixedPositionInsertion(Model.Grid grd, ExternalMemberRemoval rem)
        {
            return Insertions.FirstOrDefault();
        }

        ExternalMemberInsertion FindMemberInsertion(Model.Grid grd, ExternalMemberRemoval rem)
        {
            List<MemberInfoList> mems = (Axis == Axes.Columns ? grd.MembersOnColumns : grd.MembersOnRows);
            // For this removed slice, find the matching insertion slice at this position

            string[] TupleToFind = new string[rem.Tuple.Length];
            // The removal's tuple is copied so that substituting values does not change it.
            rem.Tuple.CopyTo(TupleToFind, 0);
            // In the copied tuple, each linked dimension's value is replaced with the linked
            // member name. Example: a removed tuple [A,X,Q] with a slice map of [1] and a linked
            // member Y becomes [A,Y,Q].
            for (int i = 0; i < TupleToFind.Length; i++)
            {
                int Pos = -1;
                for (int j = 0; j < m_SliceToDimensionPosition.Length; j++)
                {
                    if (m_SliceToDimensionPosition[j] == i)
                    {
                        Pos = j;
                        break;
                    }
                }
                if (Pos > -1)
                {
                    TupleToFind[i] = this.LinkedMember.LinkedMembers[Pos];
                }
            }

            // The chosen insertion is the first one whose pinned position holds exactly that tuple
            // across all dimensions of the grid's current lists.
            return Insertions.FirstOrDefault(ins =>
            {
                LinkedMemberInsertion linkedMemberInsertion = (LinkedMemberInsertion)ins;
                for (int j = 0; j < TupleToFind.Length; j++)
                {
                    if (mems[j][linkedMemberInsertion.PinnedToPosition].UniqueName != TupleToFind[j]) return false;
                }
                return true;
            });
        }

        /// <summary>
        /// An insertion that also tracks the position of the member it belongs beside, so removal
        /// mapping can find it again.
        /// </summary>
        public abstract class LinkedMemberInsertion : ExternalMemberInsertion
        {
            public int PinnedToPosition
            { get; private set; }

            public LinkedMemberInsertion(int insertPosition, int pinnedToPosition)
                : base(insertPosition)
            {
                PinnedToPosition = pinnedToPosition;
            }

            internal override void OtherExternalMemberInserted(int Position)
            {
                base.OtherExternalMemberInserted(Position);
                // Example: a pinned position of 5 becomes 6 when another member is inserted at 5,
                // and stays 5 when one is inserted at 6.
                if (PinnedToPosition >= Position)
                {
                    PinnedToPosition++;
                }
            }

        }
    }
}
