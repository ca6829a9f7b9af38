namespace TalmeVio.SpreadsheetFunctions.AnalysisServices.Essbase.Rest {
  using System.Collections.Generic;
  using System.Linq;

  using Model;
  using Data;
  using Queries = TalmeVio.SpreadsheetFunctions.Queries;

  /// <summary>
  /// A query optimiser that supports all AS specific data lookup functions.
  /// </summary>
  public class TwoPassQueryOptimiser : AnalysisServices.TwoPassQueryOptimiser {

    /// <summary>
    /// Lookup queries built by this subclass, kept apart from the base class queries and cleared on
    /// every Reset.
    /// </summary>
    private List<Queries.LookupQuery> _lookups;
    private Dictionary<int, int> _connHierCounts;

    public  TwoPassQueryOptimiser(
      Workbook    wb,
      DataEngine  de,
      SpreadsheetCommon ssc ) : base( wb, de, ssc ) {
    }

    /// <summary>
    /// Reset must run before the first lookup, because it creates the lists that GetLookupQuery
    /// reads and locks.
    /// </summary>
    public override void Reset() {
      base.Reset();
      _lookups = new List<Queries.LookupQuery>();
      _connHierCounts = new Dictionary<int, int>();
    }

    /// <summary>
    /// Base class queries come first, then this class's lookups in the order they were created.
    /// </summary>
    public override IEnumerable<Queries.LookupQuery> Queries => base.Queries.Concat( _lookups );

    protected override Queries.LookupQuery GetLookupQuery( 
        FormulaCell caller,
        int ConnectionID,
        string[] Hierarchies, 
        string[] MemberUNs,
        List<string> mdxmems ) {
      Queries.LookupQuery lq;

      // The search and the add both run under the lock, so the list is never read while another
      // thread adds to it, and two callers cannot add the same query twice.
      lock( _lookups ) {
        if( !TryGetQuery( ConnectionID, Hierarchies, MemberUNs, _lookups, out lq ) ) {
          lq = CreateLookupQuery( caller, ConnectionID, Hierarchies, MemberUNs );
          _lookups.Add( lq );
        }
      }
      return lq;
    }

	  /// <summary>
	  /// Picks which hierarchy the batched query reads by rows, judging from how each member
	  /// argument is written in the caller's formula.
	  /// </summary>
	  protected override Queries.LookupQuery CreateLookupQuery( 
        FormulaCell caller,
        int ConnectionID,
        string[] Hierarchies, 
        string[] MemberUNs ) {

      // Count the $s in a given string
      int DollarCount( string bg ) {
        // Only the first two dollar signs are found, so the result is capped at 2. For example,
        // "$A$1" gives 2, "A$1" gives 1 and "A1" gives 0.
        int i1 = bg.IndexOf( '$' );

        if( i1 == -1 ) return 0;
        return bg.IndexOf( '$', i1 + 1 ) == -1 ? 1 : 2;
      }

      // The query covers fewer hierarchies than the cube has, so no row hierarchy is chosen (-1)
      // and no member is sent.
      Connection Conn = Connections[ConnectionID];

      List<Dictionary<string,string>> cubehiers = DataEngine.GetHierarchies( Conn );

      // If we have fewer hierarchies than the cube has just return a full result
      if (Hierarchies.Length < cubehiers.Count)
      {
        return new Queries.LookupQueryWithRowsInSelect( ConnectionID, Hierarchies, -1, null );
      }

      // The first argument is skipped. After it, the arguments come in hierarchy and member pairs,
      // and pair j lines up with Hierarchies[j] and MemberUNs[j].
      string[] args = SSC.ParseFormulaLocalArguments( caller.Formula, "XL3Lookup" );

      // Index of the last quoted string, if there is one
      int iMin    = -1;
      // Index of the last member with two $s
      int iMinTrp2 = -1;
      // Index of the last member with one $
      int iMinTrp1 = -1;

      // Only member arguments, at i+1, are inspected. An odd trailing argument is ignored by the
      // bound on i.
      for( int i = 1, j=0 ; i < args.Length - 1 ; i += 2, j++ ) {
        string arg = args[i+1];

        if( !string.IsNullOrEmpty(arg) ) {
          // This test looks for double quotes to indicate a simple member
          if ((arg[0] == '\"') && (arg[arg.Length - 1] == '\"'))
          {
              iMin = j;
          }
          else
          {
            int DC = DollarCount( arg );

            if( DC == 2 ) iMinTrp2 = j;
            else if( DC == 1 ) iMinTrp1 = j;
          }
        }
      }
      // A quoted member wins over a reference with two dollars, which wins over one with one
      // dollar. Within each kind the last match wins, and the fallback is 0. Example: "\"x\"" at
      // pair 0 and "$A$1" at pair 1 give 0.
      int iMinFinal = (iMin > -1 ? iMin : (iMinTrp2 > -1 ? iMinTrp2 : (iMinTrp1 > -1 ? iMinTrp1 : 0)));

      // MemberUNs must have an entry at iMinFinal, so it needs at least one element even when the
      // fallback of 0 is used.
      return new Queries.LookupQueryWithRowsInSelect( ConnectionID, Hierarchies, iMinFinal, MemberUNs[iMinFinal]);
    }
  }
}
