/*
 * Defines the base writeback behaviour that concrete handlers override, plus an immutable value
 * type that locates a member cell on a report grid. The handler's defaults refuse writeback:
 * writes report failure, connections and cells are not writable, and spreading is unsupported.
 * Only its tuple check and original-value helpers do real work, and they do it through the data
 * engine's cube, hierarchy, measure and provider property lookups.
 */
using System;
using System.Collections.Generic;
using System.Data;
using TalmeVio.Data;
using TalmeVio.Model;
using WritebackOptions = TalmeVio.Model.WritebackOptions;

namespace TalmeVio.Controller
{
    public class WritebackHandler
    {
        protected DataEngine _de;
        protected Workbook _workbook;
        protected TalmeVio.Features.ILaunchDarklyFeatureService _ldClient;
        protected ITalmeVioLogger _logger;

        /// <summary>
        /// A null logger or feature service is filled in from the current service provider, so
        /// callers may pass only the data engine and workbook.
        /// </summary>
        public WritebackHandler(DataEngine de, Workbook workbook, ITalmeVioLogger logger = null, TalmeVio.Features.ILaunchDarklyFeatureService ldClient = null)
        {
            _de = de;
            _workbook = workbook;
            _logger = logger ?? ServiceProvider.Current.GetInstance<ITalmeVioLogger>();
            _ldClient = ldClient ?? ServiceProvider.Current.GetInstance<TalmeVio.Features.ILaunchDarklyFeatureService>();
        }

        /// <summary>
        /// Base writeback never writes; overrides must return true only when the write succeeded.
        /// </summary>
        public virtual bool WritebackCells(WritebackEventArgs e)
        {
            return false; // true if writeback successfull
        }

        /// <summary>
        /// The asynchronous form hands back a null result alongside its false return.
        /// </summary>
        public virtual bool WritebackCells(WritebackEventArgs e, out IAsyncResult result)
        {
            result = null;
            return false; // true if writeback successfull
        }

        public virtual void WritebackMemberProperties(Connection conn, List<Tuple<string, string, object>> writebacks)
        {
        }

        public virtual bool SupportsSpreading => false;
        
        public virtual bool IsConnectionWriteable(Connection connection)
        {
            return false;
        }

        public virtual bool CheckCellIsWritable(Connection conn)
        {
            return false;
        }

        /// <summary>
        /// Unlike the writability checks, this default is permissive.
        /// </summary>
        public virtual bool CanUpdateOriginalValues(Connection conn)
        {
            return true;
        }

        public virtual bool AllowsAsync => true;

        /// <summary>
        /// Tuples and hierarchies are parallel arrays: the member at index i belongs to the
        /// hierarchy at index i.
        /// </summary>
        public virtual bool IsTupleWriteable(Connection conn, WritebackOptions wboptions, string[] Tuples, string[] hierarchies)
        {
            var sMeasures = _de.GetCubeProp(conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");
            string m = null;
            // Finds which tuple member is the measure, matching hierarchy names without regard to
            // case. With hierarchies ["[Product].[Color]", "[MEASURES]"] and a measures hierarchy
            // of "[Measures]", m becomes Tuples[1].
            for (var i = 0; i < hierarchies.Length; i++)
            {
                if(String.Equals(hierarchies[i],sMeasures, StringComparison.CurrentCultureIgnoreCase))
                {
                    m = Tuples[i];
                    break;
                }
            }

            // A tuple without a measure falls back to the measures hierarchy's default member, so
            // a measure group can still be found.
            if (m == null)
                m = _de.GetHierProp(conn, sMeasures, "DEFAULT_MEMBER");
            var measureGroupName = _de.GetMeasureProp(conn, m, "MEASUREGROUP_NAME");

            // Only rule-level writeback checks individual members; every other level returns true
            // without them.
            if(wboptions.AtLevel == WritebackAtLevel.Rule)
            {
                for (var i = 0; i <= Tuples.GetUpperBound(0); i++)
                {
                    var Tuple = Tuples[i];
                    var hier = hierarchies[i];

                    // A member is checked when its hierarchy is not an attribute hierarchy, or
                    // when it is the only hierarchy of its dimension. One unwritable member in the
                    // measure group makes the whole tuple unwritable.
                    if (!_de.GetHierOrigin(conn, hier).IsAttributeHierarchy || _de.GetDimHiers(conn, _de.GetHierProp(conn, hier, "DIMENSION_UNIQUE_NAME")).Count == 1)
                    { 
                        if (!_de.IsMemberWriteable(conn, Tuple, measureGroupName))
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }
        
        /// <summary>
        /// Reads the current cell value for the write's tuple. Any result that is not a boxed
        /// double, such as an integer, a string or null, yields null.
        /// </summary>
        protected double? GetInitialValue(Connection conn, TalmeVio.Data.ValueTuple Write)
        {
            var init = _de.ExecuteValueReader(conn, new TalmeVio.Data.ReportDefinition.Tuple { Dimensionality = Write.Tuple });
            if (init is double)
                return (double)init;
            return null;
        }

        public virtual bool RequiresOriginalValue(TalmeVio.Data.Connection conn)
        {
            return _de.GetProviderSupportsProp(conn, "WRITEBACK_REQ_ORIG_VAL");
        }

    }

    /// <summary>
    /// Immutable once built: all fields are readonly and exposed only through getters. The member
    /// type defaults to an ordinary member.
    /// </summary>
    public struct GridMemberCell
    {
        private readonly TalmeVio.Data.ReportDefinition.Axes m_Axis;
        private readonly int m_Dimension;
        private readonly int m_Member;
        private readonly string m_UniqueName;
        private readonly MemberInfo.MemberTypes m_MemberType;

        public TalmeVio.Data.ReportDefinition.Axes Axis
        {
            get { return m_Axis; }
        }

        public int Dimension
        {
            get { return m_Dimension; }
        }

        public int Member
        {
            get { return m_Member; }
        }

        public string UniqueName
        {
            get { return m_UniqueName; }
        }

        public MemberInfo.MemberTypes MemberType
        {
            get { return m_MemberType; }
        }

        public GridMemberCell(TalmeVio.Data.ReportDefinition.Axes Axis, int Dimension, int Member, string UniqueName, MemberInfo.MemberTypes MemberType = MemberInfo.MemberTypes.Member)
        {
            m_Axis = Axis;
            m_Dimension = Dimension;
            m_Member = Member;
            m_UniqueName = UniqueName;
            m_MemberType = MemberType;
        }
    }
}
