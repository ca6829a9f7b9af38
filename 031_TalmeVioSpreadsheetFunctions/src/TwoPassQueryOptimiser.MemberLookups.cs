/*
 * Resolves the members, sets and lookups that spreadsheet formula functions ask for into OLAP
 * unique names and captions, and registers any calculated WITH members and sets that later queries
 * need. Public entry points such as GetMember, GetSet, GetMemberNavigate and Lookup turn captions
 * or typed expressions into unique names through GetMemberProp, CaptionsToUniqueNames and
 * DataEngine. When a single name cannot be resolved, they fall back to parsing it as a comma list,
 * a colon set or a DAX measure. Generated WITH members and sets are kept per connection and
 * hierarchy in m_WithMembers. Each result is also recorded through StoreMemberLookup, which tracks
 * per cell which unique name each caption came from so that captions shared by different members
 * can be detected.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using TalmeVio.Xml.Serialization;
using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Model;
using TalmeVio.SpreadsheetFunctions.Queries;

namespace TalmeVio.SpreadsheetFunctions
{
	public abstract partial class TwoPassQueryOptimiser : SerialisableObject, IQueryOptimiser, IHierarchyNameFixer
	{
		public IList<string> GetMembers(FormulaCell caller, int ConnectionID, string Hierarchy, string UniqueName)
		{
			// The first attempt treats UniqueName as one member. Only if that throws
			// MetadataException is the text split into several names.
			List<string> retvals = new List<string>();

			// An empty name is replaced by the hierarchy's default member, so the result always
			// holds at least one entry.
			if (String.IsNullOrEmpty(UniqueName))
				UniqueName = GetDefaultMember(ConnectionID, Hierarchy);

			try
			{
				retvals.Add(GetMemberProp(caller, ConnectionID, Hierarchy, UniqueName, "MEMBER_UNIQUE_NAME"));
				return retvals;
			}
			catch (MetadataException)
			{
				// May be an aggregate type scenario, entered by typing not using the
				// Excel-XL3 UI

				retvals = QueryOptimiser.ParseUniqueNames(UniqueName, ',', true);
			}

			// Each name from the split is resolved in turn. A MetadataException here is not caught
			// and reaches the caller.
			for (int i = 0; i < retvals.Count; i++)
				retvals[i] = GetMemberProp(caller, ConnectionID, Hierarchy, retvals[i], "MEMBER_UNIQUE_NAME");

			return retvals;
		}

		/// <summary>
		/// Finds a hierarchy unique name in four stages, all case-insensitive. It first matches the
		/// name or caption as given, then the FixHierName form if that differs. Next it treats the
		/// text as a dimension and returns XL3_DEFAULT_HIERARCHY when that key exists, otherwise
		/// DEFAULT_HIERARCHY. If nothing matches, it throws MetadataException.
		/// </summary>
		protected string GetHierarchyUniqueNameFromCaption(Connection conn, string hierarchy)
		{
			List<Dictionary<string, string>> hierarchies = DataEngine.GetHierarchies(conn);

			Dictionary<string, string> hier = hierarchies.FirstOrDefault(h => String.Equals(h["HIERARCHY_UNIQUE_NAME"], hierarchy, StringComparison.OrdinalIgnoreCase) || String.Equals(h["HIERARCHY_CAPTION"], hierarchy, StringComparison.OrdinalIgnoreCase));

			if (hier != null)
				return hier["HIERARCHY_UNIQUE_NAME"];

			string hierarchyFixed = FixHierName(conn, hierarchy);

			// The second search is skipped when fixing left the text unchanged, because it would
			// repeat the first search.
			if (hierarchyFixed != hierarchy)
			{
				hier = hierarchies.FirstOrDefault(h => String.Equals(h["HIERARCHY_UNIQUE_NAME"], hierarchyFixed, StringComparison.OrdinalIgnoreCase) || String.Equals(h["HIERARCHY_CAPTION"], hierarchyFixed, StringComparison.OrdinalIgnoreCase));

				if (hier != null)
					return hier["HIERARCHY_UNIQUE_NAME"];
			}

			Dictionary<string, string> d = DataEngine.GetDimensions(conn).FirstOrDefault(h => String.Equals(h["DIMENSION_UNIQUE_NAME"], hierarchy, StringComparison.OrdinalIgnoreCase) || String.Equals(h["DIMENSION_CAPTION"], hierarchy, StringComparison.OrdinalIgnoreCase));

			// A dimension's XL3_DEFAULT_HIERARCHY entry takes priority over the provider's
			// DEFAULT_HIERARCHY.
			if (d != null && d.TryGetValue("XL3_DEFAULT_HIERARCHY", out String defHier))
				return defHier;

			if (d != null)
				return d["DEFAULT_HIERARCHY"];

			throw new MetadataException("Could not find hierarchy " + hierarchy + ".");
		}

		public string GetDefaultMember(int ConnectionID, string Hierarchy, string defaultMemberType)
		{
			// An empty hierarchy gives the error text "#args!" rather than an exception, and no
			// connection is touched.
			if (String.IsNullOrEmpty(Hierarchy))
				return "#args!";

			Connection conn = Connections[ConnectionID];
			// Callers may pass a caption, a dimension name or an unfixed name, so it is normalised
			// before the default member is asked for.
			string uqiuename = GetHierarchyUniqueNameFromCaption(conn, Hierarchy);

			return DataEngine.GetDefaultMember(conn, uqiuename, defaultMemberType);
		}

		public string GetGlobalVariable(int ConnectionID, string Variable)
		{
			// Same "#args!" convention as GetDefaultMember for an empty variable name.
			if (String.IsNullOrEmpty(Variable))
				return "#args!";

			Connection conn = Connections[ConnectionID];

			return DataEngine.GetGlobalVariableValue(conn, Variable);
		}

		/// <summary>
		/// Returns the caption for one member and records the lookup for the calling cell. Text
		/// that is not a valid member goes to ParseComplexMemberLookup, which builds an aggregate
		/// WITH member. IsLeaf is only ever true on the direct path, and only when the workbook
		/// asks for leaf checks.
		/// </summary>
		public string GetMember(FormulaCell caller, int ConnectionID, string Hierarchy, string UniqueName, int Format, int AggregateFunction, out bool IsLeaf)
		{
			if (String.IsNullOrEmpty(UniqueName))
				UniqueName = GetDefaultMember(ConnectionID, Hierarchy);

			Connection c = Connections[ConnectionID];
			
			try
			{
				// Resolving first to MEMBER_UNIQUE_NAME gives a canonical name, so the caption and
				// the stored lookup refer to the same member whatever form the user typed.
				string un = GetMemberProp(caller, ConnectionID, Hierarchy, UniqueName, "MEMBER_UNIQUE_NAME");
				string retVal = UniqueNameToCaption(ConnectionID, un, Format);

				StoreMemberLookup(ConnectionID, Hierarchy, un, caller, retVal);

				// The writeability check uses the resolved un.
				IsLeaf = Workbook.CheckLeafMembers ? DataEngine.IsMemberWriteable(c, un) : false;

				return retVal;
			}
			catch (MetadataException)
			{
				// May be an aggregate type scenario, entered by typing not using the
				// Excel-XL3 UI
				IsLeaf = false;
				string withmemberName;
				// The generated WITH member name, not the typed text, is what gets stored against
				// the cell. The returned value is the joined captions or expression.
				string retVal = ParseComplexMemberLookup(ConnectionID, Hierarchy, UniqueName, Format, AggregateFunction, out withmemberName);
				StoreMemberLookup(ConnectionID, Hierarchy, withmemberName, caller, retVal);
				return retVal;
			}
		}

		/// <summary>
		/// Resolves an array of member arguments into one caption key and one unique name, which
		/// may be a generated WITH member. Zero entries use the default member. One plain entry
		/// resolves directly. Anything else, including a single colon expression, DAX measure or
		/// named WITH set, is combined into an AGGREGATE WITH member. For example, plain members A
		/// and B give the key "A, B" and a WITH member over "AGGREGATE({uA, uB})".
		/// </summary>
		public string GetMember(FormulaCell caller, int connectionId, string hierarchy, string[] members, out bool isLeaf)
		{
			Connection conn = Connections[connectionId];
			string withmemberName, key;
			string[] captions, uniquenames;

			switch (members.Length)
			{
				case 0: // Default member
					withmemberName = GetDefaultMember(connectionId, hierarchy);
					key = UniqueNameToCaption(connectionId, withmemberName);
					isLeaf = Workbook.CheckLeafMembers ? DataEngine.IsMemberWriteable(conn, withmemberName) : false;
					break;
				case 1: // Could be a ':' member or set like "FirstMember:LastMember", or a single member
					// All three special-form tests must fail before the entry is treated as an
					// ordinary member. The out values from these tests are reused in the default
					// branch.
					if (!DataEngine.IsMdxColonMemberOrSet(conn, members[0], out string pname, out string p, out bool iset)
						&& !DataEngine.IsDaxColonMeasure(conn, members[0], out p, out pname)
						&& !TryGetWithSet(conn, hierarchy, members[0], out pname))
					{
						withmemberName = GetMemberProp(caller, connectionId, hierarchy, members[0], "MEMBER_UNIQUE_NAME");
						key = UniqueNameToCaption(connectionId, withmemberName);
						isLeaf = Workbook.CheckLeafMembers ? DataEngine.IsMemberWriteable(conn, withmemberName) : false;
						break;
					}

					// fallthrough
					goto default;
				default: // Aggregated MDX expression

					// colons and users with ':' sets, DAX measure/colon memers
					bool isSet = false;
					bool hasDax = false;
					captions = new string[members.Length];
					uniquenames = new string[members.Length];
					for (int i = 0; i < members.Length; i++)
					{
						if (DataEngine.IsMdxColonMemberOrSet(conn, members[i], out pname, out p, out iset))
						{
							// For a colon member or set, the parsed expression serves as both its
							// caption and its unique name.
							captions[i] = p = pname;
							uniquenames[i] = p;
							isSet = true;
						}
						else if (DataEngine.IsDaxColonMeasure(conn, members[i], out p, out pname))
						{
							// A DAX colon measure gets its own DAX WITH member, whose generated
							// name is what the aggregate refers to.
							string withmeasurename = AddWithMember(conn, pname, FixHierName(conn, hierarchy), null, true);
							uniquenames[i] = withmeasurename;
							captions[i] = p;
							hasDax = isSet = true;
						}
						else if(TryGetWithSet(conn, hierarchy, members[i], out WithMember withset))
						{
							captions[i] = p = withset.UniqueName;
							uniquenames[i] = p;
						}
						else
						{
							uniquenames[i] = GetMemberProp(caller, connectionId, hierarchy, members[i], "MEMBER_UNIQUE_NAME");
							captions[i] = UniqueNameToCaption(connectionId, uniquenames[i]);
						}
					}
					// The key shown in the cell is the captions joined with ", ", in argument
					// order.
					key = string.Join(", ", captions);
					
					// A lone DAX measure is used as it is, since wrapping it in AGGREGATE would
					// not add anything.
					if (hasDax && uniquenames.Length == 1)
						withmemberName = uniquenames[0];
					else
						withmemberName = AddWithMember(conn, "AGGREGATE({" + string.Join(", ", uniquenames) + "})", FixHierName(conn, hierarchy), isSet ? null : new List<string>(uniquenames));

					// Only a single entry that is not a set can report a leaf. Multi-member
					// aggregates are never treated as writeable leaves.
					if (!isSet && members.Length == 1 && Workbook.CheckLeafMembers)
						isLeaf = DataEngine.IsMemberWriteable(conn, members[0]);
					else
						isLeaf = false;

					break;
			}

			// Every branch stores the chosen name against the cell before the key is returned.
			StoreMemberLookup(connectionId, hierarchy, withmemberName, caller, key);
			return key;
		}

		/// <summary>
		/// Runs a lookup and then treats its text or number result as a member of resultHier,
		/// returning that member's caption. If the result cannot be resolved as a member, the raw
		/// value is returned and nothing is stored.
		/// </summary>
		public string GetMemberFromLookup(FormulaCell caller, int ConnectionID, string resultHier, string[] Hierarchies, string[] Members)
		{
			double? valueresult;
			string textresult;
			var combinedlookuptype = Lookup(caller, ConnectionID, Hierarchies, Members, out valueresult, out textresult);

			string memberName = null;

			if (combinedlookuptype == LookupReturnTypes.Text)
				memberName = textresult;
			else if (combinedlookuptype == LookupReturnTypes.Number)
				memberName = valueresult != null ? valueresult.Value.ToString(CultureInfo.InvariantCulture) : null;

			// Error results and missing values both leave memberName null and end up here.
			if (memberName == null)
				throw new MetadataException("No query results found.");

			Connection conn = Connections[ConnectionID];
			resultHier = FixHierNames(conn, new[] { resultHier })[0];

			string fixedMemberName = DataEngine.FixMemberNameForQuery(conn, memberName, resultHier);

			string result;
			try
			{
				var props = DataEngine.GetMemberProps(conn, fixedMemberName);

				string unm = props["MEMBER_UNIQUE_NAME"];

				result = props["MEMBER_CAPTION"];

				StoreMemberLookup(ConnectionID, resultHier, unm, caller, result);
			}
			catch (MetadataException)
			{
				result = memberName;
			}
			return result;
		}

		/// <summary>
		/// Resolves captions to unique names, builds a lookup query for these hierarchies and hands
		/// it to the LookupQueryExecutionRequired event. The result is then read back under the
		/// cell reference key made from the same arguments. A number takes priority over text. A
		/// query exception returns Error with the function's error message in Text.
		/// </summary>
		public LookupReturnTypes Lookup(FormulaCell caller, int ConnectionID, string[] Hierarchies, string[] Members, out double? Value, out string Text)
		{
			List<string> mdxcolons;
			var membersUN = CaptionsToUniqueNames(caller, ConnectionID, Hierarchies, Members, out mdxcolons);
			
			Connection conn = Connections[ConnectionID];

			LookupQuery q = CreateLookupQuery(conn, Hierarchies);

			// The context reference is the key under which the event handler places results.
			// Request and read-back must use the same string.
			string contextref = GenerateCellRef(ConnectionID, Hierarchies, Members, caller);
			q.AddRequest(membersUN, contextref);

			LookupQueryExecutionRequiredEventArgs eventres = OnLookupQueryExecutionRequired(conn, q);

			bool bHasValue = false, bHasString = false;

			// With no handler result, both outputs are null but the method continues, so a query
			// exception is still reported.
			if (eventres != null)
			{
				bHasValue = eventres.NumericResults.TryGetValue(contextref, out Value);
				bHasString = eventres.TextResults.TryGetValue(contextref, out Text); // Sets to null if no result.

			}
			else
			{
				Value = null;
				Text = null;
			}

			// The exception check runs after the outputs are read, so an error overrides any
			// partial value.
			if (q.HasException)
			{
				OnFormulaException(q.Exception);
				Text = q.FunctionErrorMessage;
				return LookupReturnTypes.Error;
			}

			if (bHasValue)
				return LookupReturnTypes.Number;
			if (bHasString)
				return LookupReturnTypes.Text;

			// THIS IS ONLY HERE TO MAINTAIN LEGACY BEHAVIOUR
			// It doesn't appear that this is ever meant to return LookupReturnTypes.NoResults

			return LookupReturnTypes.Number;
		}

		/// <summary>
		/// Builds a named WITH set from the member arguments and returns its fixed name. Unlike
		/// GetMember, the single-entry case here tests only for colon expressions.
		/// </summary>
		public string GetSet(FormulaCell caller, int connectionId, string hierarchy, string name, string[] members)
		{
			Connection conn = Connections[connectionId];

			List<string> memberNames = new List<string>();

			// As in above case, caption lookups like GetMember
			switch (members.Length)
			{
				case 0: // Default member
					memberNames.Add(GetDefaultMember(connectionId, hierarchy));
					break;
				case 1: // Could be a ':' member or set like "FirstMember:LastMember" or a single member
					if (!DataEngine.IsMdxColonMemberOrSet(conn, members[0], out string pname, out string p, out bool iset))
					{
						memberNames.Add(GetMemberProp(caller, connectionId, hierarchy, members[0], "MEMBER_UNIQUE_NAME"));
						break;
					}

					// fallthrough
					goto default;
				default: // Array to WITH set
					// colons and users with ':' sets
					for (int i = 0; i < members.Length; i++)
					{
						// A colon entry contributes its parsed expression directly. Other entries
						// are resolved to unique names.
						if (DataEngine.IsMdxColonMemberOrSet(conn, members[i], out string qname, out string q, out bool qiset))
							memberNames.Add(qname);
						else
							memberNames.Add(GetMemberProp(caller, connectionId, hierarchy, members[i], "MEMBER_UNIQUE_NAME"));
					}

					break;

			}

			string WithSetName = DataEngine.FixSetName(conn, name);
			// For example, resolved names uA and uB give the set expression "{uA, uB}".
			string MdxForSet = "{" + string.Join(", ", memberNames) + "}";

			WithSetName = AddWithSet(conn, WithSetName, MdxForSet, FixHierName(conn, hierarchy), memberNames);

			return WithSetName;
		}

		/// <summary>
		/// Records Alias as the caption this cell shows for the resolved member, so the non-unique
		/// caption check compares the alias rather than the member's own caption.
		/// </summary>
		public string AliasMember(FormulaCell caller, int ConnectionID, string Hierarchy, string Member, string Alias)
		{
			string un = CaptionToUniqueName(caller, ConnectionID, Hierarchy, Member);

			StoreMemberLookup(ConnectionID, Hierarchy, un, caller, Alias);

			return Alias;
		}

		// Used only for navigate member
		private string GetMemberNavigateKey(int connection, string hierarchy, string item, string shift, int? count, string[] tuple)
		{
			// Non-printing characters separate the key fields and the tuple entries so that
			// adjacent values do not merge. A null count is written as the word "null".
			char specsep = Convert.ToChar(1);
			char joinsep = Convert.ToChar(2);

			return connection.ToString() + specsep + hierarchy.ToLower() + specsep + item.ToLower() + specsep + shift.ToLower() 
				+ specsep + ((!count.HasValue) ? "null" : count.Value.ToString()) + specsep + tuple.Join(joinsep.ToString());
		}

		/// <summary>
		/// Resolves a navigation request such as parent, children or next into a MemberInfo.
		/// Results are cached per connection under a key built from every input, so repeated
		/// identical requests are computed once.
		/// </summary>
		public MemberInfo GetMemberNavigate(FormulaCell caller, int connection, string hierarchy, string item, string navigateType, int? offset, string[] hierarchies, string[] members)
		{
			Connection conn = Connections[connection];
			string hierUN = FixHierName(conn, hierarchy);

			string itemUN;

			if (DataEngine.IsMdxColonMemberOrSet(conn, item, out string pname, out string p, out bool iset))
			{
				itemUN = pname;
			}
			else
			{
				// For level-based navigation, the item is a level name and is fixed as one. For
				// the default member, the item is ignored and keyed as empty. For the rest, the
				// item is a member caption.
				switch (navigateType.ToLower())
				{
					case "members":
					case "firstmember":
					case "first":
					case "lastmember":
					case "last":
					case "item":
						itemUN = DataEngine.FixLevelName(conn, item, hierUN);
						break;
					case "default":
					case "defaultmember":
						itemUN = "";
						break;
					default:
						itemUN = CaptionToUniqueName(caller, connection, hierUN, item);
						break;
				}
			}

			List<string> mdxcolons;
			string[] tuple = CaptionsToUniqueNames(caller, connection, hierarchies, members, out mdxcolons);

			string key = GetMemberNavigateKey(connection, hierUN, itemUN, navigateType, offset, tuple);

			// This can end up returning a null or empty MemberInfo, so be aware that this can be the case
			MemberInfo retMember = m_DynamicMembers.GetOrAdd(connection,
				c => new ConcurrentDictionary<string, MemberInfo>()).GetOrAdd(key,
				k => GetMemberNavigate(conn, hierUN, itemUN, navigateType, offset, tuple));

			// Only a result with a unique name, called from a real cell with a worksheet and
			// non-negative row and column, is stored. The dummy callers used elsewhere are
			// skipped.
			if (!String.IsNullOrEmpty(retMember.UniqueName) && !String.IsNullOrEmpty(caller.Worksheet) && caller.Column > -1 && caller.Row > -1)
				StoreMemberLookup(connection, hierUN, retMember.UniqueName, caller, retMember.Caption);

			return retMember;
		}

		public static MemberNavigateTypes GetMemberNavigateType(string navigateType)
		{
			// Matching is case-insensitive and several aliases share a value, for example "prev"
			// and "previous". Unknown text throws MetadataException.
			switch (navigateType.ToLower())
			{
				case "members":
					return MemberNavigateTypes.Members;
				case "firstmember":
				case "first":
					return MemberNavigateTypes.FirstMember;
				case "lastmember":
				case "last":
					return MemberNavigateTypes.LastMember;
				case "parent":
					return MemberNavigateTypes.Parent;
				case "parentatlevel":
					return MemberNavigateTypes.ParentAtLevel;
				case "next":
					return MemberNavigateTypes.Next;
				case "prev":
				case "previous":
					return MemberNavigateTypes.Previous;
				case "siblings":
					return MemberNavigateTypes.Siblings;
				case "firstsibling":
					return MemberNavigateTypes.FirstSibling;
				case "lastsibling":
					return MemberNavigateTypes.LastSibling;
				case "children":
					return MemberNavigateTypes.Children;
				case "firstchild":
					return MemberNavigateTypes.FirstChild;
				case "lastchild":
					return MemberNavigateTypes.LastChild;
				case "firstdescendantatlevel":
					return MemberNavigateTypes.FirstDescendantAtLevel;
				case "lastdescendantatlevel":
					return MemberNavigateTypes.LastDescendantAtLevel;
				case "firstdescendantatdistance":
					return MemberNavigateTypes.FirstDescendantAtDistance;
				case "lastdescendantatdistance":
					return MemberNavigateTypes.LastDescendantAtDistance;
				case "default":
				case "defaultmember":
					return MemberNavigateTypes.DefaultMember;
				case "item":
					return MemberNavigateTypes.Item;
				default:
					throw new MetadataException("Invalid Shift.");
			}
		}

		/// <summary>
		/// Returns the caption of the child at Position under the member, asking DataEngine for one
		/// child only. If no child exists there, it returns null and stores nothing.
		/// </summary>
		public string GetMemberChild(int ConnectionID, int Position, string Hierarchy, string MemberUniqueName, int Format, FormulaCell caller)
		{
			if (String.IsNullOrEmpty(MemberUniqueName))
				MemberUniqueName = GetDefaultMember(ConnectionID, Hierarchy);

			Connection conn = Connections[ConnectionID];
			string hier = FixHierName(conn, Hierarchy);
			// The grid prefix is trimmed before fixing, so a displayed " +Name" is looked up as
			// "Name" when that option is on.
			string un = RemoveGridPrefix(MemberUniqueName);
			un = DataEngine.FixMemberName(conn, un, hier);

			List<Dictionary<string, string>> members = DataEngine.GetMemberChildren(conn, un, Position, 1);

			string retVal = null;

			if (members.Count > 0)
			{
				string unm = members[0]["MEMBER_UNIQUE_NAME"];
				retVal = UniqueNameToCaption(ConnectionID, unm, Format);

				StoreMemberLookup(ConnectionID, Hierarchy, unm, caller, retVal);
			}

			return retVal;
		}

		/// <summary>
		/// Works like GetMemberChild but reads the member at Position on a level. An empty level
		/// name returns an empty string instead of a default.
		/// </summary>
		public string GetMemberLevel(int ConnectionID, int Position, string Hierarchy, string LevelUniqueName, int Format, FormulaCell caller)
		{
			if (String.IsNullOrEmpty(LevelUniqueName))
				return "";

			Connection conn = Connections[ConnectionID];
			string hier = FixHierName(conn, Hierarchy);
			string un = RemoveGridPrefix(LevelUniqueName);
			un = DataEngine.FixLevelName(conn, un, hier);

			List<Dictionary<string, string>> members = DataEngine.GetLevelMembers(conn, un, Position, 1);

			string retVal = null;

			if (members.Count > 0)
			{
				string unm = members[0]["MEMBER_UNIQUE_NAME"];
				retVal = UniqueNameToCaption(ConnectionID, unm, Format);

				StoreMemberLookup(ConnectionID, Hierarchy, unm, caller, retVal);
			}

			return retVal;
		}

		/// <summary>
		/// Adapts a Connection to the id-based overload, which does the actual recording.
		/// </summary>
		public void StoreMemberLookup(FormulaCell caller, Connection conn, string hierUN, string memUn, string caption)
		{
			StoreMemberLookup(conn.Id, hierUN, memUn, caller, caption);
		}

		/// <summary>
		/// Records, for one cell, which unique name produced a caption within a hierarchy. It does
		/// nothing unless CheckForNonUniqueCaptions is set. Each caption's collection tracks a
		/// Match name and an AllTheSame flag. For example, if two cells show "Total" from members
		/// uX and uY, AllTheSame becomes false.
		/// </summary>
		private void StoreMemberLookup(int ConnectionID, string Hierarchy, string UniqueName, FormulaCell caller, string retCaption)
		{
			if (!CheckForNonUniqueCaptions)
				return;

			Connection conn = Connections[ConnectionID];
			string hier = FixHierName(conn, Hierarchy);

			ConcurrentDictionary<string, ConcurrentDictionary<string, ConcurrentMemberCollection<MemberLookup, string>>> conns;
			// Trying a plain read first avoids allocating a new dictionary when one exists.
			// GetOrAdd then returns the single winning instance if two threads miss at the same
			// time.
			if (!m_MemberLookups.TryGetValue(ConnectionID, out conns))
				conns = m_MemberLookups.GetOrAdd(ConnectionID, CreateMemberLookupsDictionary());

			ConcurrentDictionary<string, ConcurrentMemberCollection<MemberLookup, string>> hiers;
			if (!conns.TryGetValue(hier, out hiers))
				hiers = conns.GetOrAdd(hier, new ConcurrentDictionary<string, ConcurrentMemberCollection<MemberLookup, string>>());

			ConcurrentMemberCollection<MemberLookup, string> caps;
			if (!hiers.TryGetValue(retCaption, out caps))
				caps = hiers.GetOrAdd(retCaption, new ConcurrentMemberCollection<MemberLookup, string>(UniqueName));

			bool AlreadyExists = false;
			MemberLookup ExistingMember = null;

			if (caps.Count > 0)
			{
				// At most one entry per cell is looked at. The loop stops at the first entry with
				// the same worksheet, column and row.
				foreach (MemberLookup l in caps)
				{
					if (l.Column == caller.Column && l.Row == caller.Row && l.Worksheet == caller.Worksheet)
					{
						if (l.UniqueName == UniqueName)
						{
							AlreadyExists = true;
							break;
						}
						else
						{
							ExistingMember = l;
							break;
						}
					}
				}
			}

			// A cell that now shows this caption for a different member has its old entry removed,
			// and the flags are recomputed before the new entry is added.
			if (ExistingMember != null)
			{
				caps.Remove(ExistingMember);
				CheckCollectionState(caps);
			}

			if (!AlreadyExists)
			{
				caps.Add(new MemberLookup(retCaption, UniqueName, caller.Worksheet, caller.Column, caller.Row));

				// setup the match
				if (caps.Count == 1)
				{
					caps.Match = UniqueName;
					caps.AllTheSame = true;
				}
				else if (caps.AllTheSame && caps.Match != UniqueName)
				{
					caps.AllTheSame = false;
				}
			}
		}

		/// <summary>
		/// Recomputes Match and AllTheSame after a removal, and only when the collection is not
		/// empty and not already uniform. For example, with Match uX and remaining entries uY and
		/// uY, Match becomes uY and AllTheSame becomes true. With entries uY and uZ and no uX left,
		/// Match becomes uY and AllTheSame stays false.
		/// </summary>
		private static void CheckCollectionState(ConcurrentMemberCollection<MemberLookup, string> Lookups)
		{
			if (Lookups.Count > 0 && !Lookups.AllTheSame)
			{
				// check if probably everything is the same due to some entries now being deleted
				string FirstEncountered = null;

				bool AllTheSame = true;
				bool MatchStillOk = true;
				bool MatchIsSameWhenFound = false;

				foreach (MemberLookup l in Lookups)
				{
					if (FirstEncountered == null)
						FirstEncountered = l.UniqueName;
					else if (AllTheSame && l.UniqueName != FirstEncountered)
						AllTheSame = false;

					if (MatchStillOk && l.UniqueName != Lookups.Match)
						MatchStillOk = false;

					if (!MatchIsSameWhenFound && l.UniqueName == Lookups.Match)
						MatchIsSameWhenFound = true;
				}

				// If every remaining entry equals the current Match, the collection is uniform
				// again without changing Match.
				if (MatchStillOk)
				{
					Lookups.AllTheSame = true;
				}
				else if (AllTheSame)
				{
					Lookups.Match = FirstEncountered;
					Lookups.AllTheSame = true;
				}
				else if (!MatchIsSameWhenFound && FirstEncountered != null)
				{
					// old Match gone away, get a new one
					Lookups.Match = FirstEncountered;
				}
			}
		}

		private string RemoveGridPrefix(string Member)
		{
			// The trim is controlled by a workbook formula option. When it is off, the name is
			// returned exactly as given.
			if (!Workbook.FormulaOptions.TrimGridPrefix)
				return Member;

			// Only leading spaces, plus and minus signs are removed, so " -+North" becomes
			// "North". Trailing characters are kept.
			return Member.TrimStart(new[] { ' ', '+', '-' });
		}

		internal string GetWithMemberCaption(bool IsTemp)
		{
			int idx = GetWithMemberIndex();
			// Each call takes a fresh index, for example index 7 gives "XL3MEM7", or "XL3TempMEM7"
			// when IsTemp is true.
			return (IsTemp ? "XL3TempMEM" : "XL3MEM") + idx;
		}

		internal (string uniqueName, string caption) GetWithMemberUniqueName(Connection Conn, string Hierarchy, bool IsTemp)
		{
			string memberCaption = GetWithMemberCaption(IsTemp);
			return (DataAccessorBase.FixMemberNameInternal(memberCaption, FixHierName(Conn, Hierarchy)), memberCaption);
		}

		/// <summary>
		/// Returns the WITH member for an expression, creating it on first use. Members are keyed
		/// per connection, then by hierarchy, then by the MDX text, so the same expression on the
		/// same hierarchy always reuses one generated name.
		/// </summary>
		private string AddWithMember(Connection Conn, string Mdx, string Hierarchy, List<string> UniqueNames, bool isDax = false)
		{
			ConcurrentDictionary<string, ConcurrentDictionary<string, WithMember>> conns;
			if (!m_WithMembers.TryGetValue(Conn.Id, out conns))
				conns = m_WithMembers.GetOrAdd(Conn.Id, id => CreateWithMembersDictionary());

			ConcurrentDictionary<string, WithMember> hiers;
			if (!conns.TryGetValue(Hierarchy, out hiers))
				hiers = conns.GetOrAdd(Hierarchy, h => new ConcurrentDictionary<string, WithMember>());

			WithMember wm;
			if (!hiers.TryGetValue(Mdx, out wm))
				wm = hiers.GetOrAdd(Mdx, _ =>
				{
					(string uniqueName, string memberCaption) = GetWithMemberUniqueName(Conn, Hierarchy, false);
					return new WithMember(uniqueName, Mdx, UniqueNames, false, memberCaption, isDax);
				});

			return wm.UniqueName;
		}

		/// <summary>
		/// Stores a WITH set under its own name in the same per-hierarchy table as WITH members.
		/// Unlike AddWithMember, it always overwrites, so redefining a set name replaces the
		/// earlier expression.
		/// </summary>
		private string AddWithSet(Connection Conn, string name, string Mdx, string Hierarchy, List<string> UniqueNames)
		{
			ConcurrentDictionary<string, ConcurrentDictionary<string, WithMember>> conns;
			if (!m_WithMembers.TryGetValue(Conn.Id, out conns))
				conns = m_WithMembers.GetOrAdd(Conn.Id, id => CreateWithMembersDictionary());

			ConcurrentDictionary<string, WithMember> hiers;
			if (!conns.TryGetValue(Hierarchy, out hiers))
				hiers = conns.GetOrAdd(Hierarchy, h => new ConcurrentDictionary<string, WithMember>());

			WithMember set = new WithMember(name, Mdx, UniqueNames, true, null, false);

			hiers[set.UniqueName] = set;

			return set.UniqueName;
		}

		/// <summary>
		/// Replaces single apostrophes with double apostrophes in the MDX with clause 
		/// if the Connection supports them in object names - otherwise leaves them alone.
		/// </summary>
		private string WrapWithExpression(Connection Conn, string Expression)
		{
			// When quoting is needed, a'b is returned as 'a''b', with the inner apostrophe doubled
			// and the whole expression wrapped in single quotes.
			if (DataEngine.GetProviderSupportsProp(Conn, "NOAPOSTROPHEINWITHCLAUSE"))
				return Expression;
			else
				return "'" + Expression.Replace("'", "''") + "'";
		}

		private void AddKpiMember(int ConnectionID, string KpiFormula)
		{
			// Formulas are kept per connection in a set through TryAdd.
			m_KpiMemberLookups.GetOrAdd(ConnectionID, new ConcurrentSet<string>()).TryAdd(KpiFormula);
		}

		// If a memberlookup fails because it is not a valid UniqueName, assume it is
		// a combined result and try to parse it, before accessing the database
		private string ParseComplexMemberLookup(int ConnectionID, string Hierarchy, string UniqueName, int Format, int AggregateFunction, out string WithMemberName)
		{
			Connection Conn = Connections[ConnectionID];
			string hier = FixHierName(Conn, Hierarchy);
			
			// A colon expression becomes the WITH member itself, wrapped in Aggregate when it is a
			// set. Its text is also returned as the displayed value.
			if (DataEngine.IsMdxColonMemberOrSet(Conn, UniqueName, out string pname, out string p, out bool isset))
			{
				if(isset)
					pname = AggregateMdxSet(pname);

				WithMemberName = AddWithMember(Conn, pname, hier, null);
				return pname;
			}

			if (DataEngine.IsDaxColonMeasure(Conn, UniqueName, out string xm, out string xpname))
			{
				WithMemberName = AddWithMember(Conn, xpname, hier, null, true);
				return xpname;
			}

			// Otherwise the text is treated as a comma list. Each token is resolved through
			// DataEngine and combined with the chosen aggregate function. For example, with
			// AggregateFunction 2 and tokens A and B, the member is "Avg({uA, uB})" and the
			// display is "capA, capB". A token that fails to resolve throws out of this method.
			List<string> uniquenames = QueryOptimiser.ParseUniqueNames(UniqueName, ',', true);

			List<string> capUniqueNames = new List<string>();
			StringBuilder unsb = new StringBuilder();
			StringBuilder capsb = new StringBuilder();
			unsb.Append(AggregateFunctionFromInt(AggregateFunction) + "({");

			string pre = "";
			string hi = FixHierName(Conn, Hierarchy);

			foreach (string token in uniquenames)
			{
				string fixedun = DataEngine.FixMemberName(Conn, token, hi);
				string memUn = DataEngine.GetMemberProp(Conn, fixedun, "MEMBER_UNIQUE_NAME");
				string cap = UniqueNameToCaption(ConnectionID, memUn, Format);

				capUniqueNames.Add(memUn);
				unsb.Append(pre + memUn);
				capsb.Append(pre + cap);

				pre = ", ";
			}

			unsb.Append("})");

			string ret = capsb.ToString();
			WithMemberName = AddWithMember(Conn, unsb.ToString(), hier, capUniqueNames);

			return ret;
		}

		private static string AggregateMdxSet(string mdx)
		{
			return "Aggregate({" + mdx + "})";
		}

		private string AggregateFunctionFromInt(int AggregateFunction)
		{
			switch (AggregateFunction)
			{
				case 1:
					return "Sum";
				case 2:
					return "Avg";
				case 3:
					return "Min";
				case 4:
					return "Max";
				default:
					return "Aggregate";
			}
		}

		public string[] ValidateUniqueNames(int ConnectionID, string[] uns)
		{
			Connection conn = Connections[ConnectionID];

			// Each name is checked through GetMemberProp in order. The first failure is not caught
			// and ends the whole call.
			return uns.Select(un => DataEngine.GetMemberProp(conn, un, "MEMBER_UNIQUE_NAME")).ToArray();
		}

		public string CaptionToUniqueName(Connection Conn, string Hierarchy, string Member)
		{
			// A placeholder cell with an empty worksheet stands in for the caller when only a
			// connection is known.
			FormulaCell caller = new FormulaCell("", "", 0, 0);
			return CaptionToUniqueName(caller, Conn.Id, Hierarchy, Member);
		}

		public string CaptionToUniqueName(FormulaCell caller, int ConnectionID, string Hierarchy, string Member)
		{
			List<string> mdxcolons;
			return CaptionToUniqueName(caller, ConnectionID, Hierarchy, Member, out mdxcolons);
		}

		private string CaptionToUniqueName(FormulaCell caller, int ConnectionID, string Hierarchy, string Member, out List<string> mdxcolons)
		{
			// The single-member form wraps its arguments in one-element arrays and takes the first
			// result.
			return CaptionsToUniqueNames(caller, ConnectionID, new[] { Hierarchy }, new[] { Member }, out mdxcolons)[0];
		}

		public IList<string> CaptionsToUniqueNames(FormulaCell caller, int ConnectionID, string[] Hierarchies, string[] Members)
		{
			List<string> retvals;
			return CaptionsToUniqueNames(caller, ConnectionID, Hierarchies, Members, out retvals);
		}

		internal string[] CaptionsToUniqueNames(FormulaCell caller, int ConnectionID, string[] Hierarchies, string[] Members, Queries.FormulaQueryBase q)
		{
			List<string> mdxcolons;
			var uqs = CaptionsToUniqueNames(caller, ConnectionID, Hierarchies, Members, out mdxcolons);
			// Colon WITH members found during resolution are passed to the query only when both
			// the list and the query exist, so the query can declare them.
			if (mdxcolons != null && q !=null)
				q.MdxColonWithMembers.AddRange(mdxcolons);
			
			return uqs;
		}
	}
}
