/*
 * Wraps an in-memory Rowset as an ITableQuery so it can be passed to code that expects a query.
 * RowsetDataAccessor.ExecuteQueryReader casts it back and reads Rowset to replay the rows. The
 * query has no connection, so both connection properties read as null. Comment is the only text
 * property that can be freely set.
 */
using System;
using System.Xml.Schema;
using System.Xml.Serialization;
using TalmeVio.Data.Access;

namespace TalmeVio.Data.Relational
{
	public class RowsetQuery : ITableQuery
	{
		/// <summary>
		/// The source rowset
		/// </summary>
		public Rowset Rowset { get; private set; }

		public RowsetQuery(Rowset rs)
		{
			// The rowset is set only here, because the setter is private. A null rs is stored as
			// given.
			Rowset = rs;
		}

		public int WhereClauseCount { get => throw new NotImplementedException(); }

		public int MemberColumnCount => throw new NotImplementedException();

		public bool SupportsCustomQueryText => false;

		public string Comment { get; set; }

		public Connection Connection
		{
			get => null;
			// Assigning null is accepted and changes nothing; a non-null value throws.
			set
			{
				if (value != null)
				{
					throw new NotImplementedException();
				}
			}
		}

		public RelationalConnection RelationalConnection
		{
			get => null;
			// Behaves like Connection: null can be assigned, and the getter always returns null.
			set
			{
				if (value != null)
				{
					throw new NotImplementedException();
				}
			}
		}

		public string Xml
		{
			get => throw new NotImplementedException();
			set => throw new NotImplementedException();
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

		/// <summary>
		/// The getter always returns null, so there are never any pushdown operations on this
		/// query.
		/// </summary>
		public PushDownOperations PushDownOperations { get => null; set => throw new NotImplementedException(); }
	}
}
