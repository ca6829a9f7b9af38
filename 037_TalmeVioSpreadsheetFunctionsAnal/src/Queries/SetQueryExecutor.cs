/*
 * Evaluates a set expression by building a report and reads back the unique names and captions of
 * the resulting members. BuildReport clears the row axis, puts a dimension on columns whose whole
 * MDX is replaced by the set expression, and adds a Sorting chosen by SetQuery.SortOrder. For the
 * member-key codes 3 and 4, it finds the set's hierarchy by running a probe query for the set's
 * first member. The hierarchy found is cached in a static dictionary shared by all instances.
 * During reading, OnAxes keeps one entry per axis-0 tuple, and OnEnd stores the lists on SetQuery.
 */
using System;
using System.Collections.Generic;
using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.SpreadsheetFunctions.Queries;
using TalmeVio.SpreadsheetFunctions.QueryGenerators;

using TalmeVio.SpreadsheetFunctions.AnalysisServices.CalcMemberFunctions;

namespace TalmeVio.SpreadsheetFunctions.AnalysisServices.Queries
{
    class SetQueryExecutor : FormulaQueryBaseExecutor
    {
        readonly SetQuery m_sq;

        internal SetQueryExecutor(TalmeVio.Model.Workbook wb, SetQuery sq)
            : base(wb, sq)
        {
            m_sq = sq;
        }

        internal SetQuery SetQuery
        {
            get { return m_sq; }
        }

        internal override bool GenerateReportObject
        {
            get
            {
                return true;
            }
        }

        internal override Report BuildReport(DataEngine de, Connection conn, IDictionary<string, List<WithMember>> WithMembersByHier, IDictionary<string, CalcMemberFunctionBase> CalcMeasures)
        {
            Report report = de.BuildReport(conn, false);
            DimensionCollection cols = report.Axes[Axes.Rows].Dimensions;

            // Always takes cols[0], so the loop ends only because Move takes the dimension out of
            // the row collection.
            while(cols.Count > 0)
            {
                cols[0].Move(Axes.Unused);
            }

            // Runs after the rows are cleared; for codes other than 3 and 4 it takes the first
            // Unused dimension.
            Dimension dimSetSource = GetDimensionForSet(de, report, SetQuery.SetExpression, SetQuery.SortOrder);
            dimSetSource.Move(Axes.Columns);
            dimSetSource.MdxOverrideMethod = MdxOverrideMethods.WholeDimension;
            dimSetSource.MdxOverride = SetQuery.SetExpression;
            Sorting sort = null;

            // Codes 1 and 2 sort by the value of the SortBy member, 3 and 4 by member key, and 5
            // and 6 use type None. Among codes 1 to 6, even codes set ReverseOrder true and odd
            // codes false, while the Sorting direction is always None. Code 0 adds no sorting and
            // leaves ReverseOrder alone. Any other code throws ArgumentException.
            switch (SetQuery.SortOrder)
            {
                case 0:
                    break;

                case 1:
                    sort = new Sorting();
                    sort.Type = SortingType.Value;
                    // The slice is a dimension holding just the SortBy member, built by
                    // CreateSlice.
                    sort.Slice.Add(CreateSlice(de, conn, SetQuery.SortBy));
                    sort.Direction = new SortingDirectionVariable(SortingDirection.None);
                    sort.PreserveHierarchy = false;
                    SetQuery.ReverseOrder = false;
                    break;

                case 2:
                    sort = new Sorting();
                    sort.Type = SortingType.Value;
                    sort.Slice.Add(CreateSlice(de, conn, SetQuery.SortBy));
                    sort.Direction = new SortingDirectionVariable(SortingDirection.None);
                    sort.PreserveHierarchy = false;
                    SetQuery.ReverseOrder = true;
                    break;

                case 3:
                    sort = new Sorting();
                    sort.Type = SortingType.MemberKey;
                    sort.Direction = new SortingDirectionVariable(SortingDirection.None);
                    sort.PreserveHierarchy = false;
                    SetQuery.ReverseOrder = false;
                    break;

                case 4:
                    sort = new Sorting();
                    sort.Type = SortingType.MemberKey;
                    sort.Direction = new SortingDirectionVariable(SortingDirection.None);
                    sort.PreserveHierarchy = false;
                    SetQuery.ReverseOrder = true;
                    break;

                case 5:
                    sort = new Sorting();
                    sort.Type = SortingType.None;
                    sort.Direction = new SortingDirectionVariable(SortingDirection.None);
                    sort.PreserveHierarchy = false;
                    SetQuery.ReverseOrder = false;
                    break;

                case 6:
                    sort = new Sorting();
                    sort.Type = SortingType.None;
                    sort.Direction = new SortingDirectionVariable(SortingDirection.None);
                    sort.PreserveHierarchy = false;
                    SetQuery.ReverseOrder = true;
                    break;

                default:
                    throw new ArgumentException();
            }

            if (sort != null)
            {
                dimSetSource.SetFunctions.Add(sort);
            }

            return report;
        }

