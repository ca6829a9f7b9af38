/*
 * Serves cube-style formula cells from shared, batched queries. Sync and async lookups turn
 * captions into unique names, let a subclass adjust the arguments, find or create a LookupQuery
 * for the connection and hierarchies, and register the caller's cell ref on it. DrainAsyncQueries
 * later hands every gathered async query to its caller and starts empty collections under the same
 * lock. Time-series reads try results cached by caller ref, then the matching time-series query.
 * Other members answer from the stored member lookups and WITH MEMBER tables, keyed by connection
 * id, then hierarchy.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using TalmeVio.Data;
using TalmeVio.Data.Client;
using TalmeVio.Model;
using TalmeVio.SpreadsheetFunctions.Queries;
using TalmeVio.Xml.Serialization;
using static TalmeVio.Xml.Serialization.SerialisableObject;

namespace TalmeVio.SpreadsheetFunctions
{
	public abstract partial class TwoPassQueryOptimiser : SerialisableObject, IQueryOptimiser, IHierarchyNameFixer
	{
		public bool TryGetTimeDataSeries(
			FormulaCell caller,
			int ConnectionID,
			string Hierarchy,
			string StartMember,
			int Count,
			string Measure,
			[AllowNull] string[] Hierarchies,
			[AllowNull] string[] Members,
			[NotNullWhen(true)] out double?[] Values,
			[NotNullWhen(false)] out string Error)
		{
			string CallerRef = GetBaseCellRef(caller);

			// A cell whose values are already stored under its base ref returns at once, without
			// touching any query.
			if (m_SeriesResults.TryGetValue(CallerRef, out Values))
			{
				Error = null;
				return true;
			}

			// Hierarchies and Members are passed by ref with the measure, so the key and the name
			// conversion below use the arrays as they are after this step.
			AddMeasuresHierarchy(ConnectionID, Measure, ref Hierarchies, ref Members);

			if (m_timedataseriesqueries.TryGetValue(new TimeDataSeriesQuery.HashKey(ConnectionID, Hierarchies, Hierarchy, StartMember, Count), out var Query))
			{
				// A failed query raises its exception and reports its own function error message,
				// not the generic "#query!".
				if (Query.HasException)
				{
					OnFormulaException(Query.Exception);
					Values = null;
					Error = Query.FunctionErrorMessage;
					return false;
				}

				// Ensure we get the cell ref in the same order as was added, just in case we have re-sorted the lookup MDX
				string[] MemberUniqueNames = CaptionsToUniqueNames(caller, ConnectionID, Hierarchies, Members, Query);

				// Success needs both a cell ref for these names on the query and a stored result
				// under that ref. Otherwise control falls through to "#query!".
				if (Query.TryGetCellRef(MemberUniqueNames, out var cellRef) && m_SeriesResults.TryGetValue(cellRef, out Values))
				{
					Error = null;
					return true;
				}
			}
			// Reached when no query has this key, the query knows no cell ref for the names, or no
			// result is stored yet.
			Values = null;
			Error = "#query!";
			return false;
		}

		public IEnumerable<string> GetUsedHierarchies(Connection conn)
		{
			return (m_MemberLookups.TryGetValue(conn.Id, out var hiers))
				? hiers.Keys
				: Enumerable.Empty<string>();
		}

		public IEnumerable<string> GetUsedMembers(Connection conn)
		{
			// Flattens every caption bucket of every hierarchy on the connection to unique names.
			// Distinct drops a name stored under several captions or hierarchies.
			return (m_MemberLookups.TryGetValue(conn.Id, out var members))
				? members.Values
					.SelectMany(lookupsByCap => lookupsByCap.Values)
					.SelectMany(lookup => lookup)
					.Select(un => un.UniqueName)
					.Distinct()
				: Enumerable.Empty<string>();
		}

		public bool TryGetFormulaMember(string sheetName, Point pt, object? cellValue, out string member, string? hierUn = null)
		{
			string caption = cellValue == null ? null : cellValue.ToString();

			// We scan multiple MemberLookups to find ones that match the cell's caption (and hierarchy, if specified)
			var matches = m_MemberLookups
					.SelectMany(connHiers => connHiers.Value,
						(connHiers, hierMembers) => new { connHiers, hierMembers })
					.SelectMany(a => a.hierMembers.Value,
						(a, membersByCaption) => new { a, membersByCaption })
					.SelectMany(a => a.membersByCaption.Value,
						(a, mem) => new { a, mem })
					.Where(a => a.a.membersByCaption.Key == caption && (hierUn == null || a.a.a.hierMembers.Key == hierUn))
					.Select(a => new { conn = a.a.a.connHiers.Key, hier = a.a.a.hierMembers.Key, mem = a.mem })
					.ToArray();

			// No stored member has this caption, so the cell's formula is not parsed at all.
			if (matches.Length == 0)
			{
				member = null;
				return false;
			}

			// The caption matches only gate this step. The returned member comes from
			// re-evaluating the cell's own formula.
			var range = Workbook.Worksheets[sheetName].Cells[pt];
			string formula = range.Formula;

			if (string.IsNullOrEmpty(formula) || formula[0] != '=')
			{
				member = null;
				return false;
			}

			TalmeVio.Model.Workbook.ArgumentSnifferInfo.FormulaSniffingTypes functionType = default;
			int connectionId = 0;
			string cubeFunctionText = null;
			string[] resultMemberUniqueNames = null;
			int? startArrayIndex = null;
			int? arrayCount = null;

			try
			{
				// A formula the sniffer rejects, or one that throws while being sniffed (see the
				// catch), counts as no member.
				if (!Workbook.ArgumentSniffer.EvaluateXL3MemberFormula(range, out functionType, out connectionId, out cubeFunctionText, out resultMemberUniqueNames, out startArrayIndex, out arrayCount))
				{
					member = null;
					return false;
				}
			}
			catch
			{
				member = null;
				return false;
			}

			// One unique name is returned as is. Several become one aggregate member.
			if (resultMemberUniqueNames.Length == 1)
			{
				member = resultMemberUniqueNames[0];
				return true;
			}

			var conn = Workbook.Connections[connectionId];

			// it's either the MDX COLON or single instance of the member formula
			member = DataEngine.CreateMdxColonMember(conn, resultMemberUniqueNames.Join(", ", "Aggregate({", "})"), range.Text);
			return true;
		}

		public bool TryGetWithMember(Connection conn, string Member, out string[] Members)
		{
			if (TryGetWithMember(conn, Member, out WithMember wm))
			{
				// Hands back a new array built from the stored unique names.
				Members = wm.MemberUniqueNames.ToArray();
				return true;
			}
			Members = null;
			return false;
		}

		public bool TryGetWithMember(Connection conn, string Member, out WithMember wm)
		{
			// WITH MEMBER may include dimension specific members with identical names
			// but different WithMemberDefinition along other dimensions.
			if (m_WithMembers.TryGetValue(conn.Id, out var hierarchies))
			{
				// Searches every hierarchy of the connection, so the first entry with this unique
				// name wins. FirstOrDefault yields the default WithMember when none matches.
				wm = hierarchies.Values
						.SelectMany(hierMems => hierMems, (hierMems, withMem) => new { hierMems, withMem })
						.Where(a => a.withMem.Value.UniqueName == Member)
						.Select(a => a.withMem.Value)
						.FirstOrDefault();
				// Success is judged by comparing the found entry's name with Member, so the
				// default result from an empty search counts as a miss.
				return wm.UniqueName == Member;
			}
			wm = default(WithMember);
			return false;
		}

		public bool TryGetWithSet(Connection conn, string hierarchy, string name, out string mdx)
		{
			if (!TryGetWithSet(conn, hierarchy, name, out WithMember wm))
			{
				mdx = null;
				return false;
			}

			mdx = wm.Mdx;
			return true;
		}

		private bool TryGetWithSet(
			Connection conn,
			string hierarchy,
			string name,
			out WithMember wm)
		{
			// The lookup goes connection id, then hierarchy, then name. A miss at any level resets
			// wm to its default.
			if (!m_WithMembers.TryGetValue(conn.Id, out var hierarchyWithMembers)
				|| !hierarchyWithMembers.TryGetValue(hierarchy, out var withMembers)
				|| !withMembers.TryGetValue(name, out wm))
			{
				wm = default(WithMember);
				return false;
			}
			return true;
		}

		/// <summary>
		/// This hook does nothing here. It runs after caption conversion, so an override receives
		/// unique names in Members.
		/// </summary>
		protected virtual void UpdateLookupArguments(int ConnectionID, ref string[] Hierarchies, ref string[] Members)
		{
		}

		public void AddLookup(FormulaCell caller, int ConnectionID, string[] Hierarchies, string[] Members)
		{
			var MemberUniqueNames = CaptionsToUniqueNames(caller, ConnectionID, Hierarchies, Members, out var mdxmems);

			UpdateLookupArguments(ConnectionID, ref Hierarchies, ref MemberUniqueNames);

			var query = GetLookupQuery(caller, ConnectionID, Hierarchies, MemberUniqueNames, mdxmems);

			// The cell ref is built from the original captions, not the converted unique names.
			string cellRef = GenerateCellRef(ConnectionID, Hierarchies, Members, caller);

			query.AddRequest(MemberUniqueNames, cellRef);

			// Only the sync path registers the caller as a two-pass cell.
			Workbook.AddTwoPassCell(caller.Worksheet, caller.Row, caller.Column, false);
		}

		public TaskCompletionSource<LookupResultPayload> AddLookupAsync(FormulaCell caller, int ConnectionID, string[] Hierarchies, string[] Members)
		{
			var MemberUniqueNames = CaptionsToUniqueNames(caller, ConnectionID, Hierarchies, Members, out var mdxmems);

			UpdateLookupArguments(ConnectionID, ref Hierarchies, ref MemberUniqueNames);

			var query = GetLookupQueryAsync(caller, ConnectionID, Hierarchies, MemberUniqueNames, mdxmems);

			string cellRef = GenerateCellRef(ConnectionID, Hierarchies, Members, caller);
			// The returned completion source is completed when the query's results are handled.
			return query.AddRequestAsync(MemberUniqueNames, cellRef);
		}

		protected virtual LookupQuery GetLookupQueryAsync(FormulaCell caller, int ConnectionID, string[] Hierarchies, string[] MemberUNs, List<string> mdxmems)
		{
			// This takes the same lock as DrainAsyncQueries, so a request cannot land on a query
			// that has already been swapped out.
			lock (m_asyncQueriesSwapLock)
			{
				LookupQuery query;

				// Connections with this flag keep a list searched by hierarchies and member names.
				// Other connections share one query for each connection and hierarchy set.
				if (ConnectionHasHierarchiesAutoExistsBug(Connections[ConnectionID]))
				{
					if (!TryGetQuery(ConnectionID, Hierarchies, MemberUNs, m_asyncQueriesByDim, out query))
					{
						query = CreateLookupQuery(caller, ConnectionID, Hierarchies, MemberUNs);
						m_asyncQueriesByDim.Add(query);
					}

					if (mdxmems != null)
					{
						// This path appends without locking the list, unlike the branch below.
						query.MdxColonWithMembers.AddRange(mdxmems);
					}
				}
				else
				{
					var hashkey = new LookupQuery.HashKeyByID(ConnectionID, Hierarchies);
					if (!m_asyncQueries.TryGetValue(hashkey, out query))
					{
						// GetOrAdd stays correct if another thread adds the same key between the
						// check and the add. The factory can then run more than once, but only one
						// query is kept.
						query = m_asyncQueries.GetOrAdd(hashkey, k => CreateLookupQuery(caller, ConnectionID, Hierarchies, MemberUNs));
					}

					if (mdxmems != null)
					{
						// The list is shared by every caller that gets this query, so appends are
						// serialised on it.
						lock (query.MdxColonWithMembers)
						{
							query.MdxColonWithMembers.AddRange(mdxmems);
						}
					}
				}

				return query;
			}
		}

		public IReadOnlyList<LookupQuery> DrainAsyncQueries()
		{
			// Atomically swap out the queries that need running for a new dictionary
			// This only happens at start of calc, or when a dimension changes during a calc
			// (if the user has asked to check for dimension changes during calc)
			lock (m_asyncQueriesSwapLock)
			{
				// We cannot dispose of queries at this point just in case some other thread
				//  is using one of them while waiting for the lock. So we just create a
				//  new Dictionary, and the worker thread handles cancelling / disposing them.
				List<LookupQuery> result = new(m_asyncQueries.Count + m_asyncQueriesByDim.Count);
				// The result is sized for both collections. Queries from both kinds of connection
				// are returned together.
				result.AddRange(m_asyncQueries.Values);
				result.AddRange(m_asyncQueriesByDim);

				// Fresh collections replace the old ones. The drained queries now live only in the
				// returned list.
				m_asyncQueries = new();
				m_asyncQueriesByDim = new();

				return result;
			}
		}
	}
}
