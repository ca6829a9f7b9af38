/*
 * Resolves member captions typed into spreadsheet formulas into unique member names for a
 * connection, then runs and caches the rank, MDX set, MDX axis, MDX value, array and data-series
 * lookups that depend on them. Caption resolution tries several sources in order: captions
 * recorded for earlier lookup cells, KPI names, MDX-colon and DAX-colon expressions (turned into
 * temporary with-member definitions), calculated measures, dimension aliases, and finally the
 * engine's own name fixing with optional validation. Query lookups share one query per key through
 * ConcurrentDictionary.GetOrAdd with Lazy values. Each member they find is recorded with
 * StoreMemberLookup, so a later caption lookup can trace a caption back to the cell that produced
 * it. Data series are registered in one pass and read back later from m_SeriesResults, which is
 * why their cells are marked as two-pass.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.SpreadsheetFunctions
{

	public abstract partial class TwoPassQueryOptimiser : SerialisableObject, IQueryOptimiser, IHierarchyNameFixer
	{
		/// <summary>
		/// Returns one unique name per entry of Members, using HierUns[i] as that member's
		/// hierarchy, so Hierarchies must yield at least one fixed name per member. The out list
		/// stays null unless some member is an MDX-colon or DAX-colon expression; in that case it
		/// holds the with-member definitions the query must include for the returned temporary
		/// names to resolve.
		/// </summary>
		public string[] CaptionsToUniqueNames(FormulaCell caller, int ConnectionID, string[] Hierarchies, string[] Members, out List<string> MdxColonMemberDefinitions)
		{
			Connection conn = Connections[ConnectionID];

			// Callers test this for null to tell whether any with-member definitions are needed.
			MdxColonMemberDefinitions = null;

			string[] UniqueNames = new string[Members.Length];
			string[] HierUns = FixHierNames(conn, Hierarchies);
			ConcurrentSet<string> kpiLookup;
			// kpiLookup stays null when the connection has no KPI set, which the check further
			// down allows for.
			m_KpiMemberLookups.TryGetValue(ConnectionID, out kpiLookup);

			for (int i = 0; i < Members.Length; i++)
			{
				string Member = Members[i];
				string HierUP = HierUns[i];
				string UniqueName;
				// A null member goes straight to the hierarchy default. An empty string is first
				// looked up as a caption that must match a referenced lookup cell exactly, and
				// only falls back to the default member if that fails.
				if (string.IsNullOrEmpty(Member))
				{
					//blank string or possibly NULL
					if (Member == null || !TryGetUniqueNameFromCaption(caller, ConnectionID, HierUP, Member, true, out UniqueName))
					{
						UniqueName = GetDefaultMember(ConnectionID, HierUP);
					}
				}
				else
				{
					// Values that Errors.IsError flags are rejected before any lookup, so an
					// upstream error surfaces as a MetadataException instead of being treated as a
					// caption.
					if (Errors.IsError(Member))
					{
						throw new TalmeVio.Data.Access.MetadataException("Member " + Member + " was not valid.");
					}

					// A non-exact caption lookup returns true whenever at least one recorded
					// lookup exists for this caption, so every later branch only runs for captions
					// never recorded on this connection and hierarchy.
					if (!TryGetUniqueNameFromCaption(caller, ConnectionID, HierUP, Member, false, out UniqueName))
					{
						//Maybe it was already a Unique Name of a Member
						if (kpiLookup != null && kpiLookup.Contains(Member))
						{
							UniqueName = Member;
						}
						else
						{
							//special case - MDX colon - runtime semantics require it to live in a member definition
							string mdx;
							string tablename;
							bool isMeasure;
							// For an MDX-colon expression, the temporary with-member's unique name
							// replaces the member, and its definition is queued for the query. For
							// a set, the definition aggregates the set.
							if (DataEngine.IsMdxColonMemberOrSet(conn, Member, out mdx, out tablename, out isMeasure))
							{
								// Create \with member
								if (MdxColonMemberDefinitions == null)
								{
									MdxColonMemberDefinitions = new List<string>();
								}
								string tempMemName = GetWithMemberUniqueName(conn, HierUP, true).Item1;
								string withMemberDefinition = GetMdxColonMemberDefinition(conn, mdx, isMeasure, tempMemName);
								MdxColonMemberDefinitions.Add(withMemberDefinition);
								UniqueName = tempMemName;
							}
							else if (DataEngine.IsDaxColonMeasure(conn, Member, out string caption, out string dax))
							{
								// Create \with member
								if (MdxColonMemberDefinitions == null)
								{
									MdxColonMemberDefinitions = new List<string>();
								}
								(string tempMemName, string tempCap) = GetWithMemberUniqueName(conn, HierUP, true);
								string withMemberDefinition = GetDaxColonMemberDefinition(conn, dax, tempCap);
								MdxColonMemberDefinitions.Add(withMemberDefinition);
								UniqueName = tempMemName;
							}
							else if (HasCalcMeasures && m_CalcMeasures.TryGetValue(Member, out CalcMemberFunctionBase calcMeasure))
							{
								// Calcmeasure
								UniqueName = calcMeasure.ResolveWithMemberUniqueName(DataEngine, conn);
							}
							// Check if it is a "Dimension Alias"
							else if (!DataEngine.TryGetUniqueNameFromAlias(conn, HierUP, Member, out UniqueName))
							{
								// Standard
								string MemberFix = RemoveGridPrefix(Member);

								// Standard path: strip any grid prefix, then let the engine
								// qualify the name against the hierarchy.
								UniqueName = DataEngine.FixMemberNameForQuery(conn, MemberFix, HierUP);
								// Validation costs one property lookup per member. The hierarchy
								// check needs both options enabled, and it compares the two
								// HIERARCHY_UNIQUE_NAME values with ordinal, case-sensitive string
								// inequality.
								if (Workbook.FormulaOptions.ValidateMembers)
								{
									if (DataEngine.GetMemberProp(conn, UniqueName, "MEMBER_UNIQUE_NAME") == null)
									{
										throw new TalmeVio.Data.Access.MetadataException("Member " + UniqueName + " was not valid.");
									}

									if (Workbook.FormulaOptions.ValidateMemberHierarchies && DataEngine.GetMemberProp(conn, UniqueName, "HIERARCHY_UNIQUE_NAME") != DataEngine.GetHierProp(conn, HierUP, "HIERARCHY_UNIQUE_NAME"))
									{
										throw new TalmeVio.Data.Access.MetadataException("Member " + UniqueName + " is not in the hierarchy" + HierUP + ".");
									}
								}
							}
						}
					}
				}
				UniqueNames[i] = UniqueName;
			}

			return UniqueNames;
		}


		/// <summary>
		/// When the flag is true the expression is first passed through AggregateMdxSet. The result
		/// reads "member &lt;tempMemName&gt; as &lt;wrapped expression&gt;".
		/// </summary>
		protected virtual string GetMdxColonMemberDefinition(Connection conn, string mdx, bool isSet, string tempMemName)
		{
			if (isSet)
			{
				mdx = AggregateMdxSet(mdx);
			}
			return "member " + tempMemName + " as " + WrapWithExpression(conn, mdx);
		}

		/// <summary>
		/// The measure is attached to the first table GetTables returns, giving text like "measure
		/// &lt;table query name&gt;[&lt;tempCap&gt;] = &lt;dax&gt;". First() throws
		/// InvalidOperationException if the connection reports no tables.
		/// </summary>
		protected virtual string GetDaxColonMemberDefinition(Connection conn, string dax, string tempCap)
		{
			var tables = DataEngine.GetTables(conn, false);
			var oTable = tables.First();
			return "measure " + oTable["XL3_TABLE_QUERY_NAME"] + "[" + tempCap + "] = " + dax;
		}

		/// <summary>
		/// The default ignores the connection and uses the static QueryOptimiser rules; being
		/// virtual, overrides can use connection metadata instead.
		/// </summary>
		public virtual string[] FixHierNames(Connection conn, string[] Hierarchies)
		{
			return QueryOptimiser.FixHierNames(Hierarchies);
		}

		/// <summary>
		/// Single-name wrapper over FixHierNames, so overrides of that method apply here too.
		/// </summary>
		public string FixHierName(Connection conn, string Hier)
		{
			return FixHierNames(conn, new string[] { Hier })[0];
		}

		/// <summary>
		/// Each input is matched, case-insensitively and in this order, as a hierarchy unique name,
		/// a hierarchy caption, a dimension caption (giving its default hierarchy), or a dimension
		/// unique name (giving its default hierarchy). Anything unmatched passes through unchanged.
		/// All results then go through FixHierNames.
		/// </summary>
		public string[] GetHierarchyUniqueNames(Connection conn, string[] Hierarchies)
		{
			//This function is to cover the PFP case of Locked hier passed as Unique name instead of a caption
			var hiersDim = DataEngine.GetDimensions(conn);
			var hiers = DataEngine.GetHierarchies(conn);

			var hierarchyUniqueNames = new HashSet<string>(hiers.Select(h => h["HIERARCHY_UNIQUE_NAME"]), StringComparer.OrdinalIgnoreCase);

			// Grouping before ToDictionary lets duplicate captions through: the first hierarchy
			// listed with a caption wins.
			var hierCaptionToUnique = hiers
				.GroupBy(h => h["HIERARCHY_CAPTION"], StringComparer.OrdinalIgnoreCase)
				.ToDictionary(grp => grp.Key, grp => grp.First()["HIERARCHY_UNIQUE_NAME"], StringComparer.OrdinalIgnoreCase);

			var dimCaptionToHier = hiersDim
				.GroupBy(d => d["DIMENSION_CAPTION"], StringComparer.OrdinalIgnoreCase)
				.ToDictionary(grp => grp.Key, grp => grp.First()["DEFAULT_HIERARCHY"], StringComparer.OrdinalIgnoreCase);

			// Unlike the caption maps, this ToDictionary throws ArgumentException if two dimension
			// unique names differ only by case.
			var dimUniqueToHier = hiersDim
				.ToDictionary(d => d["DIMENSION_UNIQUE_NAME"], d => d["DEFAULT_HIERARCHY"], StringComparer.OrdinalIgnoreCase);


			var uniqueNames = new string[Hierarchies.Length];
			for (int i = 0; i < uniqueNames.Length; i++)
			{
				var hier = Hierarchies[i];
				string hierarchyUniqueName;
				if (hierarchyUniqueNames.Contains(hier))
				{
					hierarchyUniqueName = hier;
				}
				else if (hierCaptionToUnique.TryGetValue(hier, out string s))
				{
					hierarchyUniqueName = s;
				}
				else if (dimCaptionToHier.TryGetValue(hier, out s))
				{
					hierarchyUniqueName = s;
				}
				else if (dimUniqueToHier.TryGetValue(hier, out s))
				{
					hierarchyUniqueName = s;
				}
				else
				{
					hierarchyUniqueName = hier;
				}

				uniqueNames[i] = hierarchyUniqueName;
			}

			uniqueNames = FixHierNames(conn, uniqueNames);
			return uniqueNames;
		}

		/// <summary>
		/// Interlocked.Increment gives every call a distinct value even when formulas are evaluated
		/// on several threads.
		/// </summary>
		private int GetWithMemberIndex()
		{
			return Interlocked.Increment(ref m_TempWithMemIndex);
		}

		/// <summary>
		/// The lookup is nested: connection, then hierarchy unique name, then caption, then the
		/// MemberLookup entries recorded for that caption. Every level must exist, and the whole
		/// lookup is skipped when CheckForNonUniqueCaptions is off. In exact mode a name comes back
		/// only if the caller's formula references one of the recorded cells.
		/// </summary>
		private bool TryGetUniqueNameFromCaption(FormulaCell caller, int Connection, string HierarchyUN, string Caption
			, bool RequireExactLookupCell, out string UniqueName)
		{
			if (!CheckForNonUniqueCaptions)
			{
				UniqueName = null;
				return false;
			}
			ConcurrentDictionary<string, ConcurrentDictionary<string, ConcurrentMemberCollection<MemberLookup, string>>> ConnLookup;
			if (!m_MemberLookups.TryGetValue(Connection, out ConnLookup))
			{
				UniqueName = null;
				return false;
			}
			ConcurrentDictionary<string, ConcurrentMemberCollection<MemberLookup, string>> ConnHierLookup;
			if (!ConnLookup.TryGetValue(HierarchyUN, out ConnHierLookup))
			{
				UniqueName = null;
				return false;
			}
			ConcurrentMemberCollection<MemberLookup, string> Lookups;
			if (!ConnHierLookup.TryGetValue(Caption, out Lookups))
			{
				UniqueName = null;
				return false;
			}

			if (RequireExactLookupCell)
			{
				return TryGetExactLookupCell(caller, Lookups, out UniqueName);
			}
			else
			{
				// Zero entries fails. One entry, or several that all agree, gives Match. When
				// entries disagree, the one whose cell the formula references is preferred, and
				// Match is used otherwise, so this branch returns true whenever entries exist.
				switch (Lookups.Count)
				{
					case 0:
						UniqueName = null;
						return false;
					case 1:
						UniqueName = Lookups.Match;
						return true;
					default:
						if (Lookups.AllTheSame)
						{
							UniqueName = Lookups.Match;
							return true;
						}

						if (TryGetExactLookupCell(caller, Lookups, out UniqueName))
							return true;


						UniqueName = Lookups.Match;
						return true;
				}
			}
		}

		/// <summary>
		/// The first scan looks for a direct cell reference to a recorded lookup cell in the
		/// caller's formula. The second looks for a named range sitting on the same worksheet, row
		/// and column as a recorded lookup and referenced by name in the formula.
		/// </summary>
		private bool TryGetExactLookupCell(FormulaCell caller, ConcurrentMemberCollection<MemberLookup, string> Lookups, out string UniqueName)
		{
			foreach (var ml in Lookups)
			{
				// For row index 4 with separator ',', the pattern matches text such as "(X5," or
				// "!$X$5)", where X is ColumnLetter's result. A reference needs a delimiter on
				// both sides, so one at the very start or end of the formula text is not matched.
				var reg = MakeRegEx(ml.Column, ml.Row, SSC.ListSeparator);
				var match = reg.Match(caller.Formula);
				if (match.Success && IsSameWorksheet(ml, caller, match))
				{
					UniqueName = ml.UniqueName;
					return true;
				}
			}

			// The named-range copy is refreshed before it is enumerated.
			PopulateNamedRangesCopy();
			foreach (var nm in m_NamedRangesCopy)
			{
				foreach (var ml in Lookups)
				{
					if (nm.Worksheet != ml.Worksheet)
						continue;

					if ((nm.Column != ml.Column) || (nm.Row != ml.Row))
						continue;

					var reg = MakeRegEx(nm, SSC.ListSeparator);
					if (reg.IsMatch(caller.Formula))
					{
						UniqueName = ml.UniqueName;
						return true;
					}
				}
			}

			UniqueName = null;
			return false;
		}

		/// <summary>
		/// A match that begins with '!' is sheet-qualified, so the sheet name is read from the
		/// formula text just before it. An unqualified match refers to the caller's own worksheet.
		/// Names are compared with current-culture, case-insensitive rules.
		/// </summary>
		private bool IsSameWorksheet(MemberLookup ml, FormulaCell caller, Match match)
		{
			string worksheet;

			if (match.Value[0] == '!')
			{
				//look backwards until we find a sheet name prefix outside quotes
				bool isInQuotes = false;
				int start = 0;
				// Scanning backwards from the '!', each apostrophe toggles the quoted state, and
				// the scan stops at the first prefix character found outside quotes. If none is
				// found, the sheet name starts at index 0.
				for (int i = match.Index - 1; i >= 0; i--)
				{
					char c = caller.Formula[i];
					if (c == '\'')
					{
						isInQuotes = !isInQuotes;
					}
					else if (!isInQuotes && _sheetNamePrefixes.Contains(c))
					{
						start = i + 1;
						break;
					}
				}
				worksheet = caller.Formula.Substring(start, match.Index - start);
				// A quoted name such as 'My ''Q'' Sheet' becomes My 'Q' Sheet. The length test
				// leaves a bare '' unchanged.
				if (worksheet.Length > 2 && worksheet[0] == '\'' && worksheet[worksheet.Length - 1] == '\'')
					worksheet = worksheet.Substring(1, worksheet.Length - 2).Replace("''", "'");
			}
			else
			{
				worksheet = caller.Worksheet;
			}

			return string.Equals(ml.Worksheet, worksheet, StringComparison.CurrentCultureIgnoreCase);
		}

		private static Regex MakeRegEx(int col, int row, char argDelim)
		{
			//Currently assumes [Worksheet!]Column[Row]
			string rowRef = (row + 1).ToString();
			string colRef = SpreadsheetCommon.ColumnLetter(col);
			return new Regex("[ " + argDelim + "!\\(]\\$?" + colRef + @"\$?" + rowRef + "[ " + argDelim + @"\)]", RegexOptions.IgnoreCase);
		}

		private static Regex MakeRegEx(NamedRange name, char argDelim)
		{
			return MakeRegEx(name.Name, argDelim);
		}


		/// <summary>
		/// The name is inserted into the pattern as written. Only a space, the list separator or
		/// '(' may precede it, so a sheet-qualified name reference does not match.
		/// </summary>
		private static Regex MakeRegEx(string name, char argDelim)
		{
			string middleStr = name;

			return new Regex("[ " + argDelim + @"\(]" + middleStr + "[ " + argDelim + @"\)]", RegexOptions.IgnoreCase);
		}


		/// <summary>
		/// Builds a new dictionary keyed by hierarchy, with each hierarchy's with-members copied
		/// into a list. Returns null when the connection has none registered.
		/// </summary>
		public IDictionary<string, List<WithMember>> GetWithMembers(Connection conn)
		{
			if (m_WithMembers.TryGetValue(conn.Id, out ConcurrentDictionary<string, ConcurrentDictionary<string, WithMember>> conWith))
			{
				var withMems = new Dictionary<string, List<WithMember>>();
				foreach (var kv in conWith)
				{
					withMems.Add(kv.Key, kv.Value.Values.ToList());
				}

				return withMems;
			}

			return null;
		}

		/// <summary>
		/// Null when the connection has no with-members, or none for this hierarchy.
		/// </summary>
		public List<WithMember> GetWithMembers(Connection conn, string Hierarchy)
		{
			List<WithMember> withs = null;
			var allWiths = GetWithMembers(conn);
			allWiths?.TryGetValue(Hierarchy, out withs);

			return withs;
		}

		/// <summary>
		/// RankIndex is 1-based and passed to the query as RankIndex - 1. A found member is
		/// converted to its caption with format 0 and recorded against the fixed rank hierarchy, so
		/// later caption lookups can resolve it back to this cell. A metadata failure while getting
		/// the caption yields "#mem!".
		/// </summary>
		public RankingReturnTypes TryGetRankMember(FormulaCell caller, int ConnectionID, int RankIndex, int RankingType
			, int RankCount, string Measure, string RankHierarchy, string RankMembers, string[] Hierarchies, string[] Members
			, out string Caption, out string Error)
		{
			TalmeVio.SpreadsheetFunctions.Queries.RankingQuery query = GetRankingQuery(caller, ConnectionID, RankIndex
				, RankingType, RankCount, Measure, RankHierarchy, RankMembers, Hierarchies, Members);

			if (query.HasException)
			{
				OnFormulaException(query.Exception);
				Caption = null;
				Error = query.FunctionErrorMessage;
				return RankingReturnTypes.Error;
			}

			string un;
			RankingReturnTypes rtn = query.TryGetMember(RankIndex - 1, out un, out Error);
			if (rtn == RankingReturnTypes.MemberFound)
			{
				string RankHierUN = FixHierName(Connections[ConnectionID], RankHierarchy);
				try
				{
					Caption = UniqueNameToCaption(ConnectionID, un, 0);
				}
				catch (TalmeVio.Data.Access.MetadataException)
				{
					Caption = null;
					Error = "#mem!";
					return RankingReturnTypes.Error;
				}
				StoreMemberLookup(ConnectionID, RankHierUN, un, caller, Caption);
			}
			else if (rtn == RankingReturnTypes.NotEnoughMembers)
			{
				Caption = null;
			}
			else
			{
				Caption = null;
			}

			return rtn;
		}

		public RankingReturnTypes TryGetRankValue(FormulaCell caller, int ConnectionID, int RankIndex, int RankingType
			, int RankCount, string Measure, string RankHierarchy, string RankMembers, string[] Hierarchies
			, string[] Members, out double? Value, out string Error)
		{
			TalmeVio.SpreadsheetFunctions.Queries.RankingQuery query = GetRankingQuery(caller, ConnectionID, RankIndex
				, RankingType, RankCount, Measure, RankHierarchy, RankMembers, Hierarchies, Members);
			if (query.HasException)
			{
				OnFormulaException(query.Exception);
				Value = null;
				Error = query.FunctionErrorMessage;
				return RankingReturnTypes.Error;
			}

			return query.TryGetValue(RankIndex - 1, out Value, out Error);
		}

		/// <summary>
		/// RankIndex is not part of the key, so every rank position of the same ranking shares one
		/// query. Lazy's default thread-safe mode ensures CreateAndRunRanking runs once for the
		/// stored entry, with the caller of whichever request created it. A Lazy is allocated on
		/// every call even when an existing entry is returned.
		/// </summary>
		private TalmeVio.SpreadsheetFunctions.Queries.RankingQuery GetRankingQuery(FormulaCell caller, int ConnectionID, int RankIndex
			, int RankingType, int RankCount, string Measure, string RankHierarchy, string RankMembers
			, string[] Hierarchies, string[] Members)
		{
			var rtn = m_rankqueries.GetOrAdd(
				new Queries.RankingQuery.HashKey(ConnectionID, RankingType, RankCount, Measure
					, RankHierarchy, RankMembers, Hierarchies, Members)
				, new Lazy<TalmeVio.SpreadsheetFunctions.Queries.RankingQuery>(() => CreateAndRunRanking(caller, ConnectionID, RankIndex, RankingType
					, RankCount, Measure, RankHierarchy, RankMembers, Hierarchies, Members))
				).Value;

			return rtn;
		}

		/// <summary>
		/// The measure is resolved against the cube's measures hierarchy and the filter members
		/// against their hierarchies. Member with-definitions are appended before the measure's.
		/// Members must be set before ParseRankingSelectionString, and the query is handed to
		/// OnRankingQueryExecutionRequired last.
		/// </summary>
		private TalmeVio.SpreadsheetFunctions.Queries.RankingQuery CreateAndRunRanking(
			FormulaCell caller, int ConnectionID, int RankIndex
			, int RankingType, int RankCount, string Measure, string RankHierarchy, string RankMembers
			, string[] Hierarchies, string[] Members)
		{
			TalmeVio.Data.Connection conn = Connections[ConnectionID];

			Measure = CaptionToUniqueName(caller, ConnectionID, DataEngine.GetCubeProp(conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME"), Measure, out List<string> withMeas);
			string[] members = CaptionsToUniqueNames(caller, ConnectionID, Hierarchies, Members, out List<string> withMems);

			var query = new TalmeVio.SpreadsheetFunctions.Queries.RankingQuery(ConnectionID, RankingType, RankCount
				, Measure, RankHierarchy, RankMembers, Hierarchies);

			if (withMems != null)
				query.MdxColonWithMembers.AddRange(withMems);

			if (withMeas != null)
				query.MdxColonWithMembers.AddRange(withMeas);

			query.Members = members;

			query.ParseRankingSelectionString(DataEngine, conn, this, caller);

			OnRankingQueryExecutionRequired(conn, query);

			return query;
		}

		/// <summary>
		/// Get the Caption for a Mdx Set Position lookup
		/// </summary>
		/// <param name="caller">Sheet, Row, and Column of cells for the caller</param>
		/// <param name="ConnectionID">Id of the Connection to the Olap DB</param>
		/// <param name="Set">Mdx set to retrieve members from</param>
		/// <param name="Position">Position in the set of the member to retrieve</param>
		/// <param name="Format">Behaviour flags for returned caption</param>
		/// <param name="Hierarchies">Set of Hierarchies for defining the selection over</param>
		/// <param name="Members">Set of member captions</param>
		/// <param name="Caption">Returned value for caption</param>
		/// <param name="Error">Returned error string if value cannot be resolved</param>
		/// <returns></returns>
		public bool GetMdxSetLookup(FormulaCell caller, int ConnectionID, string Set, int Position, int Format
			, string[] Hierarchies, string[] Members, out string Caption, out string Error)
		{
			Connection conn = Connections[ConnectionID];

			// Captions are resolved on every call, before the cache lookup, but the cache key uses
			// the raw captions rather than these unique names.
			string[] MemUNs = CaptionsToUniqueNames(caller, ConnectionID, Hierarchies, Members, out List<string> MdxWithMems);

			TalmeVio.SpreadsheetFunctions.Queries.MdxSetQuery query = m_mdxsetqueries.GetOrAdd(
				new TalmeVio.SpreadsheetFunctions.Queries.MdxSetQuery.HashKey(ConnectionID, Set, Hierarchies, Members),
				new Lazy<TalmeVio.SpreadsheetFunctions.Queries.MdxSetQuery>(() =>
				{
					var rq = new TalmeVio.SpreadsheetFunctions.Queries.MdxSetQuery(ConnectionID, Set, Hierarchies, MemUNs);
					if (MdxWithMems != null)
						rq.MdxColonWithMembers.AddRange(MdxWithMems);

					OnMdxSetQueryExecutionRequired(conn, rq);
					return rq;
				})).Value;

			if (query.HasException)
			{
				OnFormulaException(query.Exception);
				Caption = null;
				Error = query.FunctionErrorMessage;
				return false;
			}

			string memUN;
			// Set lookups always read axis 0, dimension 0, and Position indexes within that set.
			bool found = query.TryGetMember(0, 0, Position, out memUN, out Error);
			if (found)
			{
				string HierUN = query.GetHierarchy(0, 0);
				Caption = UniqueNameToCaption(ConnectionID, memUN, Format);
				StoreMemberLookup(ConnectionID, HierUN, memUN, caller, Caption);
			}
			else
			{
				Caption = null;
			}

			return found;
		}

		/// <summary>
		/// Get the Caption for an Mdx Axis Member Position lookup
		/// </summary>
		/// <param name="ConnectionID"></param>
		/// <param name="Mdx"></param>
		/// <param name="Axis"></param>
		/// <param name="Dimension"></param>
		/// <param name="Position"></param>
		/// <param name="Format"></param>
		/// <param name="caller">Worksheet, row and column of the caller</param>
		/// <param name="Caption"></param>
		/// <param name="Error"></param>
		/// <returns></returns>
		public bool GetMdxMemberLookup(int ConnectionID, string Mdx, int Axis, int Dimension, int Position
			, int Format, FormulaCell caller, out string Caption, out string Error)
		{
			Connection conn = Connections[ConnectionID];
			// This shares m_mdxqueries with GetMdxLookup, keyed only by connection and MDX text,
			// so member and value lookups over identical MDX reuse one execution.
			TalmeVio.SpreadsheetFunctions.Queries.MdxQuery query = m_mdxqueries.GetOrAdd(
				new TalmeVio.SpreadsheetFunctions.Queries.MdxQuery.HashKey(ConnectionID, Mdx),
				new Lazy<TalmeVio.SpreadsheetFunctions.Queries.MdxQuery>(() =>
				{
					var rq = new TalmeVio.SpreadsheetFunctions.Queries.MdxQuery(ConnectionID, Mdx);
					OnMdxQueryExecutionRequired(conn, rq);
					return rq;
				})).Value;

			if (query.HasException)
			{
				OnFormulaException(query.Exception);
				Caption = null;
				Error = query.FunctionErrorMessage;
				return false;
			}

			string memUN;
			bool found = query.TryGetMember(Axis, Dimension, Position, out memUN, out Error);

			if (found)
			{
				string HierUN = query.GetHierarchy(Axis, Dimension);
				Caption = UniqueNameToCaption(ConnectionID, memUN, Format);
				StoreMemberLookup(ConnectionID, HierUN, memUN, caller, Caption);
			}
			else
			{
				Caption = null;
			}
			return found;
		}

		/// <summary>
		/// Run an Mdx Query for a value lookup
		/// </summary>
		/// <param name="ConnectionID"></param>
		/// <param name="Mdx"></param>
		/// <param name="Column"></param>
		/// <param name="Row"></param>
		/// <param name="Value"></param>
		/// <param name="Text"></param>
		/// <param name="Error"></param>
		/// <returns></returns>
		public bool GetMdxLookup(int ConnectionID, string Mdx, int Column, int Row, out double? Value, out string Text, out string Error)
		{
			Connection conn = Connections[ConnectionID];
			TalmeVio.SpreadsheetFunctions.Queries.MdxQuery query = m_mdxqueries.GetOrAdd(
				new TalmeVio.SpreadsheetFunctions.Queries.MdxQuery.HashKey(ConnectionID, Mdx),
				new Lazy<TalmeVio.SpreadsheetFunctions.Queries.MdxQuery>(() =>
				{
					var rq = new TalmeVio.SpreadsheetFunctions.Queries.MdxQuery(ConnectionID, Mdx);
					OnMdxQueryExecutionRequired(conn, rq);
					return rq;
				})).Value;

			if (query.HasException)
			{
				OnFormulaException(query.Exception);
				Value = null;
				Text = null;
				Error = query.FunctionErrorMessage;
				return false;
			}

			// The query's TryGetValue takes the row before the column.
			return query.TryGetValue(Row, Column, out Value, out Text, out Error);
		}

		/// <summary>
		/// Run a MdxQuery for returning an Array Lookup
		/// </summary>
		/// <param name="ConnectionID"></param>
		/// <param name="Mdx"></param>
		/// <param name="MemberHandling"></param>
		/// <returns></returns>
		public object[,] GetMdxArrayLookup(int ConnectionID, string Mdx, int MemberHandling)
		{
			Connection conn = Connections[ConnectionID];
			var handler = new MdxArrayReaderHandler();
			handler.MemberHandling = MemberHandling;

			handler.NullReplacement = GetNullReplacement(); // get the object here so it is only done once, this is called for every member in the array

			try
			{
				DataEngine.ExecuteQueryReader(conn, new MdxSelectInstruction(Mdx, null), handler);
			}
			catch (Exception e)
			{
				return new object[,] { { e.Message } };
			}
			return handler.GetResultArray();
		}

		/// <summary>
		/// With replacement enabled and a value set, a non-zero integer such as "5" comes back as
		/// the boxed int 5. "0" or non-numeric text such as "n/a" comes back as the string itself.
		/// Otherwise the empty string is returned.
		/// </summary>
		private object GetNullReplacement()
		{
			// check if we have a replacement behaviour
			if (Workbook.FormulaOptions.ReplaceNullValues && !Workbook.FormulaOptions.ReplaceNullValuesWith.IsNullOrEmpty())
			{
				if (int.TryParse(Workbook.FormulaOptions.ReplaceNullValuesWith, out int orderOffset))
				{
					if (orderOffset != 0)
						return orderOffset;
				}
				return Workbook.FormulaOptions.ReplaceNullValuesWith;
			}

			return "";
		}

		/// <summary>
		/// Run a SqlQuery for returning an Array Lookup
		/// </summary>
		/// <param name="ConnectionID"></param>
		/// <param name="Sql"></param>
		/// <param name="HeaderHandling"></param>
		/// <returns></returns>
		public object[,] GetSqlArrayLookup(int ConnectionID, string Sql, int HeaderHandling)
		{
			Connection conn = Connections[ConnectionID];
			var handler = RelationalQueryOptimiser.GetRowsetToArrayHandler(HeaderHandling);

			DataEngine.ExecuteQueryReader(conn, new MdxInstruction(Sql), handler);
			return handler.GetResultArray();
		}

		/// <summary>
		/// Array.Resize allocates new arrays, so the caller's originals are untouched and the ref
		/// parameters receive the grown copies. The measures hierarchy and the measure go in the
		/// new last slot. Members is indexed by Hierarchies' length, so both arrays must start the
		/// same length.
		/// </summary>
		internal void AddMeasuresHierarchy(int ConnectionID, string Measure, ref string[] Hierarchies, ref string[] Members)
		{
			Array.Resize(ref Hierarchies, Hierarchies.Length + 1);
			Array.Resize(ref Members, Members.Length + 1);

			var conn = Connections[ConnectionID];
			string mhn = DataEngine.GetCubeProp(conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");
			Hierarchies[Hierarchies.Length - 1] = mhn;
			Members[Hierarchies.Length - 1] = Measure;
		}

		/// <summary>
		/// First pass: the series query is keyed by connection, set and hierarchies (including the
		/// measures hierarchy), not by members. Each cell adds its resolved members under its base
		/// cell reference, and the cell is flagged as two-pass so it is evaluated again once
		/// results exist.
		/// </summary>
		public void AddMdxDataSeries(FormulaCell caller, int ConnectionID, string Set, string Measure, string[] Hierarchies, string[] Members)
		{
			AddMeasuresHierarchy(ConnectionID, Measure, ref Hierarchies, ref Members);

			var query = m_mdxdataseriesqueries.GetOrAdd(
								new TalmeVio.SpreadsheetFunctions.Queries.MdxDataSeriesQuery.HashKey(ConnectionID, Set, Hierarchies)
								, k => new TalmeVio.SpreadsheetFunctions.Queries.MdxDataSeriesQuery(ConnectionID, Hierarchies, Set));

			Members = CaptionsToUniqueNames(caller, ConnectionID, Hierarchies, Members, query);
			query.AddRequest(Members, GetBaseCellRef(caller));

			Workbook.AddTwoPassCell(caller.Worksheet, caller.Row, caller.Column, true);
		}

		/// <summary>
		/// Second pass: a result already stored under the caller's base reference is returned
		/// directly. Otherwise the members are resolved as in AddMdxDataSeries, mapped to the cell
		/// reference that registered them, and that reference's result is read. "#query!" means no
		/// query or no result was found.
		/// </summary>
		public bool TryGetMdxDataSeries(FormulaCell caller, int ConnectionID, string Set, string Measure, string[] Hierarchies
			, string[] Members, out double?[] Values, out string Error)
		{
			string baseref = GetBaseCellRef(caller);
			if (m_SeriesResults.TryGetValue(baseref, out Values))
			{
				Error = null;
				return true;
			}

			AddMeasuresHierarchy(ConnectionID, Measure, ref Hierarchies, ref Members);

			if (m_mdxdataseriesqueries.TryGetValue(new TalmeVio.SpreadsheetFunctions.Queries.MdxDataSeriesQuery.HashKey(ConnectionID, Set, Hierarchies)
									, out TalmeVio.SpreadsheetFunctions.Queries.MdxDataSeriesQuery query))
			{
				if (query.HasException)
				{
					OnFormulaException(query.Exception);
					Values = null;
					Error = query.FunctionErrorMessage;
					return false;
				}

				string[] queryMembers = CaptionsToUniqueNames(caller, ConnectionID, Hierarchies, Members, query);

				string refr;
				if (query.TryGetCellRef(queryMembers, out refr) && m_SeriesResults.TryGetValue(refr, out Values))
				{
					Error = null;
					return true;
				}
			}

			Values = null;
			Error = "#query!";
			return false;
		}


		/// <summary>
		/// The start member is resolved from its caption first, so the query key holds a unique
		/// name. Apart from that, registration follows AddMdxDataSeries.
		/// </summary>
		public void AddTimeDataSeries(FormulaCell caller, int ConnectionID, string Hierarchy, string StartMember, int Count
			, string Measure, string[] Hierarchies, string[] Members)
		{
			StartMember = CaptionToUniqueName(caller, ConnectionID, Hierarchy, StartMember);
			AddMeasuresHierarchy(ConnectionID, Measure, ref Hierarchies, ref Members);

			var query = m_timedataseriesqueries.GetOrAdd(
								new TalmeVio.SpreadsheetFunctions.Queries.TimeDataSeriesQuery.HashKey(ConnectionID, Hierarchies, Hierarchy, StartMember, Count)
								, k => new TalmeVio.SpreadsheetFunctions.Queries.TimeDataSeriesQuery(ConnectionID, Hierarchies, Hierarchy, StartMember, Count));

			Members = CaptionsToUniqueNames(caller, ConnectionID, Hierarchies, Members, query);
			query.AddRequest(Members, GetBaseCellRef(caller));

			Workbook.AddTwoPassCell(caller.Worksheet, caller.Row, caller.Column, true);
		}
	}
}
