using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using System.Globalization;
using System.Linq;

using Serilog;

using TalmeVio.Data.Access;
using TalmeVio.Data.Relational;
using TalmeVio.Data.Sql;
using TalmeVio.Data.Sql.Hadoop.Hive;

namespace TalmeVio.Data.AnalysisServices.LocalCubes
{
	/// <summary>
	/// Data accessor for AtScale for both OLAP and Hiveql queries, handles OLAP, DMV & RDBMS commands
	/// </summary>
	public class AtScaleDataAccessor : AdomdDataAccessor
	{
		/// <summary>
		/// Relational accessor class for abstraction of relational functions using Microsoft ODBC API
		/// </summary>
		private class RelationalAccessor : DataAccessor
		{
			/// <summary>
			/// RelationalAccessor class constructor
			/// </summary>
			/// <param name="currentCulture">a CultureInfo</param>
			public RelationalAccessor(CultureInfo currentCulture) : base(currentCulture) { }

			/// <summary>
			/// Gets list of supported databases
			/// </summary>
			/// <param name="conn"> a RelationalConnection</param>
			/// <param name="connection"> a DbConnection</param>
			/// <returns></returns>
			protected override List<string> GetDatabases(RelationalConnection conn, DbConnection connection)
			{
				// Returning an empty list means no database choice is offered for the ODBC side.
				return new List<string>();
			}

			/// <summary>
			/// Gets relational connection
			/// </summary>
			/// <param name="Query"> a ITableQuery</param>
			/// <returns></returns>
			public override RelationalConnection GetRelationalConnection(ITableQuery Query)
			{
				// A relational connection already set on the query takes precedence; otherwise one
				// is built from the query's OLAP connection.
				return Query.RelationalConnection ?? GetRelationalConnection(Query.Connection);
			}

			/// <summary>
			/// Gets relational connection
			/// </summary>
			/// <param name="conn"> a connection</param>
			/// <returns></returns>
			public RelationalConnection GetRelationalConnection(Connection conn)
			{
				OdbcConnectionStringBuilder builder;
				string connString;
				// When an explicit ODBC string is present it is used as given, and the host is not
				// taken from the server URI.
				if (conn.Properties.TryGetValue("XL3ConnectionString", out connString))
				{
					builder = new OdbcConnectionStringBuilder(connString);
				}
				else
				{
					builder = new OdbcConnectionStringBuilder();
					if (conn.Server != null)
					{
						// get the hostname from the URI in the server property.
						var serverUri = new Uri(conn.Server.Value);
						builder["Host"] = serverUri.Host;
					}
				}
				var result = new RelationalConnection(RelationalConnectionType.ODBC, new StringVariable(builder.ToString()));

				// Credentials are carried over for prompting only when the OLAP connection
				// requires a password.
				if (conn.RequiresPassword.Value)
				{
					result.PromptCredentials = true;
					result.PromptedUserID = conn.UserID;
					result.PromptedPassword = conn.Password;
				}
				foreach (var prop in conn.Properties)
				{
					// Copy any "XL3" properties over - these include authorize and host settings.
					// restrict the connection string properties to XL3 to avoid clobbering the new database property.
					if (prop.Key.StartsWith("XL3"))
					{
						result.Properties[prop.Key] = prop.Value;
					}
				}
				// The command timeout is copied so SQL queries follow the same limit as the OLAP
				// connection.
				result.CommandTimeout = conn.CommandTimeout;
				return result;
			}
		} // RelationalAccessor class

		private RelationalAccessor _relationalAccessor;
		private TalmeVio.Data.Relational.SqlGenerator _sqlgen;

		/// <summary>
		/// AtScaleDataAccessor constructor
		/// </summary>
		/// <param name="currentCulture"> a culture</param>
		public AtScaleDataAccessor(CultureInfo currentCulture) : base(currentCulture)
		{
			_relationalAccessor = new RelationalAccessor(currentCulture);
			_sqlgen = new TalmeVio.Data.Sql.Hadoop.Hive.SqlGenerator(currentCulture);
		}

		/// <summary>
		/// Gets usable query types for connection
		/// </summary>
		/// <param name="Conn"> a connection</param>
		/// <returns></returns>
		public override QueryTypes GetUsableQueryTypes(Connection Conn)
		{
			// Only OLAP streaming and DMV are offered, even though SQL queries received through
			// other paths are still routed to ODBC.
			return QueryTypes.Mdx | QueryTypes.Multidimensional;
		}

