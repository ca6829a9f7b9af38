using System;
using System.Collections.Generic;
using System.Linq;

using TalmeVio;
using TalmeVio.Model;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.SpreadsheetFunctions;
using TalmeVio.SpreadsheetFunctions.Queries;
using TalmeVio.SpreadsheetFunctions.Qlik.QueryExecutors;

namespace TalmeVio.SpreadsheetFunctions.Qlik
{
	public class TwoPassQueryOptimiser : TalmeVio.SpreadsheetFunctions.Common.TwoPassQueryOptimiser
	{
		List<LookupQuery> _lookups;

		public TwoPassQueryOptimiser(Workbook wb, DataEngine de, SpreadsheetCommon ssc) : base(wb, de, ssc)
		{ }

		public override void Reset()
		{
			base.Reset();
			_lookups = new List<LookupQuery>();
		}

		public override IEnumerable<LookupQuery> Queries
		{
			get
			{
				return base.Queries.Concat(_lookups);
			}
		}

		protected override void UpdateLookupArguments(System.Int32 ConnectionID, ref System.String[] Hierarchies, ref System.String[] Members)
		{
			var conn = this.Workbook.Connections[ConnectionID];

			// Collects the positions of members that report an XL3_QLIK_DIMCELLTYPE property;
			// those pairs are removed from both arrays below.
			var dimIndexes = Members.Select((un, idx) => new { Caption = this.DataEngine.GetMemberProp(conn, un, "XL3_QLIK_DIMCELLTYPE"), idx })
									.Where(pair => pair.Caption != null)
										.Select(pair => pair.idx)
											.ToHashSet();

			// With nothing to strip, the caller's arrays are left untouched.
			if (dimIndexes.Count == 0)
				return;

			string[] tmpHeirs, tmpMems;
			// Both arrays shrink by the same count, which assumes Hierarchies and Members have
			// equal length and line up by index.
			tmpHeirs = new string[Hierarchies.Length - dimIndexes.Count];
			tmpMems = new string[Members.Length - dimIndexes.Count];

			var newIdx = 0;
			for (int w1 = 0; w1 < Hierarchies.Length; w1++)
			{
				if (!dimIndexes.Contains(w1))
				{
					tmpHeirs[newIdx] = Hierarchies[w1];
					tmpMems[newIdx] = Members[w1];
					newIdx++;
				}
			}

			Hierarchies = tmpHeirs;
			Members = tmpMems;
		}

