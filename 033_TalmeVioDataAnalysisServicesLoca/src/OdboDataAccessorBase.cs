/*
 * Routes COM OLE DB for OLAP work through one lazily created BrateVia DataAccessor. Each call
 * turns the Connection into an OdboConnection with MakeConn and delegates rowset, query, non-query
 * and writeback work to it. Close, cancel and dispose act only if the accessor has already been
 * created, so they never force its creation. Subclasses supply a different accessor through
 * CreateAccessor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;
using BrateVia;

namespace TalmeVio.Data.AnalysisServices.LocalCubes
{
	public class OdboDataAccessorBase : ComAccessorBase
	{
		/// <summary>
		/// Cleared after dispose; CloseConnections checks for that null.
		/// </summary>
		private Lazy<DataAccessor> _accessor;

		public OdboDataAccessorBase(CultureInfo currentCulture) : base(currentCulture)
		{
			// CreateAccessor is virtual but runs only on first use of Accessor, so subclass
			// constructors have finished before it is called.
			_accessor = new Lazy<DataAccessor>(CreateAccessor);
		}

		protected DataAccessor Accessor => _accessor.Value;

		protected virtual DataAccessor CreateAccessor()
		{
			return new DataAccessor(_ident, m_Sessions, () => CreateMetadataDictionary(), Aliases, ReRegisterMdxObjects);
		}

		protected override void Dispose(bool disposeManagedResources)
		{
			if (disposeManagedResources && _accessor.IsValueCreated)
			{
				Accessor.Dispose();
				_accessor = null!;
			}
			base.Dispose(disposeManagedResources);
		}

		protected override void CloseConnections(bool keepServerSessions, bool keepClientSessions)
		{
			if (_accessor != null && _accessor.IsValueCreated)
			{
				Accessor.CloseConnections(keepServerSessions);
			}
		}

		protected override void CloseConnection(Connection Conn, bool keepSessions)
		{
			if (_accessor.IsValueCreated)
			{
				Accessor.CloseConnection(MakeConn(Conn), keepSessions);
			}
		}

		public override void Cancel()
		{
			if (_accessor.IsValueCreated)
			{
				Accessor.Cancel();
			}

			base.Cancel();
		}

		private OdboConnection MakeConn(Connection Conn)
		{
			// A new OdboConnection is built on every call from the connection string and session
			// key, and only the sanitised string is logged.
			string ConnectionString = GetAdomdConnectionString(Conn);
			string key = GetConnectionSessionKey(Conn);
			_logger.Verbose("Got connection to {connectionString}", ConnectionString.SanitiseConnectionString());
			return new OdboConnection(Conn, ConnectionString, key);
		}

		protected override List<Dictionary<string, string>> RetrieveOlapRowsetImpl(Connection Conn, Guid Schema, object[] Restrictions)
		{
			RemoveTrailingNulls(ref Restrictions);

			return Accessor.RetrieveOlapRowset(MakeConn(Conn), Schema, Restrictions);
		}

		/// <summary>
		/// Removes trailing NULL restrictions
		/// </summary>
		private void RemoveTrailingNulls(ref object[]? Restrictions)
		{
			// Trailing nulls are trimmed. For example, [a, null, b, null, null] becomes [a, null,
			// b] and [null, null] becomes an empty array; an array whose last item is set is kept
			// as is.
			if (Restrictions == null || Restrictions.Length == 0 || Restrictions[Restrictions.Length - 1] != null)
			{
				return;
			}

			int Count = Restrictions.Length - 1;
			while (Count > 0 && Restrictions[Count - 1] == null)
			{
				Count--;
			}

			var NewRestrictions = new object[Count];
			for (int i = 0; i < Count; i++)
			{
				NewRestrictions[i] = Restrictions[i];
			}

			Restrictions = NewRestrictions;
		}

		public override object ExecuteNonQuery(Connection Conn, string Mdx)
		{
			return Accessor.ExecuteNonQuery(MakeConn(Conn), Mdx);
		}

		protected override void ExecuteQueryReader(Connection Conn, string Mdx, QueryReaderHandler Handler, MdxCommandPropertyCollection? commandProperties = null)
		{
			Accessor.ExecuteQueryReader(MakeConn(Conn), Mdx, Handler);
		}

		protected override void ExecuteQueryRowsetReader(Connection Conn, string Mdx, RowsetReaderHandler Handler)
		{
			ExecuteQueryReader(Conn, Mdx, Handler);
		}

		protected override void ExecuteQueryReader(Connection Conn, string Mdx, RowsetReaderHandler Handler, bool isDrillthrough)
		{
			Accessor.ExecuteQueryReader(MakeConn(Conn), Mdx, Handler);
		}

		public override void ExecuteWriteback(Connection Conn, IEnumerable<CustomInstruction> Instructions)
		{
			var oConn = MakeConn(Conn);
			string? CommandText = null;

			// Counts completed instructions, so when a statement fails it holds the index of the
			// failing instruction.
			int CurrentInstruction = -1;

			try
			{
				CurrentInstruction = 0;
				foreach (var I in Instructions)
				{
					CommandText = GetCommandText(Conn, I);
					Accessor.ExecuteNonQuery(oConn, CommandText);
					CurrentInstruction++;
				}
			}
			catch (Exception E)
			{
				// A failure before any command text was produced is rethrown unchanged; later
				// failures are wrapped with the text and the instruction index.
				if (string.IsNullOrEmpty(CommandText))
					throw;

				//Let the writeback exception handler take care of the translation.
				throw new WritebackException("Error on writeback.", E, CommandText, default(WritebackException.Reasons), null, null, CurrentInstruction, null);
			}
		}

		protected override void InitSession(Connection Conn, string key)
		{
			// Uses the caller's session key rather than GetConnectionSessionKey.
			var oConn = new OdboConnection(Conn, GetAdomdConnectionString(Conn), key);
			Accessor.GetConnection(oConn);
		}

		public override string GetServerVersionString(Connection Conn)
		{
			//NOTE: Fake this value.
			return "1.0.0.0";
		}
	}
}