		/// <summary>
		/// Checks if relational accessor usable
		/// </summary>
		/// <param name="Query"> a query</param>
		private bool UseRelationalAccessorForQuery(ITableQuery Query)
		{
			// QueryModifier goes over ODBC together with SqlQuery for command text and execution,
			// but RebuildQuery sends only SqlQuery there.
			return Query is SqlQuery || Query is QueryModifier;
		}

		/// <summary>
		/// Gets relational connection
		/// </summary>
		/// <param name="conn"> a connection</param>
		/// <returns></returns>
		public override RelationalConnection GetRelationalConnection(Connection conn)
		{
			return _relationalAccessor.GetRelationalConnection(conn);
		}

		/// <summary>
		/// Gets db connection
		/// </summary>
		/// <param name="Conn"> a RelationalConnection</param>
		/// <returns></returns>
		public override DbConnection GetDbConnection(RelationalConnection Conn)
		{
			return _relationalAccessor.GetDbConnection(Conn);
		}

		/// <summary>
		/// Gets command text of a query using _relationalAccessor for SqlQuery or QueryModifier type queries
		/// </summary>
		/// <param name="Query"> a ITableQuery</param>
		/// <returns></returns>
		public override string GetCommandText(ITableQuery Query)
		{
			if (UseRelationalAccessorForQuery(Query))
			{
				return _relationalAccessor.GetCommandText(Query);
			}
			return base.GetCommandText(Query);
		}

		/// <summary>
		/// Gets command text of a custom instruction
		/// </summary>
		/// <param name="Conn"> a connection</param>
		/// <param name="Instruction"> a CustomInstruction</param>
		/// <returns></returns>
		public override string GetCommandText(Connection Conn, CustomInstruction Instruction)
		{
			if (Instruction is SqlInstructionBase)
			{
				// SQL instructions are generated with the Hive dialect, while all other
				// instructions go to the OLAP base implementation.
				return _sqlgen.GenerateSql(Instruction);
			}
			return base.GetCommandText(Conn, Instruction);
		}

		/// <summary>
		/// Gets whether a provider supports a property
		/// </summary>
		/// <param name="Conn">a connection</param>
		/// <param name="Prop">a property</param>
		public override bool GetProviderSupportsProp(RelationalConnection Conn, string Prop)
		{
			return _relationalAccessor.GetProviderSupportsProp(Conn, Prop);
		}

		/// <summary>
		/// Rebuild a query based on its type. If using SqlQuery, let _relationalAccessor rebuild the query instead
		/// </summary>
		/// <param name="Query">a query</param>
		/// 
		public override void RebuildQuery(ITableQuery Query)
		{
			// Only SqlQuery is rebuilt by the relational side; QueryModifier goes to the base
			// rebuild even though it executes over ODBC.
			if (Query is SqlQuery)
			{
				_relationalAccessor.RebuildQuery(Query);
				return;
			}
			base.RebuildQuery(Query);
		}

		/// <summary>
		/// Executes a query reader dependent on whether relational accessor is the correct one to use for the query, used in DataProcessor class
		/// </summary>
		/// <param name="Query">a query</param>
		/// <param name="Handler">a RowsetReaderHandler</param>
		/// 
		public override void ExecuteQueryReader(ITableQuery Query, RowsetReaderHandler Handler)
		{
			if (UseRelationalAccessorForQuery(Query))
			{
				_relationalAccessor.ExecuteQueryReader(Query, Handler);
				return;
			}
			base.ExecuteQueryReader(Query, Handler);
		}

		/// <summary>
		/// Executes a data reader dependent on whether relational accessor is the correct one to use for the query, used in DataAccessorBase class
		/// </summary>
		/// <param name="Query">a ITableQuery</param>
		/// <param name="action">an IDataReader</param>
		/// 
		public override void ExecuteDataReader(ITableQuery Query, Action<IDataReader> action)
		{
			if (UseRelationalAccessorForQuery(Query))
			{
				_relationalAccessor.ExecuteDataReader(Query, action);
				return;
			}
			base.ExecuteDataReader(Query, action);
		}

		/// <summary>
		/// Executes a query reader using a string
		/// </summary>
		/// <param name="Conn">a relational connection</param>
		/// <param name="CommandText">given text string</param>
		/// <param name="Handler">a rowset reader handler</param>
		public override void ExecuteQueryReader(RelationalConnection Conn, string CommandText, RowsetReaderHandler Handler)
		{
			_relationalAccessor.ExecuteQueryReader(Conn, CommandText, Handler);
		}

