/*
 * Runs a set expression as a plain MDX select on axis 0, filtered by an optional where tuple, and
 * collects the result through the base class callbacks. GenerateReportObject returns false, which
 * selects BuildMdx instead of a report. ReadAxesInfo and ReadAxes both return true, so axis
 * information and axis members are both read.
 */
using System.Collections.Generic;
using System.Text;
using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.SpreadsheetFunctions.Queries;
using TalmeVio.SpreadsheetFunctions.QueryGenerators;


namespace TalmeVio.SpreadsheetFunctions.AnalysisServices.Queries
{
    class MdxSetQueryExecutor : MdxQueryBaseExecutor
    {
        readonly MdxSetQuery m_msq;

        internal MdxSetQueryExecutor(TalmeVio.Model.Workbook wb, MdxSetQuery msq)
            : base(wb, msq)
        {
            m_msq = msq;

            // Creates the lists so that OnAxes has an m_axes to pad into; OnBeforeAxesInfo
            // replaces m_axesinfo with a new list anyway.
            m_axesinfo = new List<List<string>>();
            m_axes = new List<List<List<string>>>();
        }

        internal MdxSetQuery MdxSetQuery
        {
            get { return m_msq; }
        }

        internal override bool GenerateReportObject
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Builds the select and passes the WITH part separately. With Set
        /// "[Product].[Category].Members" and Members {"[Measures].[Sales]", "[Store].[North]"},
        /// the text is "Select {[Product].[Category].Members} On 0 From [cube] Where
        /// ([Measures].[Sales],[Store].[North])".
        /// </summary>
        internal override TalmeVio.Data.AnalysisServices.MdxSelectInstruction BuildMdx(DataEngine de, Connection conn, IDictionary<string, List<WithMember>> WithMembersByHier, IDictionary<string, CalcMemberFunctionBase> CalcMeasures)
        {
            string MdxWithPart = GetWithMembersMdx(de, conn, WithMembersByHier);

            string Mdx = "Select {" + MdxSetQuery.Set + "} On 0 From [" + GetCubeName(conn) + "]";

            // With no members there is no Where clause at all, rather than an empty "()".
            if (MdxSetQuery.Members.Length > 0)
            {
                StringBuilder sb = new StringBuilder(Mdx);
                string prefix = "";

                sb.Append(" Where (");

                foreach (string member in MdxSetQuery.Members)
                {
                    sb.Append(prefix + member);
                    prefix = ",";
                }

                sb.Append(")");

                Mdx = sb.ToString();
            }

            return new TalmeVio.Data.AnalysisServices.MdxSelectInstruction(Mdx, MdxWithPart);
        }

        public override bool ReadAxesInfo
        {
            get
            {
                return true;
            }
        }


        public override bool ReadAxes
        {
            get
            {
                return true;
            }
        }
    }
}
