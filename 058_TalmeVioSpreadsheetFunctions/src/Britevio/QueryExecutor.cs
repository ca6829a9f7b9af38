/*
 * Routes spreadsheet lookup requests for one data source to concrete executors that share a
 * DataEngine and a Workbook. Lookup queries go to a tabular-report executor or a tuple-set
 * executor, depending on whether every hierarchy is an attribute hierarchy. Both executors write
 * into the result dictionaries the caller passes in. A failure is recorded on the query rather
 * than propagated. Tabular lookups run in batches of a configured tuple count, cube comments go to
 * the shared comment executor, and every other query kind throws NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Data.PivotTable;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.SpreadsheetFunctions.Common;
using TalmeVio.SpreadsheetFunctions.Queries;
namespace TalmeVio.SpreadsheetFunctions.Britevio
{
    public class QueryExecutor : IQueryExecutor
    {
        /// <summary>
        /// Only passed on to the cube comment executor; every other path uses the data engine
        /// alone.
        /// </summary>
        private Model.Workbook workbook;
        private DataEngine dataEngine;
        public QueryExecutor ( Model.Workbook wb, DataEngine de )
        {
            workbook = wb;
            dataEngine = de;
        }

        public void Execute ( Connection conn, LookupQuery query, DynamicallyGeneratedMembers dynamicMembers, Dictionary<string, double?> numericResults, Dictionary<string, string> textResults )
        {
            // All returns true for an empty hierarchy list, so a query with no hierarchies takes
            // the tabular path. A single non-attribute hierarchy among several attribute ones
            // sends the whole query to the tuple-set executor.
            if (query.Hierarchies.All((h) => dataEngine.GetHierOrigin(conn, h).IsAttributeHierarchy))
            {
                ExecuteByTabularQuery( conn, query, dynamicMembers, numericResults, textResults );
                return;
            }

            ExecuteByTupleSet( conn, query, dynamicMembers, numericResults, textResults );
        }

        private void ExecuteByTabularQuery ( Connection conn, LookupQuery query, DynamicallyGeneratedMembers dynamicMembers, Dictionary<string, double?> numericResults, Dictionary<string, string> textResults )
        {
            try
            {
                // The caller's dictionaries are handed over as they are, so the executor writes
                // results straight into them instead of returning anything.
                QueryExecutors.LookupQueryExecutorByTabularReport qe = new QueryExecutors.LookupQueryExecutorByTabularReport ( query )
                {
                    NumericResults = numericResults,
                    TextResults = textResults
                };
                qe.ExecuteReader ( dataEngine, conn, dynamicMembers.WithMembers, dynamicMembers.CalculatedMembers );
            }
            catch ( Exception ex )
            {
                // Any exception is stored on the query under an empty key and not rethrown, so
                // callers must inspect the query for errors instead of catching.
                query.SetException ( "", ex );
            }
        }

        private void ExecuteByTupleSet ( Connection conn, LookupQuery query, DynamicallyGeneratedMembers dynamicMembers, Dictionary<string, double?> numericResults, Dictionary<string, string> textResults )
        {
            try
            {
                QueryExecutors.LookupQueryExecutorByTupleSet qe = new QueryExecutors.LookupQueryExecutorByTupleSet ( query )
                {
                    NumericResults = numericResults,
                    TextResults = textResults
                };
                qe.ExecuteReader ( dataEngine, conn, dynamicMembers.WithMembers, dynamicMembers.CalculatedMembers );
            }
            catch ( Exception ex )
            {
                // Same handling as the tabular path: the query carries the exception and nothing
                // propagates.
                query.SetException ( "", ex );
            }
        }



        public void Execute ( Connection conn, LookupRWQuery query, DynamicallyGeneratedMembers dynamicMembers, Dictionary<string, double?> numericResults, Dictionary<string, string> textResults, Dictionary<string, bool> leafResults )
        {
            // Only LookupQuery, LookupTabularQuery and CubeCommentQuery are served here; this
            // overload and the others that throw reject their query kinds outright.
            throw new NotSupportedException ();
        }

        public void Execute ( Connection conn, RankingQuery query, DynamicallyGeneratedMembers dynamicMembers )
        {
            throw new NotSupportedException ();
        }

        public void Execute ( Connection conn, SetQuery query, DynamicallyGeneratedMembers dynamicMembers )
        {
            throw new NotSupportedException ();
        }

        public void Execute ( Connection conn, MdxSetQuery query, DynamicallyGeneratedMembers dynamicMembers )
        {
            throw new NotSupportedException ();
        }

        public void Execute ( Connection conn, MdxQuery query, DynamicallyGeneratedMembers dynamicMembers )
        {
            throw new NotSupportedException ();
        }

        public void Execute ( Connection conn, TimeDataSeriesQuery query, DynamicallyGeneratedMembers dynamicMembers, Dictionary<string, double?[]> seriesResults )
        {
            throw new NotSupportedException ();
        }
        public void Execute ( Connection conn, MdxDataSeriesQuery query, DynamicallyGeneratedMembers dynamicMembers, Dictionary<string, double?[]> seriesResults )
        {
            throw new NotSupportedException ();
        }
        public void Execute ( Connection conn, LookupTabularQuery query, Dictionary<string, double?> numericResults, Dictionary<string, string> textResults )
        {
            // One executor object is reused for every batch; only StartIndex moves between passes.
            SpreadsheetFunctions.Britevio.QueryExecutors.LookupTabularQueryExecutor qe = new ( query )
            {
                MaxTupleCount = Settings.TwoPassQueryMaxTupleCount
            };
            int ix = 0;
            // Batches step by the configured count, so 250 tuples with a count of 100 are read at
            // start indexes 0, 100 and 200. The loop ends only if the setting is positive.
            while ( ix < qe.LookupTabularQuery.Tuples.Count )
            {
                qe.StartIndex = ix;
                // The same dictionary objects are assigned on every pass, so each batch adds to
                // what earlier batches wrote.
                qe.NumericResults = numericResults;
                qe.TextResults = textResults;
                qe.ExecuteReader ( dataEngine, conn );
                ix += Settings.TwoPassQueryMaxTupleCount;
            }
        }
        public void Execute ( Connection conn, CubeCommentQuery query, Dictionary<string, Model.CubeComments.CubeComment> commentResults )
        {
            // The workbook is needed only here, alongside the data engine, to fill the comment
            // results.
            SpreadsheetFunctions.QueryExecutors.CubeCommentQueryExecutor.Execute ( dataEngine, workbook, conn, query, commentResults );
        }
    }
}
