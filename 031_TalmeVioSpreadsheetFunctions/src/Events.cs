/*
 * Event argument types that pair a connection with one typed query, so that an event handler can
 * run the query. The lookup, tabular lookup and cube comment variants also carry result
 * dictionaries. These start empty, and their contents can be changed even though the dictionaries
 * themselves cannot be replaced.
 */
using System;
using System.Collections.Generic;

using TalmeVio.Data;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.SpreadsheetFunctions.Queries;

namespace TalmeVio.SpreadsheetFunctions
{
    /// <summary>
    /// The FormulaQueryBase constraint limits which queries can be carried. Connection and Query
    /// have private setters and are assigned only in the constructor, so both stay fixed once the
    /// args exist.
    /// </summary>
    public class ExecutionRequiredEventArgs<T> : EventArgs
        where T : FormulaQueryBase
    {       
        public Connection Connection { get; private set; }
        public T Query { get; private set; }

        public ExecutionRequiredEventArgs(Connection conn, T query) 
        {
            
            Connection = conn;
            Query = query;           
        }
    }

    public class LookupQueryExecutionRequiredEventArgs : ExecutionRequiredEventArgs<LookupQuery>
    {
        public LookupQueryExecutionRequiredEventArgs(Connection conn, LookupQuery query)
            : base(conn, query)
        {
            // Both dictionaries are created here and are never null. Because the setters are
            // private, code can add entries but cannot swap in a new dictionary, so anyone holding
            // this object sees entries added later.
            NumericResults = new Dictionary<string, double?>();
            TextResults = new Dictionary<string, string>();
        }

        public Dictionary<string, double?> NumericResults { get; private set; }
        public Dictionary<string, string> TextResults { get; private set; }
    }

    /// <summary>
    /// This set variant, like the ranking, MDX set, MDX and DAX variants below, adds nothing beyond
    /// the typed Query and has no result dictionaries.
    /// </summary>
    public class SetQueryExecutionRequiredEventArgs : ExecutionRequiredEventArgs<SetQuery>
    {
        public SetQueryExecutionRequiredEventArgs(Connection conn, SetQuery query)
            : base(conn, query)
        {
        }        
    }

    public class RankingQueryExecutionRequiredEventArgs : ExecutionRequiredEventArgs<RankingQuery>
    {
        public RankingQueryExecutionRequiredEventArgs(Connection conn, RankingQuery query)
            : base(conn, query)
        {
        }
    }

    public class MdxSetQueryExecutionRequiredEventArgs : ExecutionRequiredEventArgs<MdxSetQuery>
    {
        public MdxSetQueryExecutionRequiredEventArgs(Connection conn, MdxSetQuery query)
            : base(conn, query)
        {
           
        }
    }

    public class MdxQueryExecutionRequiredEventArgs : ExecutionRequiredEventArgs<MdxQuery>
    {
        public MdxQueryExecutionRequiredEventArgs(Connection conn, MdxQuery query)
            : base(conn, query)
        {
        }
    }

    /// <summary>
    /// Mirrors LookupQueryExecutionRequiredEventArgs for a LookupTabularQuery, with the same pair
    /// of empty numeric and text dictionaries.
    /// </summary>
    public class LookupTabularQueryExecutionRequiredEventArgs : ExecutionRequiredEventArgs<LookupTabularQuery>
    {
        public LookupTabularQueryExecutionRequiredEventArgs(Connection conn, LookupTabularQuery query)
            : base(conn, query)
        {
            NumericResults = new Dictionary<string, double?>();
            TextResults = new Dictionary<string, string>();
        }

        public Dictionary<string, double?> NumericResults { get; private set; }
        public Dictionary<string, string> TextResults { get; private set; }
    }

    public class DaxQueryExecutionRequiredEventArgs : ExecutionRequiredEventArgs<DaxQuery>
    {
        public DaxQueryExecutionRequiredEventArgs(Connection conn, DaxQuery query)
            : base(conn, query)
        {
        }
    }

    public class CubeCommentQueryExecutionRequiredEventArgs : ExecutionRequiredEventArgs<CubeCommentQuery>
    {
        public CubeCommentQueryExecutionRequiredEventArgs(Connection conn, CubeCommentQuery query)
            : base(conn, query)
        {
            // Comment queries get only a text dictionary. No NumericResults property exists on
            // this type.
            TextResults = new Dictionary<string, string>();
        }

        public Dictionary<string, string> TextResults { get; private set; }
    }
}
