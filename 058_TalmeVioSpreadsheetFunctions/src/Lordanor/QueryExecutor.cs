/*
 * Routes each kind of spreadsheet query on a Lordanor connection to its matching executor, using
 * the workbook and data engine captured at construction. The caller creates the result
 * dictionaries and passes them in; the executor fills them. Lookups, rankings and data series also
 * receive the connection's WITH members and calculated members. Every route except cube comments
 * catches any exception and records it on the query through SetException with an empty key, so one
 * failing query does not stop the caller.
 */
using System;
using System.Collections.Generic;
using TalmeVio.Data;
using TalmeVio.SpreadsheetFunctions.Lordanor.QueryExecutors;
using TalmeVio.SpreadsheetFunctions.Queries;
using TalmeVio.SpreadsheetFunctions.QueryExecutors;

namespace TalmeVio.SpreadsheetFunctions.Lordanor
{
    public partial class QueryExecutor : IQueryExecutor
    {
        private TalmeVio.Model.Workbook workbook;
        private DataEngine dataEngine;

        public QueryExecutor(TalmeVio.Model.Workbook wb, DataEngine de)
        {
            this.workbook = wb;
            this.dataEngine = de;
        }

        public void Execute(Connection conn, LookupQuery query, DynamicallyGeneratedMembers dynamicMembers, Dictionary<string, double?> numericResults, Dictionary<string, string> textResults)
        {
            try
            {
                var qe = new LookupQueryExecutor(query);
                // The result dictionaries must be assigned before ExecuteReader, because that is
                // where they get filled.
                qe.NumericResults = numericResults;
                qe.TextResults = textResults;
                qe.ExecuteReader(dataEngine, conn, dynamicMembers.WithMembers, dynamicMembers.CalculatedMembers);
            }
            catch (Exception ex)
            {
                // The exception stays on the query, and the caller's dictionaries keep whatever
                // was written to them before the failure.
                query.SetException("", ex);
            }
        }

        public void Execute(Connection conn, LookupRWQuery query, DynamicallyGeneratedMembers dynamicMembers, Dictionary<string, double?> numericResults, Dictionary<string, string> textResults, Dictionary<string, bool> leafResults)
        {
            try
            {
                var qe = new LookupQueryRWExecutor(query);
                qe.NumericResults = numericResults;
                qe.TextResults = textResults;
                // The read-write variant also fills leafResults, after the values have been read.
                qe.ExecuteReader(dataEngine, conn, dynamicMembers.WithMembers, dynamicMembers.CalculatedMembers, leafResults);
            }
            catch (Exception ex)
            {
                query.SetException("", ex);
            }
        }

        public void Execute(Connection conn, RankingQuery query, DynamicallyGeneratedMembers dynamicMembers)
        {
            try
            {
                // Rankings use the pivot table executor, not a Lordanor-specific one.
                var qe = new SpreadsheetFunctions.PivotTable.QueryExecutors.RankingQueryExecutor(query);
                // No result dictionaries are passed for rankings.
                qe.ExecuteReader(dataEngine, conn, dynamicMembers.WithMembers, dynamicMembers.CalculatedMembers);
            }
            catch (Exception ex)
            {
                query.SetException("", ex);
            }
        }

        public void Execute(Connection conn, TimeDataSeriesQuery query, DynamicallyGeneratedMembers dynamicMembers, Dictionary<string, double?[]> seriesResults)
        {
            try
            {
                var qe = new TimeDataSeriesQueryExecutor(query);
                qe.Results = seriesResults;
                // The same executor shape is used for time series and MDX series, each writing
                // arrays of nullable doubles into seriesResults.
                qe.ExecuteReader(dataEngine, conn, dynamicMembers.WithMembers, dynamicMembers.CalculatedMembers);
            }
            catch (Exception ex)
            {
                query.SetException("", ex);
            }
        }

        public void Execute(Connection conn, MdxDataSeriesQuery query, DynamicallyGeneratedMembers dynamicMembers, Dictionary<string, double?[]> seriesResults)
        {
            try
            {
                var qe = new MdxDataSeriesQueryExecutor(query);
                qe.Results = seriesResults;
                qe.ExecuteReader(dataEngine, conn, dynamicMembers.WithMembers, dynamicMembers.CalculatedMembers);
            }
            catch (Exception ex)
            {
                query.SetException("", ex);
            }
        }

        public void Execute(Connection conn, CubeCommentQuery query, Dictionary<string, TalmeVio.Model.CubeComments.CubeComment> commentResults)
        {
            // This call has no try block, so its exceptions reach the caller instead of being
            // stored on the query.
            SpreadsheetFunctions.QueryExecutors.CubeCommentQueryExecutor.Execute(dataEngine, workbook, conn, query, commentResults);
        }
    }
}
