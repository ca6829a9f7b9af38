/*
 * Groups lookup requests into shared queries: each AddLookup call reuses the first stored query
 * whose Match accepts the connection, hierarchies and members, or else creates and stores a new
 * one, then adds the members and cell reference to it.
 */
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.SpreadsheetFunctions.Queries;

namespace TalmeVio.SpreadsheetFunctions.QueryGenerators
{
  public class FreeStyleReportQueryGenerator
  {
    // CSOFF: FieldCanBeMadeReadOnly
    protected DataEngine _de;

    protected Connection _conn;

    protected IHierarchyNameFixer _hierNameFixer;
    /// <summary>
    /// Grows across calls and is never cleared here.
    /// </summary>
    private List<LookupQueryByDimension> queries = new List<LookupQueryByDimension>();

    // CSON: FieldCanBeMadeReadOnly

    public FreeStyleReportQueryGenerator(Connection conn, DataEngine de, IHierarchyNameFixer hierNameFixer)
    {
      _de = de;
      _conn = conn;
      _hierNameFixer = hierNameFixer;
    }

    public List<LookupQueryByDimension> AddLookup(string[] hiers, string[] members, string cellRef)
    {
      var mq = queries.FirstOrDefault(q2 => q2.Match(_conn, hiers, members, null));
      if (mq == null)
      {
        mq = new LookupQueryByDimension(_conn, hiers, _de, _hierNameFixer);
        queries.Add(mq);
      }

      mq.AddRequest(members, cellRef);

      // Returns the whole accumulated list, not just the query that was matched.
      return queries;
    }
  }
}