        /// <summary>
        /// Maps set expression text to hierarchy unique name, shared across instances and threads,
        /// with every access guarded by a lock on the dictionary itself; entries are added and
        /// never removed here.
        /// </summary>
        static Dictionary<string, string> SetHierarchies = new Dictionary<string, string>();

        /// <summary>
        /// For codes 3 and 4 it returns the report dimension for the set's hierarchy, probing the
        /// server when that hierarchy is not cached. For any other code it returns the first Unused
        /// dimension, which must exist.
        /// </summary>
        private Dimension GetDimensionForSet(DataEngine de, Report rep, string SetExpression, int SortOrder)
        {
            // if we require the standard naming of the set dimension (if we're sorting to be unique 
            // then it'll use a default name otherwise), we need to interrogate the execution plan to find 
            // out what dimension this set will use
            if (SortOrder == 3 || SortOrder == 4)
            {
                string HierarchyUniqueName;

                // Checked under the lock before and again inside the probe's lock so concurrent
                // callers for the same expression run the probe once, and Add never meets a duplicate key.
                bool cached;
                lock(SetHierarchies)
                {
                    cached = SetHierarchies.TryGetValue(SetExpression, out HierarchyUniqueName);
                }
                if(!cached)
                {
                    lock(SetHierarchies)
                    {
                        if(!SetHierarchies.TryGetValue(SetExpression, out HierarchyUniqueName))
                        {
                            Connection conn = rep.Connection;

                            // For SetExpression "[Product].[Category].Members" the probe is
                            // "select Head([Product].[Category].Members, 1) on 0 from [cube]",
                            // which returns at most one tuple.
                            string SetHeadMdx = "Head(" + SetExpression + ", 1)";
                            HeadReaderHandler reader = new HeadReaderHandler();
                            string mdx = "select " + SetHeadMdx + " on 0 from [" + conn.Cube.Value + "]";
                            de.ExecuteQueryReader(conn, new TalmeVio.Data.AnalysisServices.MdxSelectInstruction(mdx, null), reader);

                            // The hierarchy is read as a member property of the member the probe
                            // returned.
                            HierarchyUniqueName = de.GetMemberProp(rep.Connection, reader.RetrievedUniqueName, "HIERARCHY_UNIQUE_NAME");
                            SetHierarchies.Add(SetExpression, HierarchyUniqueName);
                        }
                    }
                }

                return rep.FindDimension(HierarchyUniqueName);
            }

            return rep.Axes[Axes.Unused].Dimensions[0];
        }

        /// <summary>
        /// Reader for the probe query that keeps the last unique name reported on any axis; for a
        /// tuple with several dimensions, that is the member of the last one.
        /// </summary>
        class HeadReaderHandler : QueryReaderHandler
        {
            public string RetrievedUniqueName { get; private set; }

            public override bool ReadAxes
            {
                get
                {
                    return true;
                }
            }

            public override void OnAxes(int Axis, int DimensionIndex, string UniqueName, string Caption, string LevelName, int LevelNumber, MemberDisplayInfo DisplayInfo, PropertyCollection Properties)
            {
                RetrievedUniqueName = UniqueName;
            }
        }

        /// <summary>
        /// Builds a dimension on the member's hierarchy with only that member selected, for use as
        /// a value-sort slice.
        /// </summary>
        private Dimension CreateSlice(DataEngine de, Connection conn, string member)
        {
            Dimension dim = de.InitDimension(conn, de.GetMemberProp(conn, member, "HIERARCHY_UNIQUE_NAME"));

            Member memb = de.InitMember(conn, member);
            MemberSelection sel = new MemberSelection();
            sel.Item = memb;

            dim.MemberSelections.Add(sel);

            return dim;
        }

        List<string> m_UniqueNames;
        List<string> m_Captions;

        /// <summary>
        /// Fresh lists for each run, so results from an earlier execution are not carried over.
        /// </summary>
        public override void OnBegin()
        {
            m_UniqueNames = new List<string>();
            m_Captions = new List<string>();
        }

        public override bool ReadAxes
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// DimensionIndex 0 starts a new entry, and later indexes of the same tuple overwrite it,
        /// so each entry keeps the member of the tuple's last dimension; tuple (a,b) adds a and
        /// then replaces it with b.
        /// </summary>
        public override void OnAxes(int Axis, int DimensionIndex, string UniqueName, string Caption, string LevelName, int LevelNumber, MemberDisplayInfo DisplayInfo, PropertyCollection Properties)
        {
            if (Axis == 0)
            {
                if (DimensionIndex == 0)
                {
                    m_UniqueNames.Add(UniqueName);
                    m_Captions.Add(Caption);
                }
                else
                {
                    m_UniqueNames[m_UniqueNames.Count - 1] = UniqueName;
                    m_Captions[m_Captions.Count - 1] = Caption;
                }
            }
        }

        public override void OnEnd()
        {
            // Hands both lists to the query as they are, one entry per tuple on axis 0.
            SetQuery.UniqueNames = m_UniqueNames;
            SetQuery.Captions = m_Captions;
        }
    }
}
