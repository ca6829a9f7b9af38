/*
 * Supplies the shared data access for OLAP providers driven through COM. Metadata comes either
 * from positional restriction arrays passed to the base RetrieveOlapRowset, or from a SELECT over
 * the $System schema rowsets whose rows are read into string dictionaries. Member queries fill
 * restriction arrays in the members schema order and pass them through FixRestrictions. The paged
 * variants fetch the full list and slice it in memory. The XMLA stream entry points and the
 * generic connection factory throw NotSupportedException, so callers go through the handler-based
 * query methods, and error handling maps two message patterns to fixed codes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using TalmeVio.Data.Access;
using TalmeVio.Data.Cache;

namespace TalmeVio.Data.AnalysisServices.LocalCubes
{
	public abstract class ComAccessorBase : DataAccessorBase
	{
		/// <summary>
		/// The constructor is internal, so only types in the same assembly can derive from this
		/// class.
		/// </summary>
		internal ComAccessorBase(CultureInfo currentCulture) : base(currentCulture) { }

		/// <summary>
		/// The row is returned only when the rowset query succeeds with exactly one row. An
		/// exception, an empty result and two or more rows all give null, so a caller cannot tell
		/// these cases apart.
		/// </summary>
		protected override Dictionary<string, string>? RetrieveOlapRowImpl(Connection Conn, Guid Schema, object[] Restrictions)
		{
			List<Dictionary<string, string>>? Rowset = null;
			bool Success;
			try
			{
				Rowset = base.RetrieveOlapRowset(Conn, Schema, Restrictions);
				Success = true;
			}
			catch
			{
				Success = false;
			}
			if (Success && Rowset != null && Rowset.Count == 1)
			{
				return Rowset[0];
			}
			else
			{
				return null;
			}
		}

		protected override List<Dictionary<string, string>> GetMemberChildrenImpl(Connection Conn, string UniqueName)
		{
			// Slots follow the members schema restriction order: catalog, schema, cube, dimension,
			// hierarchy, level, level number, member name, member unique name, member caption,
			// member type, tree operation. Only the catalog, the cube, the member unique name and
			// the children tree operation are set here.
			object[] Restrictions = new object[] {
										Conn.Database.Value,
										null,
										Conn.Cube.Value,
										null,
										null,
										null,
										null,
										null,
										UniqueName,
										null,
										null,
										(int)MembersTreeOp.MDTREEOP_CHILDREN,
									};
			FixRestrictions(Conn, Restrictions);
			return base.RetrieveOlapRowset(Conn, Schemas.Members, Restrictions);
		}

		// PARTIAL RESULT
		protected override List<Dictionary<string, string>> GetMemberChildrenImpl(Connection Conn, string UniqueName, long start, long count)
		{
			// Every child is fetched first, then the requested window is copied out. For example,
			// start 8 and count 5 over 10 children gives the children at positions 8 and 9.
			return SliceList(GetMemberChildren(Conn, UniqueName), (int)start, (int)count);
		}

		protected override List<Dictionary<string, string>> GetLevelMembersImpl(Connection Conn, string UniqueName)
		{
			// The level unique name sits in the sixth slot, and the array ends there, so no later
			// restrictions are sent.
			object[] Restrictions = new object[] {
										Conn.Database.Value,
										null,
										Conn.Cube.Value,
										null,
										null,
										UniqueName,
									};
			FixRestrictions(Conn, Restrictions);
			return base.RetrieveOlapRowset(Conn, Schemas.Members, Restrictions);
		}

		// PARTIAL RESULT
		protected override List<Dictionary<string, string>> GetLevelMembersImpl(Connection Conn, string UniqueName, long start, long count)
		{
			return SliceList(GetLevelMembers(Conn, UniqueName), (int)start, (int)count);
		}

		protected override List<Dictionary<string, string>> GetLevelMembersImpl(Connection Conn, string Hierarchy, int LevelNumber)
		{
			// The hierarchy unique name and level number fill the fifth and seventh slots in place
			// of a level unique name.
			object[] Restrictions = new object[] {
										Conn.Database.Value,
										null,
										Conn.Cube.Value,
										null,
										Hierarchy,
										null,
										LevelNumber
									};
			FixRestrictions(Conn, Restrictions);
			return base.RetrieveOlapRowset(Conn, Schemas.Members, Restrictions);
		}

		/// <summary>
		/// Copying stops after count items or at the end of the list, whichever comes first, so a
		/// window past the end gives an empty list. The dictionaries are shared with the source
		/// list.
		/// </summary>
		private List<Dictionary<string, string>> SliceList(List<Dictionary<string, string>> original, int start, int count)
		{
			List<Dictionary<string, string>> ret = new List<Dictionary<string, string>>(count);
			for (int i = 0; i < count && (i + start) < original.Count; i++)
			{
				ret.Add(original[start + i]);
			}
			return ret;
		}

		/// <summary>
		/// With restrictions this builds Select * From SYSTEMRESTRICTSCHEMA ( $System.Schema,
		/// [Name] = 'Value', ... ). Names get ']' doubled and values get single quotes doubled, so
		/// ("CUBE_NAME", "O'Neil") becomes , [CUBE_NAME] = 'O''Neil'.
		/// </summary>
		protected override List<Dictionary<string, string>> RetrieveOlapRowsetImpl(Connection Conn, string Schema, params Tuple<string, object>[]? Restrictions)
		{
			StringBuilder s = new StringBuilder();
			s.Append("Select * From ");
			if (Restrictions != null && Restrictions.Length > 0)
			{
				s.Append("SYSTEMRESTRICTSCHEMA ( $System." + Schema);
				foreach (var R in Restrictions)
				{
					// Formattable values use the invariant culture, so numbers and dates in the
					// query text do not depend on the current locale.
					string? V = R.Item2 is IFormattable ? ((IFormattable)R.Item2).ToString(null, CultureInfo.InvariantCulture) : R.Item2.ToString();
					s.Append(", [" + R.Item1?.Replace("]", "]]") + "] = '" + V?.Replace("'", "''") + "'");
				}
				s.Append(" )");
			}
			else
			{
				s.Append("$System." + Schema);
			}

			var reader = new RowsetReader();
			ExecuteQueryReader(Conn, s.ToString(), reader);
			var Rowset = new List<Dictionary<string, string>>();
			// Each data row becomes a dictionary keyed by column field name. Null cells stay null,
			// and other cells are stored as their ToString text.
			foreach (object[] Row in reader.Rowset.Data)
			{
				var dict = CreateMetadataDictionary();
				for (int i = 0; i < reader.Rowset.Columns.Count; i++)
				{
					dict[reader.Rowset.Columns[i].FieldName] = Row[i]?.ToString();
				}
				Rowset.Add(dict);
			}
			return Rowset;
		}

		protected override List<Dictionary<string, string>>? RetrieveServerModeRowset(Connection Conn)
		{
			try
			{
				// Only the last of the 23 restriction slots is set. Any failure is taken to mean
				// the server is not tabular and yields null.
				object[] Restrictions = new object[23];
				Restrictions[22] = "ReferenceOnly";
				return base.RetrieveOlapRowset(Conn, Schemas.XmlMetadata, Restrictions);
			}
			catch
			{
				//Not Tabular
				return null;
			}
		}

		protected override List<Dictionary<string, string>>? RetrieveDatabaseTabularModeRowset(Connection Conn)
		{
			try
			{
				// The query has the same shape as RetrieveServerModeRowset, with ObjectProperties
				// in the last slot.
				object[] Restrictions = new object[23];
				Restrictions[22] = "ObjectProperties";
				return base.RetrieveOlapRowset(Conn, Schemas.XmlMetadata, Restrictions);
			}
			catch
			{
				//Not Tabular, but could be Enterprise or local cube, so don't throw.
				return null;
			}
		}

		protected override Boolean TryConvertException(Exception originalEx, out Exception newException)
		{
			// Exceptions are never translated here; the out value is always null.
			newException = null;
			return false;
		}

		protected override bool IsAdomdException(Exception ex)
		{
			return false;
		}

		/// <summary>
		/// The checks run in order, so an exception chain matching both patterns gets the CREATE
		/// MEMBER code. That match is case-sensitive, while the session match ignores case;
		/// anything else reports 0 and false.
		/// </summary>
		protected override bool TryGetExceptionErrorCodeImpl(Connection conn, Exception ex, out int errorCode)
		{
			//Drillthrough queries using member operations fail with E_PROP_CANNOT_MODIFY_EXPR
			if (ex.FindException(e => e.Message.Contains("CREATE MEMBER")) is not null)
			{
				errorCode = -1056308799;
				return true;
			}

			//There currently may not be a user session context so can't get security info at this time.
			if (ex.FindException(e => StringExtensions.Contains(e.Message, "session", StringComparison.OrdinalIgnoreCase)) is not null)
			{
				errorCode = -1056178166;
				return true;
			}

			errorCode = 0;
			return false;
		}

		/// <summary>
		/// COM providers open their connections through their own provider objects
		/// (CreateConnectionForPool and the provider accessor), never through this.
		/// </summary>
		protected override object CreateConnectionObject(Connection Conn, SessionHandling sessionHandling)
		{
			throw new NotSupportedException("COM providers open their own connections.");
		}

		/// <summary>COM providers give cellsets, not XMLA text.</summary>
		public override Stream ExecuteQueryReader(Connection Conn, string Mdx)
		{
			throw new NotSupportedException("COM providers do not return XMLA.");
		}

		/// <summary>COM providers give rowsets, not XMLA text.</summary>
		public override Stream ExecuteQueryRowsetReader(Connection Conn, string Mdx)
		{
			throw new NotSupportedException("COM providers do not return XMLA.");
		}

		/// <summary>
		/// The rowset of the query is read into a table, whose reader the action gets.
		/// </summary>
		protected override void ExecuteDataReader(Connection Conn, string Mdx, Action<IDataReader> action)
		{
			// OnBegin and OnEnd bracket the rowset read, so the table is complete before its
			// reader is created. The reader is disposed once action returns, so action must not
			// keep it.
			var table = new RowsetDataTableReaderHandler();
			table.OnBegin();
			ExecuteQueryRowsetReader(Conn, Mdx, table);
			table.OnEnd();
			using (var reader = table.Table.CreateDataReader())
				action(reader);
		}

		/// <summary>
		/// Runs the writeback statements one by one on a pool thread under the caller's identity;
		/// the outcome goes to the result.
		/// </summary>
		protected override void DoExecuteWritebackAsync(object args)
		{
			// Statements run in order and stop at the first failure, and success or the caught
			// exception is reported through SetAsCompleted. With no user the using statement holds
			// null, so no impersonation happens and the current identity runs the statements.
			var ar = (AsyncMdxResult)args;
			try
			{
				using (ar.User == null ? null : WindowsImpersonationScope.Impersonate(ar.User))
				{
					foreach (var mdx in ar.Mdx)
						ExecuteNonQuery(ar.Connection, mdx);
				}
				ar.SetAsCompleted(null, false);
			}
			catch (Exception ex)
			{
				ar.SetAsCompleted(ex, false);
			}
		}
	}
}
