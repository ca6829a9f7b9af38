/*
 * Extends the shared unordered tuple-set lookup executor so that colon-defined DAX measures in the
 * query are sent to the server as DAX calculated members. OnBeginExecuteReader builds a map from
 * each measure's unique name to its caption and DAX text. CreateSelectionItem checks that map for
 * each selected name before deferring to the base class.
 */
using System.Collections.Generic;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.SpreadsheetFunctions.Common.QueryExecutors;
using TalmeVio.SpreadsheetFunctions.Queries;

namespace TalmeVio.SpreadsheetFunctions.Britevio.QueryExecutors
{
	internal class LookupQueryExecutorByTupleSet : SpreadsheetFunctions.Common.QueryExecutors.LookupQueryExecutorByUnorderedTupleSet
    {
        /// <summary>
        /// Null when the query has no colon with members; keyed by the unique name the data engine
        /// resolves from each measure caption in the measures hierarchy.
        /// </summary>
        private Dictionary<string, (string, string)> _sqlColonMembers;

        public LookupQueryExecutorByTupleSet(LookupQuery query) : base(query) { }

        protected override bool NonEmptyRows => true;

        protected override bool SupportsMultipleFilterSelections => true;

        protected override void OnBeginExecuteReader(DataEngine dataEngine, Connection conn)
        {
            if (query.MdxColonWithMembers != null && query.MdxColonWithMembers.Count > 0)
            {
                _sqlColonMembers = new Dictionary<string, (string caption, string dax)>();

                string measHier = dataEngine.GetCubeProp(conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");

                foreach (var mem in query.MdxColonWithMembers)
                {
                    // Members that are not DAX colon measures are skipped. Two that resolve to the
                    // same unique name keep the later definition.
                    if ( dataEngine.IsDaxColonMeasure ( conn, mem, out string caption, out string dax ) )
                    {
                        string measUN = dataEngine.FixMemberName ( conn, caption, measHier );
                        _sqlColonMembers [measUN] = ( caption, dax );
                    }
                }
            }
        }

        protected override SelectionItem CreateSelectionItem(DataEngine dataEngine, Connection conn, string uniqueName, List<WithMember> withMems)
        {
            if ( _sqlColonMembers != null && _sqlColonMembers.TryGetValue ( uniqueName, out var info ) )
            {
                // The DAX text goes in the Mdx property, and QueryType marks it as DAX.
                ServerCalculatedMember scm = new ()
                {
                    UniqueName = uniqueName,
                    Caption = info.Item1,
                    QueryType = Data.Access.QueryTypes.Dax,
                    Mdx = info.Item2
                };
                return scm;
            }

            return base.CreateSelectionItem(dataEngine, conn, uniqueName, withMems);
        }
    }
	
}