		/// <summary>
		/// Maps each member to its level unique name, in the same order as the input.
		/// </summary>
		string[] GetTupleLevels(System.Int32 ConnectionID, System.String[] MemberUNs)
		{
			var de = this.DataEngine;
			var conn = this.Connections[ConnectionID];

			return MemberUNs.Select(
				mem =>
				{
					try
					{
						return de.GetMemberProp(conn, mem, "LEVEL_UNIQUE_NAME");
					}
					catch (MetadataException ex)
					{
						//here if member is not in hierarchy - maybe ar WITH member?

						var withMems = this.GetWithMembers(conn);

						if (withMems != null)
						{
							var measHier = de.GetCubeProp(conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");

							if (withMems.TryGetValue(measHier, out List<WithMember> memWithMems)
								&& memWithMems.Any(w => w.UniqueName == mem))
							{
								{
									return de.GetLevelProp(conn, measHier, 0, "LEVEL_UNIQUE_NAME");
								}
							}

						}

						// Anything else keeps the original MetadataException.
						throw;
					}
				}
			).ToArray();
		}

		protected override TalmeVio.SpreadsheetFunctions.Queries.LookupQuery GetLookupQuery(FormulaCell caller, System.Int32 ConnectionID, System.String[] Hierarchies, System.String[] MemberUNs, List<string> mdxmems)
		{
			LookupQuery q;

			// The search and the add both run under the lock, so the list is never read while
			// another thread adds to it, and two threads cannot add the same query.
			lock (_lookups)
			{
				if (!TryGetQuery(ConnectionID, Hierarchies, MemberUNs, _lookups, out q))
				{
					q = CreateLookupQuery(caller, ConnectionID, Hierarchies, MemberUNs);

					_lookups.Add(q);
				}
			}

			return q;
		}

		protected override bool QueriesMatch(LookupQuery q, int ConnectionID, string[] Hierarchies, string[] Members, System.Collections.Concurrent.ConcurrentDictionary<string, System.Collections.Concurrent.ConcurrentDictionary<string, WithMember>> withMems)
		{
			if (!base.QueriesMatch(q, ConnectionID, Hierarchies, Members, withMems))
				return false;

			//Compare levels - if the underlying levels of the measures on the request
			//differ - then we need to add a new Lookup! e.g. to get a revenue value during second pass
			//where revenue has multiple grains

			var lq = q as LookupQueryByLevelWithMembersOnWhere;
			if (lq != null)
			{
				//check if we got conns for the lookup query:
				var conn = this.Connections[ConnectionID];

				var measures = this.DataEngine.GetCubeProp(conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");

				// The level comparison is only made when some hierarchy is neither the measures
				// hierarchy nor an attribute hierarchy.
				if (!Hierarchies.All(hier => hier == measures || this.DataEngine.GetHierOrigin(conn, hier).IsAttributeHierarchy))
				{
					var levels = GetTupleLevels(ConnectionID, Members);

					//levels are different - so the queries don't match!
					//Argh - this is a problem for two-pass - if two QVDs have different grain then the grain of first and second pass needs to match

					if (!TalmeVio.Collections.IList.Equals<string>(lq.Levels, levels))
						return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Queries are keyed by the levels of their members rather than the members themselves, so
		/// lookups at the same grain share one query.
		/// </summary>
		protected override TalmeVio.SpreadsheetFunctions.Queries.LookupQuery CreateLookupQuery(FormulaCell caller, System.Int32 ConnectionID, System.String[] Hierarchies, System.String[] MemberUNs)
		{
			var levels = GetTupleLevels(ConnectionID, MemberUNs);
			return new LookupQueryByLevelWithMembersOnWhere(ConnectionID, Hierarchies, levels);
		}

		protected override Dictionary<string, string> GetColumnFromName(Connection conn, string colName)
		{
			return GetColumnFromName(this.DataEngine, conn, colName);
		}

		internal static Dictionary<string, string> GetColumnFromName(DataEngine de, Connection conn, string colName)
		{
			return GetColumnFromName(de, conn, colName, (tblName) => de.GetTableColumns(conn, tblName, true));
		}

		internal static Dictionary<string, string> GetMeasureFromName(DataEngine de, Connection conn, string colName)
		{
			return GetColumnFromName(de, conn, colName, (tblName) => de.GetTableMeasures(conn, tblName, true));
		}

		/// <summary>
		/// Searches the columns of every table, first by table-and-column query name, then by
		/// column name, then by caption, all ignoring case; the first match wins, so a duplicate
		/// name resolves to the earlier table.
		/// </summary>
		static Dictionary<string, string> GetColumnFromName(DataEngine de, Connection conn, string colName, Func<string, List<Dictionary<string, string>>> getColumns)
		{
			// Guess tables

			var cols = de.GetTables(conn, true).SelectMany(tbl => getColumns(tbl["XL3_TABLE_NAME"]), (tbl, col) => col).ToArray();

			var column = cols.FirstOrDefault(c => string.Equals(colName, c["XL3_TABLE_AND_COLUMN_QUERY_NAME"], StringComparison.OrdinalIgnoreCase)) ??
						cols.FirstOrDefault(c => string.Equals(colName, c["XL3_COLUMN_NAME"], StringComparison.OrdinalIgnoreCase)) ??
						cols.FirstOrDefault(c => string.Equals(colName, c["XL3_COLUMN_CAPTION"], StringComparison.OrdinalIgnoreCase));

			// No match on any of the three names is reported as a metadata error.
			if (column == null)
				throw new MetadataException("Could not find column " + colName);

			return column;
		}
	}
}
