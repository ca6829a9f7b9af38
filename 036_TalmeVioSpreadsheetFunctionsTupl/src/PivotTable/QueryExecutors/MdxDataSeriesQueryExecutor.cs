/*
 * Reads one numeric series per requested member across a list of time members, using a single
 * two-pass MDX query. The connection string is the cube's connection property with the lowercased
 * provider appended. Spreadsheet calculated members are regenerated from the with-members. The
 * series control set goes on rows and the time set on columns, and the reader's cells are then
 * copied into Results.
 */
namespace TalmeVio.SpreadsheetFunctions.TupleSetQueries.PivotTable.QueryExecutors
{
    using System;
    using System.Collections.Generic;
    using TalmeVio.Data;
    using TalmeVio.Data.PivotTableInterop.PivotTableHelpers;
    using TalmeVio.SpreadsheetFunctions.Queries;
    using TalmeVio.SpreadsheetFunctions.TupleSetQueries.Common.QueryExecutors;

    /// <summary>
    /// Executes an MDX data series query using PivotTable
    /// </summary>
    internal class MdxDataSeriesQueryExecutor : IPivotTableQueryExecutor
    {
        private readonly MdxDataSeriesQuery query;
        /// <summary>
        /// Must be set before ExecuteReader; its existing keys choose the series to fill, and no
        /// new keys are added.
        /// </summary>
        public Dictionary<string, double?[]> Results { get; set; }
        public MdxDataSeriesQueryExecutor(MdxDataSeriesQuery query)
        {
            this.query = query ?? throw new ArgumentNullException(nameof(query));
        }
        public void ExecuteReader(DataEngine dataEngine, Connection conn, Dictionary<string, WithMember> withMems, Dictionary<string, CalculatedMember> calcMembers)
        {
            string connString =
                dataEngine.GetCubeProp(
                conn,
                "CUBE_CONNECTION_STRING");
            connString +=
                $";PROVIDER_STRING={dataEngine.Provider.ToLower()}";
            Dictionary<string, string> newCMembers = TwoPassSeriesQueryHelpers.GenerateSpreadsheetCalculatedMembers(withMems,
                calcMembers);

            string setOnRows = TwoPassSeriesQueryHelpers.MdxOnAxis(query.SeriesControlMdx, false);
            string setOnCols = TwoPassSeriesQueryHelpers.MdxOnAxis(query.TimeMdx, false);

            // Only one query is built, so its number is 1 and its name is "query1".
            int query_number = 1;
            const string query_prefix = "query";
            var query_name = query_prefix + query_number;
            var mdx = TwoPassSeriesQueryHelpers.WrapSetForDataSeries(query_number, query_name, setOnRows, setOnCols);

            var cellReader = CellReader.CreateDataSeries();
            cellReader.Execute(connString, newCMembers, mdx);

            // Keys are copied first because Results is assigned inside the loop, which would
            // otherwise change the dictionary while it is being enumerated.
            foreach (string mem in new List<string>(Results.Keys))
            {
                List<double?> values = new List<double?>();

                // Arrays follow TimeMdx order: with three time members, each key gets a
                // three-element array whose element i is the cell for TimeMdx[i].
                foreach (string time in query.TimeMdx)
                {
                    var valFromQuery = cellReader.GetSeriesResult(time, mem);

                    values.Add(valFromQuery);
                }

                Results[mem] = values.ToArray();
            }
        }
    }
}