		/// <summary>
		/// Implementation of RetrieveOlapRow, Agnostic means doesn't require a custom data API.
		/// </summary>
		/// <param name="Conn"> a connection</param>
		/// <param name="Schema">a schema</param>
		/// <param name="Restrictions">restrictions</param>
		/// <returns></returns>
		protected override Dictionary<string, string> RetrieveOlapRowImpl(Connection Conn, Guid Schema, params object[] Restrictions)
		{
			if (Schema == Schemas.Members && Restrictions.RestrictionIsType<string>((int)MembersRestrictionIndex.MEMBER_UNIQUE_NAME) && !Restrictions.RestrictionIsType<int>((int)MembersRestrictionIndex.TREE_OP))
			{
				// When a member is requested by unique name without a tree operator, a copy of the
				// restrictions is made with room for TREE_OP, so the caller's array is left
				// untouched; TREE_OP is then set to 8 before the base lookup runs.
				var restrictions = new object[Math.Max(Restrictions.Length, (int)MembersRestrictionIndex.TREE_OP + 1)];
				Array.Copy(Restrictions, restrictions, Restrictions.Length);
				restrictions[(int) MembersRestrictionIndex.TREE_OP] = 8;
				Restrictions = restrictions;
			}
			Dictionary<string, string> result = base.RetrieveOlapRowImpl(Conn, Schema, Restrictions);
			// A null result means the provider returned no row, so the code falls back to
			// searching rowsets it can list itself.
			if (result == null)
			{
				// Not found: no specialisation yet, search manually
				if (Schema == Schemas.Members)
				{
					if (Restrictions.RestrictionIsType<string>((int)MembersRestrictionIndex.MEMBER_UNIQUE_NAME))
					{
						// Trap because we should have got it from the dimension
						string measuresHierarchyUniqueName = GetCubeProp(Conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");
						// Only level 0 of the measures hierarchy is read, and the whole list is
						// cached under MEMBER_UNIQUE_NAME so that later lookups of other measures
						// can hit the cache instead of repeating this fallback.
						var measures = GetLevelMembers(Conn, measuresHierarchyUniqueName, 0);
						TryCacheOlapRowset(Conn, Schemas.Members, "MEMBER_UNIQUE_NAME", measures);
						string restrictionUniqueName = (string)Restrictions[(int)MembersRestrictionIndex.MEMBER_UNIQUE_NAME];
						// The comparison is exact string equality on the unique name, so a name
						// that differs only in case or bracket quoting is not matched here.
						var measureResult = measures.FirstOrDefault(m => m["MEMBER_UNIQUE_NAME"] == restrictionUniqueName);
						if (measureResult != null)
						{
							return measureResult;
						}
						else if (this.TryCreateSessionMemberMetadata(Conn, restrictionUniqueName, out Dictionary<string, string> member))
						{
							return member;
						}
					}
				}
				else
				{
					// dimension, hierarchies and levels that are marked invisible are hidden by usage=data
					List<Dictionary<string, string>> rows = null;
					// The index and property name stay at -1 and null for any schema other than
					// dimensions, hierarchies or levels; rows then stays null and the search below
					// is skipped.
					int restrictionIndex = -1;
					String unProp = null;
					if (Schema == Schemas.Dimensions)
					{
						rows = GetDimensions(Conn);
						restrictionIndex = (int) DimensionsRestrictionIndex.DIMENSION_UNIQUE_NAME;
						unProp = "DIMENSION_UNIQUE_NAME";
					}
					else if (Schema == Schemas.Hierarchies)
					{
						rows = GetHierarchies(Conn);
						restrictionIndex = (int) HierarchiesRestrictionIndex.HIERARCHY_UNIQUE_NAME;
						unProp = "HIERARCHY_UNIQUE_NAME";
					}
					else if (Schema == Schemas.Levels)
					{
						rows = GetLevels(Conn);
						restrictionIndex = (int) LevelsRestrictionIndex.LEVEL_UNIQUE_NAME;
						unProp = "LEVEL_UNIQUE_NAME";
					}
					// RestrictionIsType is checked before the cast, so a missing or non-string
					// restriction leaves the result null instead of throwing.
					if (rows != null && Restrictions.RestrictionIsType<string>(restrictionIndex))
					{
						string un = (string)Restrictions[restrictionIndex];
						// Only the unique name restriction is applied here, so any other
						// restrictions the caller passed are ignored by this search.
						result = rows.FirstOrDefault(r => r[unProp] == un);

						// May be null also if there are restrictions that the more specific calls can't satisfy
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Implementation of RetrieveOlapRowset, Agnostic means doesn't require a custom data API.
		/// </summary>
		/// <param name="Conn"> a connection</param>
		/// <param name="Schema">a schema</param>
		/// <param name="Restrictions">restrictions</param>
		/// <returns></returns>
		protected override List<Dictionary<string, string>> RetrieveOlapRowsetImpl(Connection Conn, Guid Schema, params object[] Restrictions)
		{
			// measures levels are virtual.  all other levels pass through to the default implementation
			if (Schema == Schemas.Members && this.AreRestrictionsForMeasuresLevel(Conn, Restrictions))
			{
				// Measures levels are answered from CreateMeasureMembers and never reach the
				// provider, so no calculations are added on this path.
				return this.CreateMeasureMembers(Conn);
			}
			else
			{
				var rowset = base.RetrieveOlapRowsetImpl(Conn, Schema, Restrictions);
				if (Schema == Schemas.Measures)
				{
					// Calculations are appended to the list in place after the provider call, so
					// cached or returned measure rowsets include them.
					this.AddCalculationsToMeasures(Conn, rowset);
				}
				return rowset;
			}
		}

		/// <summary>
		/// Gets member's children from existing member chain
		/// </summary>
		/// <param name="Conn"> a connection</param>
		/// <param name="UniqueName"> name of a unique member </param>
		/// <returns></returns>
		protected override List<Dictionary<string, string>> GetMemberChildrenImpl(Connection Conn, string UniqueName)
		{
			var children = base.GetMemberChildrenImpl(Conn, UniqueName);
			this.AddCalculationsToChildren(Conn, UniqueName, children);
			return children;
		}
		
		protected override List<Dictionary<string, string>> GetMemberChildrenImpl(Connection Conn, string UniqueName, long start, long count)
		{
			// All overloads add calculated children after the provider call, so paged results can
			// exceed count by the number of calculations.
			var children = base.GetMemberChildrenImpl(Conn, UniqueName, start, count);
			this.AddCalculationsToChildren(Conn, UniqueName, children);
			return children;
		}

		protected override List<Dictionary<string, string>> GetMemberChildrenImpl(Connection Conn, string UniqueName, long start, long count, string[] props)
		{
			var children = base.GetMemberChildrenImpl(Conn, UniqueName, start, count, props);
			this.AddCalculationsToChildren(Conn, UniqueName, children);
			return children;
		}

		protected override List<Dictionary<string, string>> GetLevelMembersImpl(Connection Conn, string Hierarchy, int LevelNumber)
		{
			// Calculations are added to non-measures levels only; measure calculations are already
			// supplied through the measures rowset, so adding them here would list them twice.
			bool isMeasures = Hierarchy == GetCubeProp(Conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");

			var levelMembers = base.GetLevelMembersImpl(Conn, Hierarchy, LevelNumber);
			if (!isMeasures)
			{
				this.AddCalculationsToLevel(Conn, Hierarchy, LevelNumber, levelMembers);
			}
			return levelMembers;
		}

		protected override List<Dictionary<string, string>> GetLevelMembersImpl(Connection Conn, string UniqueName)
		{
			// The hierarchy is resolved from the level's properties so it can be compared with the
			// cube's measures hierarchy; this costs two metadata lookups before the members are
			// fetched.
			bool isMeasures = GetLevelProp(Conn, UniqueName, "HIERARCHY_UNIQUE_NAME") == GetCubeProp(Conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");

			var levelMembers = base.GetLevelMembersImpl(Conn, UniqueName);
			if (!isMeasures)
			{
				this.AddCalculationsToLevel(Conn, UniqueName, levelMembers);
			}
			return levelMembers;
		}

		protected override List<Dictionary<string, string>> GetLevelMembersImpl(Connection Conn, string UniqueName, long start, long count)
		{
			bool isMeasures = GetLevelProp(Conn, UniqueName, "HIERARCHY_UNIQUE_NAME") == GetCubeProp(Conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");

			// With paging, calculations are still added to each returned page, so a page can hold
			// more than count rows.
			var levelMembers = base.GetLevelMembersImpl(Conn, UniqueName, start, count);
			if (!isMeasures)
			{
				this.AddCalculationsToLevel(Conn, UniqueName, levelMembers);
			}
			return levelMembers;
		}
	} // AtScaleDataAccessor class
}
