/*
 * Lookup executor that adjusts the crossjoin report before it runs.
 */
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.SpreadsheetFunctions.Queries;
using TalmeVio.SpreadsheetFunctions.TupleSetQueries.Common.QueryExecutors;

using Connection = TalmeVio.Data.Connection;

namespace TalmeVio.SpreadsheetFunctions.TupleSetQueries.Dorrilia.QueryExecutors
{
    internal class LookupQueryExecutor : SpreadsheetFunctions.TupleSetQueries.Common.QueryExecutors.LookupQueryExecutorByCrossjoin
	{

		public LookupQueryExecutor(LookupQuery query, IHierarchyNameFixer hierarchyNameFixer)
			: base(query, hierarchyNameFixer)
        {
		}

        protected override void CheckReport(Report rep)
		{
            var measuresDimension = rep.MeasuresDimension;
            // A measures dimension left on the filter axis gets a default-member selection and is
            // moved to the pages axis.
            if (measuresDimension.Dimensions.Axis.ID == Data.ReportDefinition.Axes.Filters)
            {
                measuresDimension.MemberSelections.Add(
                    new MemberSelection(new DefaultMember(), MemberSelectionType.None, 0));
                measuresDimension.Move(Data.ReportDefinition.Axes.Pages);
            }

            // Turning off NonEmpty on both axes keeps empty tuples in the result instead of
            // dropping them.
            rep.Axes[Axes.Columns].NonEmpty = rep.Axes[Axes.Rows].NonEmpty = false;
		}
	}
}
