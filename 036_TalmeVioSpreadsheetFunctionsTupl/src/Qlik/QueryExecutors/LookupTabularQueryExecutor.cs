/*
 * Resolves column and measure names for Qlik tabular lookups through the Qlik optimiser's static
 * name lookups.
 */
namespace TalmeVio.SpreadsheetFunctions.TupleSetQueries.Qlik.QueryExecutors
{
    using System.Collections.Generic;
    using TalmeVio.Data;
    using TalmeVio.Data.TabularDefinition;
    using TalmeVio.SpreadsheetFunctions.Queries;
    using TalmeVio.SpreadsheetFunctions.TupleSetQueries.Common.QueryExecutors;

    internal class LookupTabularQueryExecutor : Common.QueryExecutors.LookupTabularQueryExecutor
    {
        internal LookupTabularQueryExecutor(LookupTabularQuery lq) : base(lq) { }
        protected override Dictionary<string, string> GetColumnFromName(DataEngine de, Connection conn, string colName) => TwoPassQueryOptimiser.GetColumnFromName(de, conn, colName);
        protected override MeasureColumn GetMeasureColumn(DataEngine de, Connection conn, string colName)
        {
            try
            {
                var meas = TwoPassQueryOptimiser.GetMeasureFromName(de, conn, colName);
                // The measure is identified by the table and column names from its metadata.
                return new Measure(meas["XL3_TABLE_NAME"], meas["XL3_COLUMN_NAME"]);
            }
            catch (Data.Access.MetadataException)
            {
                if (de.IsDaxColonMeasure(conn, colName, out var tableName, out var dax))
                {
                    tableName = tableName ?? "__xl3measure__";
                    return new CalculatedMeasure(null, dax, tableName);
                }

                throw;
            }
        }
    }
}
