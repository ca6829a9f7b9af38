/*
 * Describes one ranking formula: a measure, a rank hierarchy with the set to rank over, a
 * requested RankCount, and context hierarchies with their members. ParseRankingSelectionString
 * turns the RankMembers text into one of three things: an MDX override, an XML override, or a list
 * of MemberSelection objects. The settable RetrievedMembers and RetrievedValues lists hold the
 * outcome, and TryGetMember and TryGetValue read them by position. If execution fails,
 * OnExecutionException stores an InvalidQueryException, which names an invalid hierarchy when
 * validation finds one. HashKey gathers every identifying value, Members included, so equal
 * requests produce equal keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.SpreadsheetFunctions.Queries
{
	public class RankingQuery : FormulaQueryBase
	{
		private List<string> m_RetrievedMembers;             // The number of returned members may be less than RankCount if the hierarchy isn't or is barely big enough - no error, just put what you can..
		private List<double?> m_RetrievedValues;

		private readonly int m_RankingType;
		private readonly int m_RankCount;
		private readonly string m_Measure;
		private readonly string m_RankHierarchy;
		private readonly string m_RankMembers;
		private readonly string[] m_Hierarchies;

		/// <summary>
		/// Not set by the constructor. It is assigned later through Members and is part of HashKey,
		/// so two queries that differ only in members get different keys.
		/// </summary>
		private string[] m_Members;

		public List<string> RetrievedMembers
		{
			get { return m_RetrievedMembers; }
			set { m_RetrievedMembers = value; }
		}

		public List<double?> RetrievedValues
		{
			get { return m_RetrievedValues; }
			set { m_RetrievedValues = value; }
		}


		/// <summary>
		/// The constructor leaves Members and both retrieved lists null. Until they are set,
		/// TryGetMember and TryGetValue return NotEnoughMembers with "#err!".
		/// </summary>
		internal RankingQuery(int ConnectionID, int RankingType, int RankCount, string Measure, string RankHierarchy, string RankMembers, string[] Hierarchies)
			: base(ConnectionID)
		{
			m_RankingType = RankingType;
			m_RankCount = RankCount;
			m_Measure = Measure;
			m_RankHierarchy = RankHierarchy;
			m_RankMembers = RankMembers;
			m_Hierarchies = Hierarchies;
		}

		public int RankingType { get { return m_RankingType; } }
		public int RankCount { get { return m_RankCount; } }
		public string Measure { get { return m_Measure; } }
		public string RankHierarchy { get { return m_RankHierarchy; } }
		internal string RankMembers { get { return m_RankMembers; } }
		public string[] Hierarchies { get { return m_Hierarchies; } }

		public string[] Members { get { return m_Members; } set { m_Members = value; } }

		/// <summary>
		/// Three outcomes, checked in order. An index inside the retrieved list returns its member.
		/// An index short of RankCount is an empty slot with no error, because the hierarchy was
		/// smaller than requested. Any other index gives "#args!". Example with RankCount 10 and 7
		/// retrieved: index 3 is found, index 8 returns NotEnoughMembers, index 12 returns Error.
		/// The index must be non-negative or the list indexer throws.
		/// </summary>
		internal RankingReturnTypes TryGetMember(int index, out string UniqueName, out string Error)
		{
			if (m_RetrievedMembers == null)
			{
				UniqueName = null;
				Error = "#err!";
				return RankingReturnTypes.NotEnoughMembers;
			}
			if (index < m_RetrievedMembers.Count)
			{
				UniqueName = m_RetrievedMembers[index];
				Error = null;
				return RankingReturnTypes.MemberFound;
			}
			if (index < RankCount)
			{
				UniqueName = null;
				Error = null;
				return RankingReturnTypes.NotEnoughMembers;
			}

			UniqueName = null;
			Error = "#args!";
			return RankingReturnTypes.Error;
		}
		/// <summary>
		/// Applies the same rules as TryGetMember to RetrievedValues. A found slot can still hold a
		/// null value.
		/// </summary>
		internal RankingReturnTypes TryGetValue(int index, out double? Value, out string Error)
		{
			if (m_RetrievedValues == null)
			{
				Value = null;
				Error = "#err!";
				return RankingReturnTypes.NotEnoughMembers;
			}
			if (index < m_RetrievedValues.Count)
			{
				Value = m_RetrievedValues[index];
				Error = null;
				return RankingReturnTypes.MemberFound;
			}
			if (index < RankCount)
			{
				Value = null;
				Error = null;
				return RankingReturnTypes.NotEnoughMembers;
			}

			Value = null;
			Error = "#args!";
			return RankingReturnTypes.Error;
		}

		/// <summary>
		/// Stays null when an MDX or XML override was found. Otherwise it holds the set being
		/// ranked over.
		/// </summary>
		public List<MemberSelection> Selections { get; private set; }
		public string SelectionMdxOverride { get; private set; }
		public string SelectionXmlOverride { get; private set; }

		/// <summary>
		/// The three outputs are reset first, so a repeated call leaves only the result of the
		/// current RankMembers text. The MDX check runs before the XML check, so text that passes
		/// both becomes an MDX override.
		/// </summary>
		internal void ParseRankingSelectionString(DataEngine de, Connection conn, TwoPassQueryOptimiser queries, FormulaCell callee)
		{
			// The selections will be the set being ranked over..
			Selections = null;
			SelectionMdxOverride = null;
			SelectionXmlOverride = null;
			{
				string mdx, strCubeName, qDelimitedXml;
				bool toleratesSlicers;

				if (de.IsMdxColonMemberOrSet(conn, RankMembers, out mdx, out strCubeName, out toleratesSlicers))
				{
					SelectionMdxOverride = mdx;
					return;
				}
				if (IsXmlColon(RankMembers, out mdx, out qDelimitedXml))
				{
					SelectionXmlOverride = qDelimitedXml;
					return;
				}
			}

			// The text is not an override, so it is split on ';'. A single token names a set
			// member. With more tokens, the last one picks the selection mode.
			Selections = new List<MemberSelection>();

			string Hierarchy = DataAccessorBase.FixHierarchyNameInternal(RankHierarchy);
			List<string> selections = QueryOptimiser.ParseUniqueNames(RankMembers, ';', true);
			if (selections.Count == 1)
			{
				string QualifiedHierName = DataAccessorBase.FixHierarchyNameInternal(RankHierarchy);
				List<WithMember> lwm = queries.GetWithMembers(conn, QualifiedHierName);
				WithMember wm = default(WithMember);
				if (lwm != null)
				{
					// The caption is resolved to a unique name before matching, so the cell may
					// give either form of a with-member defined on the rank hierarchy.
					string UniqueName = queries.CaptionToUniqueName(callee, ConnectionID, QualifiedHierName, selections[0]);

					wm = lwm.Where(delegate(WithMember w) { return w.UniqueName == UniqueName; }).FirstOrDefault();
				}
				// WithMember is compared by its UniqueName, and the default value has a null
				// UniqueName. So a hierarchy with no with-members, or no match, falls through to
				// the else branch. A match with null MemberUniqueNames leaves Selections empty.
				if (wm.UniqueName != null)
				{
					if (wm.MemberUniqueNames != null)
					{
						foreach (string u in wm.MemberUniqueNames)
						{
							MemberSelection ms = new MemberSelection(de.InitMember(conn, de.FixMemberName(conn, u, Hierarchy)));
							Selections.Add(ms);
						}
					}
				}
				else
				{
					// The whole RankMembers text becomes the MDX of a single server calculated
					// member on the rank hierarchy.
					ServerCalculatedMember s = new ServerCalculatedMember()
					{
						Caption = "RankMembers",
						UniqueName = de.FixMemberName(conn, "XL3RankMembers", Hierarchy),
						Mdx = RankMembers
					};

					MemberSelection ms = new MemberSelection(s);
					Selections.Add(ms);
					return;
				}
			}
			else
			{
				// The mode keyword is compared in lower case, so "Levels" and "LEVELS" both match.
				// Any other keyword leaves Selections as an empty list. Every mode reads
				// selections[1], so these forms need at least two tokens.
				switch (selections[selections.Count - 1].ToLower())
				{
					// Token 0 names a level, and the whole level becomes one selection.
					case "levels":
						{
							string level = de.FixLevelName(conn, selections[0], Hierarchy);
							MemberSelection ms = new MemberSelection(de.InitLevel(conn, level));
							Selections.Add(ms);
							return;
						}
					case "levdesc":
						// Token 1 is a comma-separated list of member captions. Their resolved
						// unique names are added to MdxColonWithMembers before the selections are
						// built.
						List<string> selections2 = QueryOptimiser.ParseUniqueNames(selections[1], ',', true);

						List<string> uniques;
						queries.CaptionsToUniqueNames(callee, conn.Id, QueryOptimiser.GetRepeatedArray(RankHierarchy, selections2.Count), selections2.ToArray(), out uniques);
						if (uniques != null)
						{
							MdxColonWithMembers.AddRange(uniques);
						}

						string levelname = de.FixLevelName(conn, selections[0], Hierarchy);
						foreach (string q in selections2)
						{
							Member m = de.InitMember(conn, de.FixMemberName(conn, q, Hierarchy));
							// The level number of token 0 sets how deep DescendantsAt goes below
							// each listed member. It is the same for every member but is looked up
							// on each pass.
							int idx = Convert.ToInt32(de.GetLevelProp(conn, levelname, "LEVEL_NUMBER"));
							MemberSelection ms = new MemberSelection(m, MemberSelectionType.DescendantsAt, idx);
							Selections.Add(ms);
						}
						return;
					case "members":
						// Each listed member contributes its whole level as a selection, so two
						// members on the same level give two equal selections.
						foreach (string u in QueryOptimiser.ParseUniqueNames(selections[1], ',', true))
						{
							string LevelUniqueName = de.GetMemberProp(conn, de.FixMemberName(conn, u, Hierarchy), "LEVEL_UNIQUE_NAME");

							MemberSelection ms = new MemberSelection(de.InitLevel(conn, LevelUniqueName));
							Selections.Add(ms);
						}
						return;
				}
			}
		}

		/// <summary>
		/// ValidateQuery always ends by throwing, so this handler always passes an
		/// InvalidQueryException to SetException after the base handling runs.
		/// </summary>
		public override void OnExecutionException(DataEngine de, Connection conn, IDictionary<string, List<WithMember>> WithMembersByHier, IDictionary<string, CalcMemberFunctionBase> CalcMeasures, string Mdx, Exception ex, IHierarchyNameFixer hierNameFixer)
		{
			base.OnExecutionException(de, conn, WithMembersByHier, CalcMeasures, Mdx, ex, hierNameFixer);
			try
			{
				ValidateQuery(de, conn, WithMembersByHier, CalcMeasures, Mdx, ex, hierNameFixer);
			}
			catch (InvalidQueryException iqe)
			{
				SetException(Mdx, iqe);
			}
		}

		/// <summary>
		/// If a hierarchy fails validation, the thrown exception carries that hierarchy's message
		/// and unique name. Otherwise it wraps only the MDX and the original exception.
		/// </summary>
		private void ValidateQuery(DataEngine de, Connection conn, IDictionary<string, List<WithMember>> WithMembersByHier, IDictionary<string, CalcMemberFunctionBase> CalcMeasures, string Mdx, Exception ex, IHierarchyNameFixer hierNameFixer)
		{
			string msg, element;
			if (ValidateQueryHierarchies(de, conn, hierNameFixer, out msg, out element) == false)
			{
				throw new InvalidQueryException(msg, element, null, Mdx, ex);
			}

			throw new InvalidQueryException(Mdx, ex);
		}

		private bool ValidateQueryHierarchies(DataEngine de, Connection conn, IHierarchyNameFixer hierNameFixer, out string Message, out string UniqueName)
		{
			// The rank hierarchy is checked after the context hierarchies, so a bad context
			// hierarchy is reported first.
			IEnumerable<string> hiers = Hierarchies.Concat(new string[] { RankHierarchy });
			return ValidateQueryHierarchies(de, conn, hiers, hierNameFixer, out Message, out UniqueName);
		}

		#region Equality and HashKey

		/// <summary>
		/// Dictionary key for a ranking request. Equality compares connection, ranking type, count,
		/// measure, rank hierarchy and rank members directly, and compares the two arrays with
		/// IList.Equals.
		/// </summary>
		internal struct HashKey : IEquatable<HashKey>
		{
			private readonly int _hashcode;
			private readonly int conn;
			private readonly int ranktype;
			private readonly int rankcount;
			private readonly string measure;
			private readonly string rankhier;
			private readonly string rankmembers;
			private readonly string[] hiers;
			private readonly string[] mems;

			internal HashKey(int ConnectionID, int RankingType, int RankCount, string Measure, string RankHierarchy, string RankMembers, string[] Hierarchies, string[] Members)
			{
				conn        = ConnectionID;
				ranktype    = RankingType;
				rankcount   = RankCount;
				measure     = Measure;
				rankhier    = RankHierarchy;
				rankmembers = RankMembers;
				hiers       = Hierarchies;
				mems        = Members;

				// The hash XORs every field together, one array element at a time. Measure, rank
				// hierarchy, rank members and both arrays, with every element in them, must be
				// non-null for GetHashCode to succeed. Because XOR ignores order, arrays holding
				// the same strings in a different order hash alike and are told apart only by
				// Equals.
				_hashcode = conn.GetHashCode();
				_hashcode ^= ranktype.GetHashCode();
				_hashcode ^= rankcount.GetHashCode();
				_hashcode ^= measure.GetHashCode();
				_hashcode ^= rankhier.GetHashCode();
				_hashcode ^= rankmembers.GetHashCode();
				foreach (string s in hiers)
				{
					_hashcode ^= s.GetHashCode();
				}
				foreach (string s in mems)
				{
					_hashcode ^= s.GetHashCode();
				}
			}
			public override bool Equals(object obj)
			{
				return Equals((HashKey)obj);
			}

			public override int GetHashCode() { return _hashcode; }

			#region IEquatable<HashKey> Members

			public bool Equals(HashKey other)
			{
				return conn == other.conn &&
						ranktype == other.ranktype &&
						rankcount == other.rankcount &&
						measure == other.measure &&
						rankhier == other.rankhier &&
						rankmembers == other.rankmembers &&
						IList.Equals(hiers, other.hiers) &&
						IList.Equals(mems, other.mems);
			}

			#endregion
		}
		#endregion
	}
}
