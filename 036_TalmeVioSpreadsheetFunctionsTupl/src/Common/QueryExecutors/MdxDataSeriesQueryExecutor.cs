/*
 * Fills the column axis of a data series report from an MDX set made of a dimension name plus
 * member-selection XML. IsXmlColon splits the set string, and an ArgumentException is thrown when
 * no XML part is found. The named dimension is moved to columns, given the XML and then rebuilt.
 */
using System;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.SpreadsheetFunctions.Queries;
using System.Xml;

namespace TalmeVio.SpreadsheetFunctions.TupleSetQueries.Common.QueryExecutors
{
    internal abstract class MdxDataSeriesQueryExecutor : DataSeriesQueryExecutor
    {
        protected MdxDataSeriesQuery MdxQuery
        {
            get { return (MdxDataSeriesQuery)query; }
        }

        public MdxDataSeriesQueryExecutor(MdxDataSeriesQuery query)
            : base(query)
        { }

        protected override void AddColumns(DataEngine dataEngine, Report rep)
        {
            string setDimName, setMemberXml;

            if (!FormulaQueryBase.IsXmlColon(MdxQuery.Set, out setDimName, out setMemberXml))
                throw new ArgumentException("No series xml found.");

            var dim = rep.FindDimension(setDimName);
            dim.Move(Axes.Columns);

            // The XML assignment and the rebuild both run while this reader scope is active.
            using (new TalmeVio.Xml.Serialization.UnknownElementReader(Model.DetachedUnknownElementReader.ReadCustomXml))
            {
                var setMembers = dim.MemberSelections;
                setMembers.Xml = setMemberXml;

                dataEngine.RebuildDimension(rep.Connection, dim);
            }
        }
    }
}
