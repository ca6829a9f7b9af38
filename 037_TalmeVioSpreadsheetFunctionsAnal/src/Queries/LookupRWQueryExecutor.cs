namespace TalmeVio.SpreadsheetFunctions.AnalysisServices.Queries
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using TalmeVio.Collections;
    using TalmeVio.Data;
    using TalmeVio.Data.Access;
    using TalmeVio.Data.AnalysisServices;
    using TalmeVio.Data.Cache;
    using TalmeVio.Data.ReportDefinition;
    using TalmeVio.Model;
    using TalmeVio.SpreadsheetFunctions.Queries;

    /// <summary>
    /// Represents a query to execute that returns Lookup data - a one-dimensional set of values cross two dimensions of the cube, which may be edited
    /// </summary>
    internal class LookupRWQueryExecutor : LookupQueryExecutor
    {
        /// <summary>
        /// Kept as the derived type so the writeback members (Hierarchies, Tuples, CellRefs,
        /// MeasureGroup) can be reached without casting the base query.
        /// </summary>
        private readonly LookupRWQuery m_lrwq; // Query definition

        /// <summary>
        /// Set once per batch by CheckHighlightData; while false, no leaf tracking is done and
        /// every cell in the batch is reported as not a leaf.
        /// </summary>
        private bool m_CommonMembersAreWriteable = false;
        private List<WritableParentChildMember> m_ParentChildMembers;
        /// <summary>
        /// Indexed by tuple position within the current batch. A value of -1 marks a cell the
        /// server reported as not updatable; it can never equal the hierarchy count afterwards.
        /// </summary>
        private List<int> m_LeafCounts; // Accumulated number of leaves per cell result
        /// <summary>
        /// A cell is a writable leaf only when its leaf count equals this, meaning every iterated
        /// hierarchy contributed a leaf member.
        /// </summary>
        private int m_ColumnHierCount; // Count of hierarchies iterated in the column formula
        /// <summary>
        /// Holds one entry per non-common hierarchy, in hierarchy order, so it is indexed by the
        /// axis DimensionIndex in OnAxes.
        /// </summary>
        private List<int> m_ColumnHierLevelCounts; // Number of levels in each Column Hierarchy
        private List<bool> m_ColumnHierIsParentChild; // Whether each Column Hierarchy is parent/child
        /// <summary>
        /// Supplied by the caller and written in OnEnd, keyed by cell reference; it has to be
        /// assigned before OnEnd runs.
        /// </summary>
        private Dictionary<string, bool> m_leafresults;
        /// <summary>
        /// Held only between GetHierarchyInfo and OnEnd so parent/child members can be looked up
        /// after the read; OnEnd clears it.
        /// </summary>
        private DataEngine m_de;
        private Connection m_conn;
        private int m_CurrentTupleIndex;

        /// <summary>
        /// Constructor. Nominates the Query to execute
        /// </summary>
        /// <param name="wb">The Workbook this request has come from</param>
        /// <param name="lrwq">The lookup query to execute</param>
        internal LookupRWQueryExecutor(Workbook wb, LookupRWQuery lrwq) : base(wb, lrwq)
        {
            m_lrwq = lrwq;
        }

        /// <summary>
        /// Returns the underlying LookupQueryRW
        /// </summary>
        internal LookupRWQuery LookupRWQuery => m_lrwq;

        #region LeafResults

        /// <summary>
        /// Records the results for each cell in this request
        /// </summary>
        public Dictionary<string, bool> LeafResults
        {
            get { return m_leafresults; }
            set { m_leafresults = value; }
        }

        #endregion

        #region CommonMembers Are Writeable

        /// <summary>
        /// True only when every common member, and the default member of every unused dimension, is
        /// writable in the measure group.
        /// </summary>
        private bool CheckDataAreLeaves
        {
            get { return m_CommonMembersAreWriteable; }
        }

        #endregion

        #region Overrides from Base Classes

        /// <summary>
        /// Check whether the common member is writeable
        /// </summary>
        /// <param name="de">The dataengine to use</param>
        /// <param name="conn">The connection to use</param>
        /// <param name="CommonMembers">Which hierarchies have a member common to all tuples</param>
        protected override void Initialise(DataEngine de, Connection conn, bool[] CommonMembers)
        {
            // Writability has to be known before the dimension and cell properties are written,
            // because both depend on CheckDataAreLeaves.
            Report Rep =  de.BuildReport(conn, false); // Don't autoexpand dimensions - all IsLeaf results produced by the formula have to be explicitly indicated and so we know the levels of the reported tuple, thereby obviating the need for auto-expansion
            
            CheckHighlightData(de, Rep, CommonMembers);
            if (CheckDataAreLeaves)
            {
                // The level counts are needed only to classify leaves, so they are skipped when
                // the cell cannot be written anyway.
                GetHierarchyInfo(de, Rep, CommonMembers);
            }
        }

        /// <summary>
        /// In addition to the standard dimension properties, writes the level number property when needed, and thereby identifies whether a result in a two-pass process is a leaf.
        /// </summary>
        /// <param name="de">The dataengine to use</param>
        /// <param name="conn">The connection to use</param>
        /// <param name="sb"></param>
        /// <param name="CommonMembers"></param>
        protected override void WriteDimensionProperties(DataEngine de, Connection conn, StringBuilder sb, bool[] CommonMembers)
        {
            // The two properties are always written in the order LEVEL_NUMBER, MEMBER_TYPE,
            // because OnAxes reads them as Properties[0] and Properties[1].
            if (CheckDataAreLeaves)
            {
                ServerTypes ServerType = de.GetServerType(conn);
                // These server types take one unqualified property list for the whole axis. The
                // default branch instead qualifies the properties per non-common hierarchy.
                if (ServerType == ServerTypes.Essbase || ServerType == ServerTypes.AS2008)
                    sb.Append(" Dimension Properties [LEVEL_NUMBER], [MEMBER_TYPE]");
                else if (ServerType == ServerTypes.EssbaseRest)
                    sb.Append(" Dimension Properties LEVEL_NUMBER, MEMBER_TYPE"); // In case this property isn't provided by default we supply it here
                else
                {
                    string Separ = " Dimension Properties ";
                    for (int i = 0; i < LookupRWQuery.Hierarchies.Length; i++)
                    {
                        // Common members are not on axis 0, so they get no properties; this keeps
                        // the property order matching the axis dimensions.
                        if (!CommonMembers[i])
                        {
                            string Hier = DataAccessorBase.FixHierarchyNameInternal(LookupRWQuery.Hierarchies[i]);
                            sb.Append(Separ + Hier + ".[LEVEL_NUMBER], " + Hier + ".[MEMBER_TYPE]");
                            Separ = ", ";
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For each iterated Hierarchy, gets the number of levels in the Hierarchy (remembering to convert a null result to a zero)
        /// </summary>
        /// <param name="de">The dataengine to use</param>
        /// <param name="rep">The report to use</param>
        /// <param name="CommonMembers"></param>
        private void GetHierarchyInfo(DataEngine de, Report rep, bool[] CommonMembers)
        {
            m_de = de;
            m_conn = rep.Connection;
            m_ColumnHierCount = 0;
            m_ParentChildMembers = new List<WritableParentChildMember>();
            m_LeafCounts = new List<int>();
            m_ColumnHierLevelCounts = new List<int>();
            m_ColumnHierIsParentChild = new List<bool>();
            for (int i = 0; i < LookupRWQuery.Hierarchies.Length; i++)
            {
                if (!CommonMembers[i])
                {
                    m_ColumnHierCount++;
                    string Hier = DataAccessorBase.FixHierarchyNameInternal(LookupRWQuery.Hierarchies[i]);
                    Dimension PivotDim = rep.FindDimension(repDim => repDim.UniqueName.Equals(Hier, StringComparison.InvariantCultureIgnoreCase));
                    // The count is 1-based. For example, 3 levels means the leaf level number is
                    // 2.
                    m_ColumnHierLevelCounts.Add(Convert.ToInt32(de.GetHierProp(rep.Connection, Hier, "XL3_LEVEL_COUNT")));
                    // Assumes every non-common hierarchy appears as a report dimension; if
                    // FindDimension finds none, this line throws.
                    m_ColumnHierIsParentChild.Add(PivotDim.IsParentChild);
                }
            }
        }

        /// <summary>
        /// Checks the data value is updatable. This isn't very efficient - we have to check all common hierarchies, including whether the measure has two dimensions too.
        /// </summary>
        /// <param name="de"></param>
        /// <param name="rep"></param>
        /// <param name="CommonMembers"></param>
        private void CheckHighlightData(DataEngine de, Report rep, bool[] CommonMembers)
        {
            m_CommonMembersAreWriteable = CommonMembersAreWriteable(de, rep, CommonMembers);
        }

        /// <summary>
        /// Is each common member, that is a member in the axis definitions, writeable?
        /// </summary>
        /// <param name="de">The dataengine to use</param>
        /// <param name="rep">The report to check</param>
        /// <param name="CommonMembers"></param>
        /// <returns></returns>
        private bool CommonMembersAreWriteable(DataEngine de, Report rep, bool[] CommonMembers)
        {
            // Check which items are members of the axes
            for (int i = 0; i < LookupRWQuery.Hierarchies.Length; i++)
            {
                // Only members shared by all tuples are checked here. Varying members are judged
                // per cell through UPDATEABLE and the leaf counts.
                if (CommonMembers[i])
                {
                    try
                    {
                        string HierName = DataAccessorBase.FixHierarchyNameInternal(LookupRWQuery.Hierarchies[i]);
                        if (de.GetHierOrigin(rep.Connection, HierName).IsAttributeHierarchy && de.GetDimHiers(rep.Connection, de.GetHierProp(rep.Connection, HierName, "DIMENSION_UNIQUE_NAME")).Count != 1)
                            continue; // An attribute hierarchy whose dimension has other hierarchies as well is not checked here
                        // The common member is read from the first tuple of this batch, which is
                        // valid because it is the same in every tuple.
                        if (!de.IsMemberWriteable(rep.Connection, de.FixMemberName(rep.Connection, LookupRWQuery.Tuples[StartIndex][i], HierName), LookupRWQuery.MeasureGroup))
                            return false;
                    }
                    catch (MetadataException)
                    {
                        // Metadata that cannot be resolved counts as not writable, so writeback is
                        // turned off instead of failing the query.
                        return false;
                    }
                }
            }
            // Check which dimensions do not have members explicitly defined in the axes
            foreach (Dimension dim in rep.Axes[Axes.Filters].Dimensions)
            {
                // A dimension not named in the formula is sliced by its default member, so that
                // member has to be writable too.
                if (!HierarchyUsed(dim.UniqueName) && !dim.IsAttribute)
                    if (!de.IsMemberWriteable(rep.Connection, dim.DefaultMember, LookupRWQuery.MeasureGroup))
                        return false;
            }
            return true;
        }

        /// <summary>
        /// Is the specified dimension (as a unique name) used in defining the hierarchy?
        /// </summary>
        /// <param name="DimUn">The dimension to check for</param>
        /// <returns>True or False</returns>
        private bool HierarchyUsed(string DimUn)
        {
            foreach (string Hier in LookupRWQuery.Hierarchies)
            {
                if (DataAccessorBase.FixHierarchyNameInternal(Hier).Equals(DimUn, StringComparison.InvariantCultureIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Writes the cell property that identifies whether the cell is updateable
        /// </summary>
        /// <param name="de">The dataengine to use</param>
        /// <param name="conn">The connection to use</param>
        /// <param name="sb">sb</param>
        /// <see cref="Report.CellProperties"/>
        protected override bool WriteCellProperties(DataEngine de, Connection conn, StringBuilder sb)
        {
            if (base.WriteCellProperties(de, conn, sb))
            {
                if (CheckDataAreLeaves)
                    sb.Append(", UPDATEABLE"); /* This must be the last property */
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Indicates that only the measure values and the additional properties are required, not the axes information
        /// </summary>
        public override bool ReadAxes => CheckDataAreLeaves;

        #endregion

        #region Implementation of RowsetReaderHandler

        public override void OnBeforeAxes()
        {
            // Moves to -1 so that the first DimensionIndex 0 brings it to 0.
            m_CurrentTupleIndex = -1;
        }

        /// <summary>
        /// Records the level number, and the updateable leaf setting for each hierarchy member
        /// </summary>
        /// <param name="Axis"></param>
        /// <param name="DimensionIndex"></param>
        /// <param name="UniqueName"></param>
        /// <param name="Caption"></param>
        /// <param name="LevelName"></param>
        /// <param name="LevelNumber"></param>
        /// <param name="DisplayInfo"></param>
        /// <param name="Properties"></param>
        public override void OnAxes(int Axis, int DimensionIndex, string UniqueName, string Caption, string LevelName, int LevelNumber, MemberDisplayInfo DisplayInfo, PropertyCollection Properties)
        {
            // Only the column axis carries the tuples; other axes and disabled leaf checking are
            // ignored.
            if (!CheckDataAreLeaves || Axis != 0) return;

            // Dimension 0 starts a new tuple. The list grows on demand, so its length ends up
            // equal to the number of tuples seen.
            if (DimensionIndex == 0)  // Rows or Pages or Another Axis - we are only interested in the row or page results, not in (e.g. measure) headers
            {
                m_CurrentTupleIndex++;
                while (m_LeafCounts.Count <= m_CurrentTupleIndex)
                    m_LeafCounts.Add(0);
            }

            int MemberLevelNumber = LevelNumber; // Caption level number
            int MemberType = 1; // Default to Regular
            // If the requested properties are missing, this falls back to the caption level number
            // and treats the member as regular.
            if (Properties != null && Properties.Count >= 2)
            {
                MemberLevelNumber = Convert.ToInt32(Properties[0]); // Actual level number
                MemberType = Convert.ToInt32(Properties[1]);
            }

            // MEMBER_TYPE 4 is skipped and adds nothing. A tuple that has one can never reach the
            // full leaf count.
            if (MemberType != 4) // Skip formula members
            {
                // Note: The level numbers are zero based, i.e. 0 is the top level of the hierarchy
                if (MemberLevelNumber == m_ColumnHierLevelCounts[DimensionIndex] - 1) // Only check the actual leaf level - as otherwise parent/child and ragged hierarchies will overflow this
                    m_LeafCounts[m_CurrentTupleIndex]++;
                else // When it's parent/child - store the member names, so they can be checked for being leaves afterwards
                {
                    // A parent/child member above the deepest level may still have no children, so
                    // it is checked in OnEnd. Non-parent/child members above the leaf level never
                    // count.
                    if (m_ColumnHierIsParentChild[DimensionIndex])
                        m_ParentChildMembers.Add(new WritableParentChildMember(m_CurrentTupleIndex, UniqueName));
                }
            }
        }

        public override void OnCell(int CellIndex, Nullable<double> Value, string FormatString, OrderedDictionary<string, string> Properties)
        {
            base.OnCell(CellIndex, Value, FormatString, Properties);
            CheckUpdateable(CellIndex, Properties);
        }

        public override void OnCell(int CellIndex, string Text, OrderedDictionary<string, string> Properties)
        {
            base.OnCell(CellIndex, Text, Properties);
            CheckUpdateable(CellIndex, Properties);
        }

        public override void OnCell(int CellIndex, long ErrorNumber, string ErrorDescription, OrderedDictionary<string, string> Properties)
        {
            base.OnCell(CellIndex, ErrorNumber, ErrorDescription, Properties);
            CheckUpdateable(CellIndex, Properties);
        }

        private void CheckUpdateable(int CellIndex, OrderedDictionary<string, string> Properties)
        {
            if (CheckDataAreLeaves)
            {
                string UpdateableValue;
                // A missing or non-updatable UPDATEABLE value overrides any leaf count, including
                // increments made later in OnEnd, because -1 plus the added leaves stays below the
                // hierarchy count.
                if (Properties == null || !Properties.TryGetValue("UPDATEABLE", out UpdateableValue) || !TalmeVio.Data.Properties.CellProperties.UpdateableValues.Updatable(UpdateableValue))
                    if (CellIndex < m_LeafCounts.Count) // It should be for this series - trap in case Essbase or Hyperion interpret the Ordinal for this property incorrectly, and then the results are returned for another series instead - error otherwise if parent of an empty value returned (which it is in tabular).
                        m_LeafCounts[CellIndex] = -1; // Identifies the result cannot be updated
                }
        }

        /// <summary>
        /// Fixes the decisions on the finalisation of the leaf results from the parent/child members captured
        /// </summary>
        public override void OnEnd()
        {
            // Parent/child checks are delayed to here so the per-member metadata lookups happen
            // after the reader has finished.
            if (CheckDataAreLeaves)
            {
                // Now go through the parent/child members we found, and work out if they are leaf results, and assign back to the leaf result summary array
                foreach (WritableParentChildMember Member in m_ParentChildMembers)
                {
                    // A member with no children is a leaf even if it is not at the deepest level.
                    if (!AccessorBase.SchemaStringToBool(m_de.GetMemberProp(m_conn, Member.UniqueName, "XL3_HAS_CHILDREN")))
                        m_LeafCounts[Member.Position]++;
                }
                for (int i = 0; i < m_LeafCounts.Count; i++)
                    m_leafresults[LookupRWQuery.CellRefs[StartIndex + i]] = m_LeafCounts[i] == m_ColumnHierCount;
            }
            else
            {
                // With leaf checking off, OnAxes never runs, so the batch size comes from
                // TupleCount instead of the leaf counts.
                for (int i = 0; i < this.TupleCount; i++)
                    m_leafresults[LookupRWQuery.CellRefs[StartIndex + i]] = false;
            }
            // Released so the engine and connection are not held beyond this read.
            m_de = null;
            m_conn = null;
        }

        /// <summary>
        /// Records the tuple position and the member so a leaf found in OnEnd can be credited to
        /// the right cell.
        /// </summary>
        struct WritableParentChildMember
        {
            private readonly int m_Position;
            private readonly string m_UniqueName;
            internal WritableParentChildMember(int Position, string un)
            {
                m_Position = Position; m_UniqueName = un;
            }
            public int Position
            {
                get { return m_Position; }
            }
            public string UniqueName
            {
                get { return m_UniqueName; }
            }
        }

        #endregion
    }
}
