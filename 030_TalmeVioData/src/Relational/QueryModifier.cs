/*
 * Wraps another ITableQuery so that modifiers can be stacked, each holding the next query in
 * Query. GetRootQuery walks that chain down to the first query that is not itself a modifier.
 * Comment is read and written on the wrapped query, Connection and RelationalConnection are read
 * from it, and RewriteQuery is stored on the modifier itself. The wrapped query comes from the
 * constructor and can be replaced later through Query.
 */
using System;
using System.Xml.Schema;
using System.Xml.Serialization;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data.Relational
{
	public abstract class QueryModifier : ITableQuery
	{
		/// <summary>
		/// The relational query being operated on
		/// </summary>
		public ITableQuery Query { get; set; }

		/// <summary>
		/// Follows the chain of query modifiers (including this one), to find the 'root' query
		/// that the entire chain contains
		/// </summary>
		/// <returns>The query.</returns>
		public ITableQuery GetRootQuery()
		{
			// The walk starts from the wrapped query, so the result is never this modifier; e.g. A
			// wraps B, which wraps plain query Q: q goes B, then Q, and Q is returned. A null
			// Query fails the type test and null is returned.
			ITableQuery q = Query;
			while (q is QueryModifier qm)
			{
				q = qm.Query;
			}
			return q;
		}

		#region Delegation to Query
		/// <summary>
		/// Kept on this modifier; it is not passed to Query.
		/// </summary>
		public bool RewriteQuery { get; set; }

		public int WhereClauseCount => throw new NotImplementedException();

		public int MemberColumnCount => throw new NotImplementedException();

		/// <summary>
		/// Reports false whatever the wrapped query supports.
		/// </summary>
		public bool SupportsCustomQueryText => false;

		public string Comment
		{
			// Needs a non-null Query; with several modifiers stacked, the value passes down each
			// link until it reaches the root query.
			get => Query.Comment;
			set => Query.Comment = value;
		}

		public Connection Connection
		{
			get => Query.Connection;
			set => throw new NotImplementedException();
		}

		public RelationalConnection RelationalConnection
		{
			get => Query.RelationalConnection;
			set => throw new NotImplementedException();
		}

		public string Xml
		{
			get => throw new NotImplementedException();
			set => throw new NotImplementedException();
		}
		#endregion

		public QueryModifier(ITableQuery query)
		{
			Query = query;
		}

		public void SetCustomQueryText(string query)
		{
			throw new NotImplementedException();
		}

		public void LoadXml(string Path)
		{
			throw new NotImplementedException();
		}

		public void SaveXml(string Path)
		{
			throw new NotImplementedException();
		}

		public XmlSchema GetSchema()
		{
			throw new NotImplementedException();
		}

		public void ReadXml(System.Xml.XmlReader reader)
		{
			throw new NotImplementedException();
		}

		public void WriteXml(System.Xml.XmlWriter writer)
		{
			throw new NotImplementedException();
		}

		public PushDownOperations PushDownOperations { get => null; set => throw new NotImplementedException(); }
	}
}
