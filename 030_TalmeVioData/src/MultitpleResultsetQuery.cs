/*
 * Groups several table queries under one ITableQuery. All of them are kept in Queries, while every
 * ITableQuery member reads and writes through to the first one. Counts, comment, connections and
 * custom query text therefore describe and change only that first query. The other queries are
 * reachable only through the Queries array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Resources;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data
{
    public class MultitpleResultsetQuery : SerialisableObject, ITableQuery
    {
        public ITableQuery[] Queries { get; private set; }

        public MultitpleResultsetQuery(IEnumerable<ITableQuery> queries)
        {
            // The sequence is copied into an array once, so later changes to the source collection
            // are not seen. Throwing on an empty sequence is what keeps index 0 in DefaultQuery
            // valid.
            Queries = queries.ToArray();
            if (Queries.Length == 0)
            {
                throw new InvalidOperationException("No queries found.");
            }
        }

        public int WhereClauseCount
        {
            get { return DefaultQuery.WhereClauseCount; }
        }

        public int MemberColumnCount
        {
            get { return DefaultQuery.MemberColumnCount; }
        }

        public bool SupportsCustomQueryText
        {
            get { return DefaultQuery.SupportsCustomQueryText; }
        }

        public string Comment
        {
            get
            {
                return DefaultQuery.Comment;
            }
            set
            {
                // Setting Comment, either connection or custom query text affects only the first
                // query; the remaining queries keep their own values.
                DefaultQuery.Comment = value;
            }
        }


        public Connection Connection
        {
            get
            {
                return DefaultQuery.Connection;
            }
            set
            {
                DefaultQuery.Connection = value;
            }
        }

        public RelationalConnection RelationalConnection
        {
            get
            {
                return DefaultQuery.RelationalConnection;
            }
            set
            {
                DefaultQuery.RelationalConnection = value;
            }
        }

        public void SetCustomQueryText(string query)
        {
            DefaultQuery.SetCustomQueryText(query);
        }

        public ITableQuery DefaultQuery
        {
            get { return Queries[0]; }
        }

        public override void ReadXml(System.Xml.XmlReader reader)
        {
            throw new NotImplementedException();
        }

        public override void WriteXml(System.Xml.XmlWriter writer)
        {
            throw new NotImplementedException();
        }

        public PushDownOperations PushDownOperations
        {
            get
            {
                return null;
            }
            set
            {
                throw new NotImplementedException();
            }
        }
    }
}
