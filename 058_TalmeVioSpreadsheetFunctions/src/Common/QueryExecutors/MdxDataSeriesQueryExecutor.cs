using System;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.SpreadsheetFunctions.Queries;

namespace TalmeVio.SpreadsheetFunctions.Common.QueryExecutors
{
	/// <summary>
	/// To execute defined series queries that use the olap data source.
	/// </summary>
	/// 
	/// <remarks>
	/// This handles the two pass of a <see cref="MdxDataSeriesQuery"/>,
	/// using an instance of a <see cref="Report"/>.
	/// </remarks>
	internal abstract class MdxDataSeriesQueryExecutor : DataSeriesQueryExecutor
	{
		protected MdxDataSeriesQuery MdxQuery => (MdxDataSeriesQuery)query;

		/// <summary>
		/// Default constructor.
		/// </summary>
		public MdxDataSeriesQueryExecutor(MdxDataSeriesQuery query)
			: base(query)
		{
		}

		protected override void AddColumns(DataEngine dataEngine, Report rep)
		{
			// The series set must have the form dimension-colon-xml; any other form fails the
			// query.
			if (!FormulaQueryBase.IsXmlColon(MdxQuery.Set, out string dim, out string xml))
			{
				throw new ArgumentException("No series xml found.");
			}
			var dimension = rep.FindDimension(dim);
			// The series runs down the rows, one row per series member.
			dimension.Move(Axes.Rows);
			var sel = new MemberSelectionCollection("selections");
			using (new Xml.Serialization.UnknownElementReader(DetachedUnknownElementReader.ReadCustomXml))
			{
				// Setting the xml and rebuilding share the reader scope, so unknown custom
				// elements in the xml are read rather than rejected.
				dimension.MemberSelections.Xml = xml;
				dataEngine.RebuildDimension(rep.Connection, dimension);
			}
		}
	}
}
