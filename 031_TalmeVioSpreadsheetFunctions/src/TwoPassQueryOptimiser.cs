/*
 * Keeps per-connection caches of member lookups, WITH members and KPI member keys, and saves them
 * to and loads them from a "queryoptimiser" XML element, but only while Serialise is true. ReadXml
 * hands each child section to a reader that rebuilds nested dictionaries keyed by connection id,
 * then hierarchy, then caption or key. WITH member names containing "[XL3MEM" can be renamed while
 * loading, and the old-to-new names are applied to the member lookups once the closing element is
 * reached. ValidateReadMetadata drops hierarchies the data engine no longer reports, and
 * ClearReadMetadata discards the caches wholesale or for one connection. The class also declares
 * abstract member-set queries, raises events asking a host to execute queries, and snapshots
 * workbook names before calculation.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using TalmeVio.Xml.Serialization;
using System.Xml;
using System.Xml.Serialization;
using TalmeVio.Model;

using System.Collections;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using System.Text.RegularExpressions;
using TalmeVio.Collections;
using TalmeVio.SpreadsheetFunctions.Queries;
using TalmeVio.Data.Access;
using TalmeVio.Model.CubeComments;

namespace TalmeVio.SpreadsheetFunctions
{
    public abstract partial class TwoPassQueryOptimiser : SerialisableObject, IQueryOptimiser, IHierarchyNameFixer
    {
		#region Ctors

		private readonly char[] _sheetNamePrefixes;

		/// <summary>
		/// Spreadsheet Services used with the current document
		/// </summary>
		protected SpreadsheetCommon SSC;
		/// <summary>
		/// Set to true by the constructor.
		/// </summary>
		private bool m_CheckForNonUniqueCaptions;
		/// <summary>
		/// Fixed at construction; the public constructor always passes true, so only the internal
		/// constructor can make hierarchy keys case-sensitive.
		/// </summary>
		private readonly bool m_IgnoreCaseForHierarchyNames;
		
		/// <summary>
		/// Filled once by PopulateNamedRanges and left non-null afterwards, so later calls keep the
		/// same list.
		/// </summary>
		private IEnumerable<IName> m_NamedRanges;
		private List<NamedRange> m_NamedRangesCopy;

		/// <summary>
		/// Defaults to false in the constructor; while false, ReadXml skips the whole element and
		/// WriteXml writes nothing at all.
		/// </summary>
		public bool Serialise { get; set; }

		public TwoPassQueryOptimiser(Workbook wb, DataEngine de, SpreadsheetCommon ssc) : this(wb, de, ssc, true)
		{
		}

		internal TwoPassQueryOptimiser(Workbook wb, DataEngine de, SpreadsheetCommon ssc, bool ignoreCaseForHierarchyNames)
		{
			Serialise = false;
			Workbook = wb;
			DataEngine = de;
			m_IgnoreCaseForHierarchyNames = ignoreCaseForHierarchyNames;
			m_CheckForNonUniqueCaptions = true;

			SSC = ssc;
			// Built from SSC.ListSeparator, so SSC must be assigned first; the set is the list
			// separator plus space, parentheses and braces.
			_sheetNamePrefixes = new char[] { SSC.ListSeparator, ' ', '(', ')', '{','}' };

			// Nesting is connection id, then hierarchy, then a key that is a unique name for sets
			// and the MDX text for other members (see ReadWithMembers).
			m_WithMembers = new ConcurrentDictionary<int, ConcurrentDictionary<string, ConcurrentDictionary<string, WithMember>>>();
			m_KpiMemberLookups = new ConcurrentDictionary<int, ConcurrentSet<string>>();
			// Nesting is connection id, then hierarchy, then caption, then a collection of lookups
			// that share one Match value.
			m_MemberLookups = new ConcurrentDictionary<int, ConcurrentDictionary<string, ConcurrentDictionary<string, ConcurrentMemberCollection<MemberLookup, string>>>>();
			m_ExcelCubeMembers = new ConcurrentDictionary<string, ConcurrentMemberCollection<ExcelCubeMember, string>>();
			m_ExcelCubeSets = new ConcurrentDictionary<string, ConcurrentMemberCollection<ExcelCubeSet, string[]>>();

			// These result caches are plain dictionaries, unlike the concurrent collections around
			// them.
			m_LookupNumericResults = new Dictionary<string, double?>();
			m_LookupTextResults = new Dictionary<string, string>();
			m_LookupLeafResults = new Dictionary<string, bool>();
			m_LookupCommentResults = new Dictionary<string, CubeComment>();
			m_SeriesResults = new Dictionary<string, double?[]>();
			m_DynamicMembers = new ConcurrentDictionary<int, ConcurrentDictionary<string, TalmeVio.Data.MemberInfo>>();

			m_asyncQueries = new ConcurrentDictionary<LookupQuery.HashKeyByID, LookupQuery>();
			m_asyncQueriesByDim = new List<LookupQuery>();
		}
		#endregion 
		#region attributes

		private readonly object m_asyncQueriesSwapLock = new object();

        protected ConcurrentDictionary<string, CalcMemberFunctionBase> m_CalcMeasures = new ConcurrentDictionary<string, CalcMemberFunctionBase>();

        /// <summary>
        /// Not readonly because ClearReadMetadata replaces it with a fresh dictionary.
        /// </summary>
        private ConcurrentDictionary<int, ConcurrentDictionary<string, ConcurrentDictionary<string, WithMember>>> m_WithMembers;

        private ConcurrentDictionary<int, ConcurrentSet<string>> m_KpiMemberLookups;
        private ConcurrentDictionary<int, ConcurrentDictionary<string, ConcurrentDictionary<string, ConcurrentMemberCollection<MemberLookup, string>>>> m_MemberLookups;

		private ConcurrentDictionary<LookupQuery.HashKeyByID, LookupQuery> m_queries;
		private ConcurrentDictionary<LookupQuery.HashKeyByConnection, LookupQuery> m_queriesbyconn;
		private ConcurrentDictionary<LookupRWQuery.HashKey, LookupRWQuery> m_queriesrw;
		private ConcurrentDictionary<LookupTabularQuery.HashKey, LookupTabularQuery> m_tablequeries;
		private ConcurrentDictionary<CubeCommentQuery.HashKey, CubeCommentQuery> m_cubecommentqueries;
		private List<LookupQuery> m_queriesByDim;
		private List<LookupRWQuery> m_queriesrwByDim;

		private ConcurrentDictionary<LookupQuery.HashKeyByID, LookupQuery> m_asyncQueries;
		private List<LookupQuery> m_asyncQueriesByDim;

		private readonly Dictionary<string, double?> m_LookupNumericResults;
		private readonly Dictionary<string, string> m_LookupTextResults;
		private readonly Dictionary<string, bool> m_LookupLeafResults;
		private readonly Dictionary<string, double?[]> m_SeriesResults;
		private readonly Dictionary<string, CubeComment> m_LookupCommentResults;

		private ConcurrentDictionary<RankingQuery.HashKey, Lazy<RankingQuery>> m_rankqueries;
		private ConcurrentDictionary<TimeDataSeriesQuery.HashKey, TimeDataSeriesQuery> m_timedataseriesqueries;
		private ConcurrentDictionary<MdxDataSeriesQuery.HashKey, MdxDataSeriesQuery> m_mdxdataseriesqueries;
		private ConcurrentDictionary<MdxQuery.HashKey, Lazy<MdxQuery>> m_mdxqueries;
		private ConcurrentDictionary<MdxSetQuery.HashKey, Lazy<MdxSetQuery>> m_mdxsetqueries;
		private readonly ConcurrentDictionary<string, ConcurrentMemberCollection<ExcelCubeMember, string>> m_ExcelCubeMembers;
		private readonly ConcurrentDictionary<string, ConcurrentMemberCollection<ExcelCubeSet, string[]>> m_ExcelCubeSets;

		private ConcurrentDictionary<string, int> m_formulaCounts;
		private ConcurrentDictionary<string, ConcurrentBag<LookupDefinition>> m_lookupDefinitions;
		private ConcurrentDictionary<string, ConcurrentBag<TabularLookupDefinition>> m_tabularlookupDefinitions;
		private ConcurrentDictionary<int, ConcurrentDictionary<string, TalmeVio.Data.MemberInfo>> m_DynamicMembers;

		private int m_TempWithMemIndex;
		#endregion

		#region XML saves/reads

		#region Query optimisation

		public override void ReadXml(XmlReader reader)
		{
			if (reader.LocalName != "queryoptimiser")
				throw new Exception("Unexpected Node");

			if (!Serialise)
			{
				reader.Skip();
				return;
			}

			// Stays null unless a withmembers section is read; UpdateMemberLookupUniqueNames
			// returns at once on null.
			Dictionary<string, string> UpdatedUniqueNames = null;

			if (reader.IsEmptyElement)
			{
				// read past this one
				reader.Read();
				return;
			}

			reader.Read();

			// The loop ends only on a node named queryoptimiser, which after the opening Read is
			// the closing tag; unknown children are skipped whole.
			while (true)
			{
				switch (reader.LocalName)
				{
					case "queryoptimiser":
						reader.Read();
						// Renames are applied after every section has been read, so the
						// memberlookups section is updated even when it comes before withmembers
						// in the XML.
						UpdateMemberLookupUniqueNames(UpdatedUniqueNames);
						// finished
						return;
					case "memberlookups":
						ReadMemberLookups(reader);
						break;
					case "withmembers":
						ReadWithMembers(reader, out UpdatedUniqueNames);
						break;
					case "kpimembers":
						ReadKpiLookups(reader);
						break;
					default:
						reader.Skip();
						break;
				}
			}
		}

		/// <summary>
		/// Walks every connection, hierarchy and caption; when the map holds A to B, a collection
		/// whose Match is A gets Match B, and each lookup in it whose UniqueName is A gets B as
		/// well.
		/// </summary>
		private void UpdateMemberLookupUniqueNames(Dictionary<string, string> updatedUNs)
		{
			if (updatedUNs == null || updatedUNs.Count == 0)
				return;

			String updatedUN;

			foreach (ConcurrentDictionary<string, ConcurrentDictionary<string, ConcurrentMemberCollection<MemberLookup, string>>> byHier in m_MemberLookups.Values)
			{
				foreach (ConcurrentDictionary<string, ConcurrentMemberCollection<MemberLookup, string>> byCaption in byHier.Values)
				{
					foreach (ConcurrentMemberCollection<MemberLookup, string> byCol in byCaption.Values)
					{
						if (updatedUNs.TryGetValue(byCol.Match, out updatedUN))
						{
							byCol.Match = updatedUN;
						}

						// now update the unique names of the lookups in this collection
						foreach (MemberLookup look in byCol)
						{
							if (updatedUNs.TryGetValue(look.UniqueName, out updatedUN))
							{
								look.UniqueName = updatedUN;
							}
						}
					}
				}
			}
		}

		private void ReadMemberLookups(XmlReader reader)
		{
			if (reader.LocalName != "memberlookups")
				throw new Exception("Unexpected Node");

			if (reader.IsEmptyElement)
			{
				// read past this one
				reader.Read();
				return;
			}

			reader.Read();

			// Start and end tags share a name, so each of these three variables works as a toggle:
			// null means the next node of that name is a start tag that opens a level, and
			// non-null means it is the end tag, which resets it to null.
			ConcurrentDictionary<string, ConcurrentDictionary<string, ConcurrentMemberCollection<MemberLookup, string>>> dictbyhier = null;
			ConcurrentDictionary<string, ConcurrentMemberCollection<MemberLookup, string>> dictbylevel = null;
			ConcurrentMemberCollection<MemberLookup, string> dictbylookup = null;

			while (true)
			{
				switch (reader.LocalName)
				{
					case "memberlookups":
						// finished
						reader.Read();
						return;
					case "memberlookupsbyconn":
						if (dictbyhier == null)
						{
							int conn = int.Parse(reader.GetAttribute("conn"));
							if (!m_MemberLookups.TryGetValue(conn, out dictbyhier))
							{
								// Hierarchy keys use the case-aware comparer, while the caption
								// dictionaries created below use the default comparer.
								dictbyhier = CreateMemberLookupsDictionary();
								m_MemberLookups.TryAdd(conn, dictbyhier);
							}
							// An empty element has no end tag, so the level is closed at once to
							// keep the toggle in step.
							if (reader.IsEmptyElement)
								dictbyhier = null; // stop reading anything else
						}
						else
							dictbyhier = null;	// we've pre-loaded from another pass
						reader.Read();
						break;
					case "memberlookupsbyhier":
						if (dictbylevel == null)
						{
							string hier = reader.GetAttribute("hier");
							// When the connection level is null, this level stays null too and
							// nothing is read into it.
							if (dictbyhier != null && !dictbyhier.TryGetValue(hier, out dictbylevel))
							{
								dictbylevel = new ConcurrentDictionary<string, ConcurrentMemberCollection<MemberLookup, string>>();
								dictbyhier.TryAdd(hier, dictbylevel);    // just incase
							}
							if (reader.IsEmptyElement)
								dictbylevel = null; // stop reading anything else
						}
						else
							dictbylevel = null; // we've pre-loaded from another pass
						reader.Read();
						break;
					case "memberlookup":
						if (dictbylookup == null)
						{
							string cap = reader.GetAttribute("cap");
							if (dictbylevel != null && !dictbylevel.TryGetValue(cap, out dictbylookup))
							{
								// The new collection starts with a null Match; the "lookups"
								// element or the first "lookup" sets it.
								dictbylookup = new ConcurrentMemberCollection<MemberLookup, string>(null);
								dictbylevel.TryAdd(cap, dictbylookup);    // just incase
							}                            
							if (reader.IsEmptyElement)
								dictbylookup = null; // stop reading anything else
						}
						else
							dictbylookup = null; // we've pre-loaded from another pass
						reader.Read();
						break;
					case "lookups":
						// IsStartElement keeps the closing lookups tag from overwriting Match and
						// AllTheSame.
						if (reader.IsStartElement() && dictbylookup != null)
						{
							dictbylookup.Match = reader.GetAttribute("match");
							dictbylookup.AllTheSame = IsTrue(reader.GetAttribute("allsame"));
						}
						reader.Read();
						break;
					case "lookup":
						if (dictbylookup != null)
						{
							// previous serialisations (5.5) did not save the match attribrute, so if we see this
							// first off, we assume that the match is the same as the unique name...
							if (dictbylookup.Match == null && dictbylookup.Count == 0)
								dictbylookup.Match = reader.GetAttribute("un");
							// Convert.ToInt32 returns 0 for a null string, so a lookup with no col
							// or row attribute gets 0 there.
							dictbylookup.Add(new MemberLookup(reader.GetAttribute("cap"), reader.GetAttribute("un"), reader.GetAttribute("ws"), Convert.ToInt32(reader.GetAttribute("col")), Convert.ToInt32(reader.GetAttribute("row"))));
						}
						reader.Read();
						break;
					default:
						reader.Skip();
						break;
				}
			}
		}

		private ConcurrentDictionary<string, ConcurrentDictionary<string, ConcurrentMemberCollection<MemberLookup, string>>> CreateMemberLookupsDictionary()
		{
			// Only this hierarchy level follows IgnoreCaseForHierarchyNames; with it set, "[Date]"
			// and "[DATE]" map to one entry under the current culture.
			return CreateCaseAwareConcurrentDictionary<ConcurrentDictionary<string, ConcurrentMemberCollection<MemberLookup, string>>>();
		}
		private ConcurrentDictionary<string, ConcurrentDictionary<string, WithMember>> CreateWithMembersDictionary()
		{
			return CreateCaseAwareConcurrentDictionary<ConcurrentDictionary<string, WithMember>>();
		}

		/// <summary>
		/// Returns an ordinal-default dictionary unless hierarchy names ignore case, in which case
		/// it compares with the current culture and ignores case.
		/// </summary>
		private Dictionary<string, TInnermost> CreateCaseAwareDictionary<TInnermost>()
		{
			if (!IgnoreCaseForHierarchyNames)
				return new Dictionary<string, TInnermost>();

			return new Dictionary<string, TInnermost>(StringComparer.CurrentCultureIgnoreCase);
		}
		private ConcurrentDictionary<string, TInnermost> CreateCaseAwareConcurrentDictionary<TInnermost>()
		{
			if (!IgnoreCaseForHierarchyNames)
				return new ConcurrentDictionary<string, TInnermost>();

			return new ConcurrentDictionary<string, TInnermost>(StringComparer.CurrentCultureIgnoreCase);
		}

		private void ReadWithMembers(XmlReader reader, out Dictionary<string, string> UpdatedUniqueNames)
		{
			if (reader.LocalName != "withmembers")
				throw new Exception("Unexpected Node");

			// Always non-null on return, even for an empty withmembers element, so ReadXml can
			// pass it on safely.
			UpdatedUniqueNames = new Dictionary<string, string>();

			if (reader.IsEmptyElement)
			{
				// read past this one
				reader.Read();
				return;
			}

			reader.Read();

			ConcurrentDictionary<string, ConcurrentDictionary<string, WithMember>> dictbyhier = null;
			Connection conn = null;
			ConcurrentDictionary<string, WithMember> dictbyUN = null;
			// Set after a non-empty withmember start tag so that the next withmember node, its end
			// tag, is passed over instead of building another member.
			bool GetMembers = false;
			List<string> memberUNs = null;

			// Holds the last hierarchy read and is used to ask for a new WITH member name within
			// that hierarchy.
			string hier = "";

			while (true)
			{
				switch (reader.LocalName)
				{
					case "withmembers":
						// finished
						reader.Read();
						return;
					case "withmembersbyconn":
						if (dictbyhier == null)
						{
							// Reads the first attribute by position, which matches WriteXml
							// writing "conn" as the first and only attribute.
							int connId = Convert.ToInt32(reader.GetAttribute(0));
							conn = Connections[connId];
							// GetOrAdd merges into any dictionary already held for this
							// connection; the new dictionary is built even when it goes unused.
							if ((dictbyhier = m_WithMembers.GetOrAdd(connId, CreateWithMembersDictionary())) == null)
								dictbyhier = null; // stop reading anything else
							else if (reader.IsEmptyElement)
								dictbyhier = null; // stop reading anything else
						}
						else
							dictbyhier = null; // we've pre-loaded from another pass

						reader.Read();
						break;
					case "withmembersbyhier":
						// The same toggle as in ReadMemberLookups: the end tag finds dictbyUN
						// non-null and clears it.
						if (dictbyUN == null)
						{
							if (dictbyhier != null)
							{
								hier = reader.GetAttribute(0);
								dictbyUN = dictbyhier.GetOrAdd(hier, new ConcurrentDictionary<string, WithMember>());
							}
						}
						else
							dictbyUN = null; // we've pre-loaded from another pass

						reader.Read();
						break;
					case "withmember":
						if (GetMembers)
							GetMembers = false;
						else
						{
							bool memIsEmpty = reader.IsEmptyElement;
							// Member elements that follow are appended to this list after the
							// WithMember has been built with it; an empty withmember has no
							// children, so it gets null.
							memberUNs = memIsEmpty ? null : new List<string>();

							string un = reader.GetAttribute("un");
							string mdx = reader.GetAttribute("mdx");
							string isSetAttrib = reader.GetAttribute("isset");
							string isDaxAttrib = reader.GetAttribute("isdax");
							string caption = reader.GetAttribute("cap");
							// A missing isset or isdax attribute counts as false.
							bool isSet = isSetAttrib != null && IsTrue(isSetAttrib);
							bool isDax = isDaxAttrib != null && IsTrue(isDaxAttrib);

							// Ensure unique withmember tuple names
							if (un != null && mdx != null && un.Contains("[XL3MEM"))
							{
								// Strips the declaration prefix so only the expression is kept;
								// for example, un "[M].[XL3MEM1]" with mdx " member [M].[XL3MEM1]
								// as 1+1" leaves "1+1".
								if (mdx.StartsWith(" member " + un + " as "))
									mdx = mdx.Substring((" member " + un + " as ").Length);

								// Asks for a name that is free on this connection and hierarchy;
								// when it differs from the stored one, the old-to-new pair is
								// recorded and the member takes the new name and caption.
								// Dictionary.Add throws if the same stored name is renamed twice.
								var uniqueWithmember = GetWithMemberUniqueName(conn, hier, false);

								string uniqueId = uniqueWithmember.Item1;
								string uniqueCaption = uniqueWithmember.Item2;

								if (un != uniqueId)
								{
									UpdatedUniqueNames.Add(un, uniqueId);
									un = uniqueId;
									caption = uniqueCaption;
								}
							}

							if (dictbyUN != null)
							{
								var withMem = new WithMember(un, mdx, memberUNs, isSet, caption, isDax);
								// Sets are keyed by unique name and other members by their MDX
								// text; TryAdd keeps the first entry when a key repeats.
								if (isSet)
									dictbyUN.TryAdd(withMem.UniqueName, withMem);
								else
									dictbyUN.TryAdd(withMem.Mdx, withMem);
							}

							GetMembers = !memIsEmpty;
						}
						reader.Read();
						break;
					case "members":
						// ignore and just go on to the members
						reader.Read();
						break;
					case "member":
						// memberUNs is null for an empty withmember, so stray member elements are
						// passed over.
						if (memberUNs != null)
							memberUNs.Add(reader.GetAttribute(0));
						// either way - move to the next one
						reader.Read();
						break;
					default:
						reader.Skip();
						break;
				}
			}
		}

		private void ReadKpiLookups(XmlReader reader)
		{
			if (reader.LocalName != "kpimembers")
				throw new Exception("Unexpected Node");

			if (reader.IsEmptyElement)
			{
				// read past this one
				reader.Read();
				return;
			}

			reader.Read();

			ConcurrentSet<string> dict = null;

			while (true)
			{
				switch (reader.LocalName)
				{
					case "kpimembers":
						// finished
						reader.Read();
						return;
					case "kpimembersbyconn":
						// The same start/end toggle as the other readers, keyed on the
						// kpimembersbyconn element name.
						if (dict == null)
						{
							// 1st level - by conn
							int connectionID = Convert.ToInt32(reader.GetAttribute(0));

							// A fresh set is made for each connection element and registered
							// against the connection id before its kpimember children are read.
							dict = new ConcurrentSet<string>();
							// always read these, as they just add to the number of lookups we've got so far
							m_KpiMemberLookups.TryAdd(connectionID, dict);
							if (reader.IsEmptyElement)
								dict = null; // stop reading
						}
						else
							dict = null;	// we've pre-loaded from another pass
						reader.Read();
						break;
					case "kpimember":
						// now read the Kpi within
						if (dict != null)
							dict.Add(reader.GetAttribute("key"));
						reader.Read();
						break;
					default:
						reader.Skip();
						break;
				}
			}
		}

		/// <summary>
		/// This ensures that the cached query optimiser withmembers and memberlookups just get culled when we 
		/// detect mem lookup or withmember cache corruption
		/// </summary>
		public void ClearReadMetadata()
		{
			// The fields are replaced rather than cleared, so code still holding the old
			// dictionaries keeps their contents.
			m_WithMembers = new ConcurrentDictionary<int, ConcurrentDictionary<string, ConcurrentDictionary<string, WithMember>>>();
			m_MemberLookups = new ConcurrentDictionary<int, ConcurrentDictionary<string, ConcurrentDictionary<string, ConcurrentMemberCollection<MemberLookup, string>>>>();
			// these are the read Kpi Members, so get rid of them as well
			m_KpiMemberLookups = new ConcurrentDictionary<int, ConcurrentSet<string>>();
			m_DynamicMembers = new ConcurrentDictionary<int, ConcurrentDictionary<String, TalmeVio.Data.MemberInfo>>();
		}

		/// <summary>
		/// Removes this connection's entry from each of the four caches; TryRemove simply returns
		/// false where no entry exists.
		/// </summary>
		public void ClearReadMetadata(Connection Connection)
		{
			ConcurrentDictionary<string, ConcurrentDictionary<string, WithMember>> withMem;
			m_WithMembers.TryRemove(Connection.Id, out withMem);
			ConcurrentDictionary<string, ConcurrentDictionary<string, ConcurrentMemberCollection<MemberLookup, string>>> memLook;
			m_MemberLookups.TryRemove(Connection.Id, out memLook);
			ConcurrentSet<string> kpiMemLook;
			// these are the read Kpi Members, so get rid of them as well
			m_KpiMemberLookups.TryRemove(Connection.Id, out kpiMemLook);
			System.Collections.Concurrent.ConcurrentDictionary<String, TalmeVio.Data.MemberInfo> dynMem;
			m_DynamicMembers.TryRemove(Connection.Id, out dynMem);
		}

		public void ValidateReadMetadata()
		{
			// now check to ensure our WithMembers are up to date with respect to the hierarchies in the cached dicts
			ValidateReadConcurrentDictionary(m_WithMembers);
			ValidateReadConcurrentDictionary(m_MemberLookups);
		}

		/// <summary>
		/// For each connection the Connections lookup still knows, each hierarchy key is checked
		/// against the engine's HIERARCHY_UNIQUE_NAME; the comparison is ordinal, so a key "[Date]"
		/// that the engine reports as "[DATE]" is removed too, as is any key that raises
		/// MetadataException.
		/// </summary>
		private void ValidateReadConcurrentDictionary<T>(ConcurrentDictionary<int, ConcurrentDictionary<string, T>> dict)
		{
			foreach (KeyValuePair<int, ConcurrentDictionary<string, T>> byConn in dict)
			{
				// Connections no longer known are left untouched here.
				Connection conn = Connections[byConn.Key];
				// do we have a known connection for this one?
				if (conn != null)
				{
					// Names are gathered first and removed after the key loop ends.
					List<string> deletedHiers = new List<string>();
					foreach (string hierUN in byConn.Value.Keys)
					{
						try
						{
							string prop = DataEngine.GetHierProp(conn, hierUN, "HIERARCHY_UNIQUE_NAME");
							if (prop != hierUN)
								deletedHiers.Add(hierUN);
						}
						catch (MetadataException)
						{
							deletedHiers.Add(hierUN);
						}
					}

					foreach (string deleted in deletedHiers)
					{
						byConn.Value.Remove(deleted);
					}
				}
			}
		}

		#endregion

		/// <summary>
		/// Sections are written only when non-empty, in the order memberlookups, withmembers,
		/// kpimembers; ReadXml accepts them in any order.
		/// </summary>
		public override void WriteXml(XmlWriter writer)
		{
			if (!Serialise)
				return;

			writer.WriteStartElement("queryoptimiser");

			if (m_MemberLookups != null && m_MemberLookups.Count > 0)
			{
				writer.WriteStartElement("memberlookups");

				foreach (KeyValuePair<int, ConcurrentDictionary<string, ConcurrentDictionary<string, ConcurrentMemberCollection<MemberLookup, string>>>> byConnection in m_MemberLookups)
				{
					// don't write any out for connections that don't exist anymore
					if (Workbook.Connections[byConnection.Key] == null)
						continue;

					writer.WriteStartElement("memberlookupsbyconn");
					// Written as the first attribute; ReadMemberLookups reads it by name.
					writer.WriteAttributeString("conn", byConnection.Key.ToString());

					foreach (KeyValuePair<string, ConcurrentDictionary<string, ConcurrentMemberCollection<MemberLookup, string>>> byhier in byConnection.Value)
					{
						writer.WriteStartElement("memberlookupsbyhier");
						writer.WriteAttributeString("hier", byhier.Key);

						foreach (KeyValuePair<string, ConcurrentMemberCollection<MemberLookup, string>> bylookup in byhier.Value)
						{
							writer.WriteStartElement("memberlookup");
							writer.WriteAttributeString("cap", bylookup.Key);

							writer.WriteStartElement("lookups");
							writer.WriteAttributeString("match", bylookup.Value.Match);
							// BoolToString here pairs with IsTrue when the value is read back.
							writer.WriteAttributeString("allsame", BoolToString(bylookup.Value.AllTheSame));
							foreach (MemberLookup lookup in bylookup.Value)
							{
								writer.WriteStartElement("lookup");
								writer.WriteAttributeString("un", lookup.UniqueName);
								writer.WriteAttributeString("cap", lookup.Caption);
								writer.WriteAttributeString("ws", lookup.Worksheet);
								writer.WriteAttributeString("col", lookup.Column.ToString());
								writer.WriteAttributeString("row", lookup.Row.ToString());
								writer.WriteEndElement(); // lookup
							}
							writer.WriteEndElement(); // lookups
							writer.WriteEndElement(); // memberlookup
						}

						writer.WriteEndElement(); // memberlookupsbyhier
					}

					writer.WriteEndElement(); // memberlookupsbyconn
				}

				writer.WriteEndElement(); // memberlookups
			}

			// finally, the with members
			if (m_WithMembers != null && m_WithMembers.Count > 0)
			{
				writer.WriteStartElement("withmembers");
				foreach (KeyValuePair<int, ConcurrentDictionary<string, ConcurrentDictionary<string, WithMember>>> byConnection in m_WithMembers)
				{
					writer.WriteStartElement("withmembersbyconn");
					// Must stay the first attribute, because ReadWithMembers and ReadKpiLookups
					// read it with GetAttribute(0).
					writer.WriteAttributeString("conn", byConnection.Key.ToString());

					foreach (KeyValuePair<string, ConcurrentDictionary<string, WithMember>> byhier in byConnection.Value)
					{
						writer.WriteStartElement("withmembersbyhier");
						// Also read back by position, so it must remain the first attribute.
						writer.WriteAttributeString("hier", byhier.Key);

						foreach (WithMember wImem in byhier.Value.Values)
						{
							writer.WriteStartElement("withmember");
							writer.WriteAttributeString("un", wImem.UniqueName);
							writer.WriteAttributeString("mdx", wImem.Mdx);
							writer.WriteAttributeString("isset", BoolToString(wImem.IsSet));
							writer.WriteAttributeString("isdax", BoolToString(wImem.IsDax));
							// Left out when null, and GetAttribute then returns null on reading,
							// so the caption round-trips as null.
							if (wImem.Caption != null)
								writer.WriteAttributeString("cap", wImem.Caption);

							// Without members the withmember element has no content, so the reader
							// sees an empty element and does not wait for a member list or an end
							// tag.
							if (wImem.MemberUniqueNames != null && wImem.MemberUniqueNames.Count > 0)
							{
								writer.WriteStartElement("members");
								foreach (string lookup in wImem.MemberUniqueNames)
								{
									writer.WriteStartElement("member");
									// The only attribute, which ReadWithMembers reads with
									// GetAttribute(0).
									writer.WriteAttributeString("un", lookup);
									writer.WriteEndElement(); // member
								}
								writer.WriteEndElement(); // members
							}
							writer.WriteEndElement(); // withmember
						}
						writer.WriteEndElement(); // withmembersbyhier
					}

					writer.WriteEndElement(); // withmembersbyconn
				}
				writer.WriteEndElement(); // withmembers
			}

			// the Kpi concurrent dictionary
			if (m_KpiMemberLookups != null && m_KpiMemberLookups.Count > 0)
			{
				writer.WriteStartElement("kpimembers");
				foreach (KeyValuePair<int, ConcurrentSet<string>> byconn in m_KpiMemberLookups)
				{
					writer.WriteStartElement("kpimembersbyconn");
					writer.WriteAttributeString("conn", byconn.Key.ToString());

					foreach (string byKpi in byconn.Value)
					{
						writer.WriteStartElement("kpimember");
						writer.WriteAttributeString("key", byKpi);
						writer.WriteEndElement(); // kpimember
					}

					writer.WriteEndElement(); // kpimembersbyconn
				}

				writer.WriteEndElement(); // kpimembers
			}

			writer.WriteEndElement(); // queryoptimiser
		}

        #endregion

        #region MemberLookup
        /// <summary>
        /// Implemented by subclasses to resolve navigation from a member within a hierarchy, with
        /// an optional offset and tuple.
        /// </summary>
        public abstract TalmeVio.Data.MemberInfo GetMemberNavigate(Connection conn, string hierarchy, string itemUN, string navigateType, int? offset, string[] tuple);

        public abstract string GetMemberSet(int ConnectionID, string level);
        public abstract string GetMemberSet(int ConnectionID, string member, string descLevel);

        public abstract string GetMemberSet(int ConnectionID, string hierarchy, MemberSelectionCollection selections);
        #endregion

        #region Event declaration
        public event EventHandler<EventArgs<Exception>> FormulaException;
        protected void OnFormulaException(Exception ex)
		{
			// The null-conditional call makes raising the event a no-op when nothing is
			// subscribed.
			FormulaException?.Invoke(this, new EventArgs<Exception>(ex));
		}

		public event LookupQueryExecutionRequiredEvent LookupQueryExecutionRequired;
		/// <summary>
		/// Returns the event args after the handlers run so the caller can read what they set, or
		/// null when no handler is attached.
		/// </summary>
		protected LookupQueryExecutionRequiredEventArgs OnLookupQueryExecutionRequired(Connection conn, LookupQuery query)
		{
			if (LookupQueryExecutionRequired != null)
			{
				LookupQueryExecutionRequiredEventArgs e = new LookupQueryExecutionRequiredEventArgs(conn, query);
				LookupQueryExecutionRequired(this, e);

				return e;
			}

			return null;
		}

		public event SetQueryExecutionRequiredEvent SetQueryExecutionRequired;
		protected void OnSetQueryExecutionRequired(Connection conn, SetQuery query)
		{
			if (SetQueryExecutionRequired != null)
			{
				SetQueryExecutionRequiredEventArgs e = new SetQueryExecutionRequiredEventArgs(conn, query);
				SetQueryExecutionRequired(this, e);
			}
		}

		public event RankingQueryExecutionRequiredEvent RankingQueryExecutionRequired;
		protected void OnRankingQueryExecutionRequired(Connection conn, RankingQuery query)
		{
			if (RankingQueryExecutionRequired != null)
			{
				RankingQueryExecutionRequiredEventArgs e = new RankingQueryExecutionRequiredEventArgs(conn, query);
				RankingQueryExecutionRequired(this, e);
			}
		}

		public event MdxSetQueryExecutionRequiredEvent MdxSetQueryExecutionRequired;
		protected void OnMdxSetQueryExecutionRequired(Connection conn, MdxSetQuery query)
		{
			if (MdxSetQueryExecutionRequired != null)
			{
				MdxSetQueryExecutionRequiredEventArgs e = new MdxSetQueryExecutionRequiredEventArgs(conn, query);
				MdxSetQueryExecutionRequired(this, e);
			}
		}

		public event MdxQueryExecutionRequiredEvent MdxQueryExecutionRequired;
		protected void OnMdxQueryExecutionRequired(Connection conn, MdxQuery query)
		{
			if (MdxQueryExecutionRequired != null)
			{
				MdxQueryExecutionRequiredEventArgs e = new MdxQueryExecutionRequiredEventArgs(conn, query);
				MdxQueryExecutionRequired(this, e);
			}
		}

        #endregion

        #region Optimizer methods
			/// <summary>
			/// Call before data pump reads from spreadsheet. Allows data population to eventually take advantage of Excel async completion.
			/// </summary>
		public virtual void BeforeSpreadsheetAccess()
		{
		}

		/// <summary>
		/// Named ranges are read here, before any data pump tasks are set up.
		/// </summary>
		public virtual void BeforeCalculate()
		{
			// Need to retrieve named ranges before setting up DataPump Tasks to avoid interop contention
			PopulateNamedRanges();
		}

		/// <summary>
		/// Whether to populate the NamedRangesCopy collection when PopulateNamedRanges is called
		/// </summary>
		public bool AutoPopulateNamedRanges { get; set; }

			/// <summary>
			/// Use this on the main thread to pull out the named ranges
			/// </summary>
		private void PopulateNamedRanges()
		{
			// Names are read only on the first call; on later calls the existing list, which may
			// be in use by a background thread, is kept as is.
			if (m_NamedRanges == null)
			{
				// If this is not null we are recalculating after Refresh All and so should not overwrite the list in use by the background thread
				m_NamedRanges = Workbook.GetAllNames();
				// The copy is reset whenever the names are re-read, so it is only ever built from
				// the current list.
				m_NamedRangesCopy = null;

				if (AutoPopulateNamedRanges)
				{
					PopulateNamedRangesCopy();
				}
			}
		}
		#endregion
    }
}
