/*
 * Builds the text of an MDX SELECT statement for a crosstab report, together with the WITH clause
 * of members, sets, measures and cell calculations that the statement depends on. Callers add axis
 * sets through AddAxis and the slicer through SetWhere. Member captions on those axes are turned
 * into unique names or expressions by GetRangeMembers and TryFixRangeMember, which cache results
 * per selection item and register any calculated objects they need as a side effect. GetMdx writes
 * the SELECT body before it builds the WITH clause, so every With object registered while the axes
 * are written is present when the clause is assembled and prepended. Provider capability flags
 * read once in the constructor, and a ProviderInformation subclass created on first use, choose
 * the syntax for each server type.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using TalmeVio.Collections;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Data.AnalysisServices.Mdx
{
	/// <summary>
	/// Create an MDX query to describe a crosstab report.
	/// </summary>
	internal class Query : MdxSet
	{
		/// <summary>
		/// Cache behind ProviderInfo. It is filled on first access because
		/// ProviderInformation.Create switches on ServerType, which the constructor sets.
		/// </summary>
		private ProviderInformation _providerInfo;

		/// <summary>
		/// Marks whether the provider supports no apostrophe for named sets etc.
		/// </summary>
		internal bool SupportsNoApos;

		/// <summary>
		/// Set from the provider's WITHMEMBERCAPTION support. When false,
		/// GetCalculationWithMemberProperties never adds a CAPTION property to a With member.
		/// </summary>
		internal bool SupportsWithMemCap;

		/// <summary>
		/// When true and the member mode is Caption, CaptionToMemberExpression returns an
		/// expression that picks a member out of a set, not a plain unique name.
		/// </summary>
		internal bool SupportsMemberUniqueNameByCaptionReturnsSet;

		internal bool SupportsEmptySets;

		/// <summary>
		/// Chooses how GetKpiUniqueName resolves a KPI. When true it reads a measure unique name
		/// from KPI metadata. When false it registers a hidden With member that calls a KPI
		/// function.
		/// </summary>
		internal bool SupportsKpiUseMeasureUniqueName;

		private Report m_Report;

		private DataAccessorBase m_DataEngine;

		private ServerTypes m_ServerType;

		/// <summary>
		/// Parallel to m_AxisSets. AddAxis appends to both lists, so index i pairs an axis with the
		/// set that WriteSet writes for it.
		/// </summary>
		protected List<Axis> m_Axes;

		protected List<MdxSet> m_AxisSets;

		/// <summary>
		/// Slicer axis and WHERE clause, both set by SetWhere. WriteFromClause reads
		/// m_Where.Dimensions, so SetWhere has to run before the query is written.
		/// </summary>
		protected Axis m_WhereAxis;

		protected WhereClause m_Where;

		/// <summary>
		/// Generated member captions are this prefix followed by the shared counter value, for
		/// example "XL3WithMember3".
		/// </summary>
		internal const string WithMemberPrefix = "XL3WithMember";

		/// <summary>
		/// Incrementing index used for "withed" dimensions.
		/// </summary>
		private int m_WithMemberIndex;

		/// <summary>
		/// Set by Cancel and tested by CheckCancelled.
		/// </summary>
		private bool _cancelled;

		#region typedef

		/// <summary>
		/// Cache of resolved members per selection item. The bool is true when the item resolved to
		/// more than one member or to any set.
		/// </summary>
		private Dictionary<SelectionItem, Tuple<List<ResolvedRangeMember>, bool>> RangeMembers { get; set; }

		#endregion

		#region WithClause

		#region fields

		/// <summary>
		/// Registration order of every With object. Each entry holds the object type and then
		/// either an index into m_WithCalculations or m_WithSets, or a key into
		/// m_WithMemberDefinitions or m_WithMeasures, with index -1. GetWithString walks this list
		/// to write the clause in the order objects were registered.
		/// </summary>
		private readonly List<Tuple<WithObjectTypes, int, string>> m_OrderedWithObjects;
		private readonly List<string> m_WithCalculations;
		/// <summary>
		/// With member name mapped to its already wrapped definition plus any trailing properties
		/// such as ", VISIBLE=0".
		/// </summary>
		private readonly Dictionary<string, string> m_WithMemberDefinitions;
		private readonly List<MdxSet> m_WithSets;
		/// <summary>
		/// Names already registered per dimension key. RegisterWithMember uses this to ignore a
		/// second registration of the same name under the same key.
		/// </summary>
		private readonly Dictionary<string, List<string>> m_WithMembersByDimension;

		/// <summary>
		/// Measure query name mapped to its definition, written as "Measure name = definition".
		/// </summary>
		private readonly Dictionary<string, string> m_WithMeasures;
		/// <summary>
		/// Queries built for other reports that selection items point to. Each report's query is
		/// generated at most once per Query instance.
		/// </summary>
		private Dictionary<Report, Query> RelatedQueries { get; set; }
		private Func<string, IList<string>> RangeEvaluator { get; set; }

		#endregion fields

		#region types

		internal class ResolvedRangeMember
		{
			internal string resolvedText;
			internal bool isSet;
			internal bool isMdxExpr;

			internal ResolvedRangeMember(string txt, bool isSet, bool isExpr)
			{
				resolvedText = txt;
				this.isSet = isSet;
				this.isMdxExpr = isExpr;
			}
		}

		/// <summary>
		/// Types of objects that can be added to the with clause.
		/// </summary>
		private enum WithObjectTypes
		{
			Calculation,
			Member,
			Set,
			Measure
		}

		/// <summary>
		/// Recognizes and holds the fields for a 
		/// Define MdxColonDefinition as a With Set string.
		/// </summary>
		private class MdxColonSet : MdxSet
		{
			/// <summary>
			/// Uses the given name as the With set name and writes the definition verbatim when the
			/// set is written.
			/// </summary>
			public MdxColonSet(Query query, string name, string def)
				: base(query)
			{
				WithSetName = name;
				WithSetDefinition = def;
			}

			protected override void WriteSet(StringBuilder sbMdx)
			{
				sbMdx.Append(WithSetDefinition);
			}
		}

		internal class ProviderInformation
		{
			protected Query _query;

			/// <summary>
			/// Picks the subclass for the query's server type. Any type not listed gets the base
			/// behaviour.
			/// </summary>
			internal static ProviderInformation Create(Query query)
			{
				switch (query.ServerType)
				{
					case ServerTypes.InterSystemsIris: return new InterSystemsIrisProviderInformation(query);
					case ServerTypes.Essbase: return new EssbaseProviderInformation(query);
					case ServerTypes.EssbaseRest: return new EssbaseRestProviderInformation(query);
					case ServerTypes.Atoti: return new AtotiProviderInformation(query);
					default: return new ProviderInformation(query);
				}
			}

			protected ProviderInformation(Query query)
			{
				_query = query;
			}

			/// <summary>
			/// Base behaviour selects the hierarchy's default member. The InterSystemsIris subclass
			/// overrides this for hierarchies without one.
			/// </summary>
			internal virtual SelectionItem CreateDefaultSelectionItemForQueryAxis(string hierarchy)
			{
				return new DefaultMember();
			}

			internal virtual MemberSelection CreateDefaultMemberSelection(string hierarchy)
			{
				return new MemberSelection(CreateDefaultSelectionItemForQueryAxis(hierarchy));
			}

			/// <summary>
			/// Base form appends ".Members" to the level unique name, so "[Time].[Year]" becomes
			/// "[Time].[Year].Members".
			/// </summary>
			internal virtual string GetLevelMembersSelectionMdx(string levelUniqueName)
			{
				return levelUniqueName + ".Members";
			}

			internal virtual bool UseAddCalcMembersFlagInDrilldown { get { return false; } }

			/// <summary>
			/// Base value is 255. EssbaseProviderInformation, and through inheritance
			/// EssbaseRestProviderInformation, return 99.
			/// </summary>
			internal virtual int LowestDescendantsDistance { get { return 255; } }

			/// <summary>
			/// Read by TryFixRangeMember when a caption cannot be resolved and the report warns on
			/// invalid members. True keeps a fixed-up member name so generation continues. False
			/// throws a MetadataException.
			/// </summary>
			internal virtual bool QueryThrowsOnInvalidMembers { get { return true; } }
		}

		internal class InterSystemsIrisProviderInformation : ProviderInformation
		{
			public InterSystemsIrisProviderInformation(Query query) : base(query) { }

			/// <summary>
			/// A hierarchy counts as having a default member when its DEFAULT_MEMBER property is
			/// not null.
			/// </summary>
			private bool HierarchyHasDefaultMember(string hierarchy)
			{
				return _query.DataEngine.GetHierProp(_query.Report.Connection, hierarchy, "DEFAULT_MEMBER") != null;
			}

			/// <summary>
			/// Without a default member, the member named by the hierarchy's ISI_DEF_MEM_FOR_QUERY
			/// property is used.
			/// </summary>
			internal override SelectionItem CreateDefaultSelectionItemForQueryAxis(string hierarchy)
			{
				if (HierarchyHasDefaultMember(hierarchy)) return base.CreateDefaultSelectionItemForQueryAxis(hierarchy);

				string defUniqueName = _query.DataEngine.GetHierProp(_query.Report.Connection, hierarchy, "ISI_DEF_MEM_FOR_QUERY");
				return _query.DataEngine.InitMember(_query.Report.Connection, defUniqueName);
			}

			/// <summary>
			/// Without a default member, the whole level numbered 0 of the hierarchy is selected
			/// instead of a single member.
			/// </summary>
			internal override MemberSelection CreateDefaultMemberSelection(string hierarchy)
			{
				if (HierarchyHasDefaultMember(hierarchy)) return base.CreateDefaultMemberSelection(hierarchy);

				string lvlUniqueName = _query.DataEngine.GetLevelProp(_query.Report.Connection, hierarchy, 0, "LEVEL_UNIQUE_NAME");
				return new MemberSelection(_query.DataEngine.InitLevel(_query.Report.Connection, lvlUniqueName));
			}
		}

		internal class EssbaseProviderInformation : ProviderInformation
		{
			public EssbaseProviderInformation(Query query) : base(query) { }

			internal override int LowestDescendantsDistance { get { return 99; } }
		}

		internal class EssbaseRestProviderInformation : EssbaseProviderInformation
		{
			public EssbaseRestProviderInformation(Query query) : base(query) { }

			internal override string GetLevelMembersSelectionMdx(string levelUniqueName)
			{
				// [REST API]
				// Rest API only supports generation functions so first we need to find the relevant generation number
				// There is ORIG_MEMBER_LEVEL in the results for MDSCHEMA_LEVELS, but this property contains the generation number

				Dictionary<string, string> propertiesDictionary = _query.DataEngine.GetLevelProps(_query.Report.Connection, levelUniqueName);
				// For example, HIERARCHY_UNIQUE_NAME "[Year]" with ESS_GENERATION "2" gives
				// "[Year].Generations(2).Members". The dictionary indexer throws
				// KeyNotFoundException if either property is missing.
				return propertiesDictionary["HIERARCHY_UNIQUE_NAME"] + ".Generations(" + propertiesDictionary["ESS_GENERATION"] + ").Members";
			}
		}

		internal class AtotiProviderInformation : ProviderInformation
		{
			public AtotiProviderInformation(Query query) : base(query) { }

			internal override bool UseAddCalcMembersFlagInDrilldown { get { return true; } }

			internal override bool QueryThrowsOnInvalidMembers { get { return false; } }
		}

		#endregion types

		#endregion WithClause
		#region Constructor and properties

		/// <summary>
		/// The base receives null and m_Query is then pointed at this instance, so With objects
		/// registered by nested MdxSet objects land in this query. ServerType is read here before
		/// anything can touch ProviderInfo.
		/// </summary>
		internal Query(DataAccessorBase dataengine, Report report) : base(null)
		{
			this.m_DataEngine = dataengine;
			this.m_Report = report;
			this.m_Query = this;

			RangeMembers = new Dictionary<SelectionItem, Tuple<List<ResolvedRangeMember>, bool>>();
			RelatedQueries = new Dictionary<Report, Query>();

			this.m_Axes = new List<Axis>();
			this.m_AxisSets = new List<MdxSet>();

			this.m_OrderedWithObjects = new List<Tuple<WithObjectTypes, int, string>>();
			this.m_WithCalculations = new List<string>();
			this.m_WithMemberDefinitions = new Dictionary<string, string>();
			this.m_WithSets = new List<MdxSet>();
			this.m_WithMembersByDimension = new Dictionary<string, List<string>>();
			this.m_WithMeasures = new Dictionary<string, string>();

			this.m_ServerType = this.m_DataEngine.GetServerType(this.m_Report.Connection);

			SupportsNoApos = dataengine.GetProviderSupportsProp(this.m_Report.Connection, "NOAPOSTROPHEINWITHCLAUSE");
			SupportsWithMemCap = dataengine.GetProviderSupportsProp(this.Report.Connection, "WITHMEMBERCAPTION");
			SupportsMemberUniqueNameByCaptionReturnsSet = dataengine.GetProviderSupportsProp(this.Report.Connection, "MEM_BY_UN_RETURNS_SET");
			SupportsEmptySets = dataengine.GetProviderSupportsProp(Report.Connection, "EMPTY_SETS");
			SupportsKpiUseMeasureUniqueName = dataengine.GetProviderSupportsProp(Report.Connection, "KPI_USE_MEASURE_UNIQUENAME");
			State = new StateInfo();
		}

		internal ProviderInformation ProviderInfo
		{
			get
			{
				if(_providerInfo == null)
				{
					_providerInfo = ProviderInformation.Create(this);
				}
				return _providerInfo;
			}
		}

		public virtual bool AllowPaging
		{
			get { return true; }
		}

		public Report Report
		{
			get { return this.m_Report; }
		}

		public DataAccessorBase DataEngine
		{
			get { return this.m_DataEngine; }
		}

		public ServerTypes ServerType
		{
			get { return this.m_ServerType; }
		}

		/// <summary>
		/// Returns the cube name for the report.
		/// </summary>
		public string CubeName
		{
			get
			{
				return GetCubeName(Report.Connection);
			}
		}

		/// <summary>
		/// Any connection type other than the data proxy returns the cube name stored on the
		/// connection.
		/// </summary>
		public static string GetCubeName(Connection conn)
		{
			if (conn.Type == ConnectionType.TalmeVioDataProxy)
			{
				// Data Proxy will know to handle this
				// Uses the catalog defined in the data proxy connection resource
				return "__xl3_dataproxy_cubename__";
			}

			return conn.Cube.Value;
		}

		#endregion

		#region Axis / dimension management

		internal StateInfo State
		{
			get;
			private set;
		}

		/// <summary>
		/// Matches the hierarchy unique name first (ordinal, ignoring case) and then the caption
		/// (current culture, ignoring case). On success the output is always the metadata unique
		/// name of the matching row, even when the match was by caption. When neither matches, it
		/// returns false and the output stays null.
		/// </summary>
		internal bool TryFixRangeHierarchy(string hierName, out string hierUniqueName)
		{
			hierUniqueName = null;
			List<Dictionary<string, string>> hierarchyList = this.m_DataEngine.GetHierarchies(Report.Connection);

			// Reuse an existing hierarchy
			Dictionary<string, string> val = hierarchyList.FirstOrDefault(h => string.Equals(hierName, h["HIERARCHY_UNIQUE_NAME"], StringComparison.OrdinalIgnoreCase));
			if (val == null)
			{
				val = hierarchyList.FirstOrDefault(h => string.Equals(hierName, h["HIERARCHY_CAPTION"], StringComparison.CurrentCultureIgnoreCase));
			}

			// If the hierarchy exists, take the unique name from the hierarchy's meta data
			if (val != null)
			{
				hierUniqueName = val["HIERARCHY_UNIQUE_NAME"];
			}

			return (hierUniqueName != null);
		}

		/// <summary>
		/// Resolves one caption by trying, in order, an MDX colon member, an MDX colon set, a DAX
		/// colon measure, and finally a plain caption or key. A MetadataException from any branch
		/// leads to fallbacks: a KPI on the measures hierarchy, then a With member copied from a
		/// related report's query, then invalid-member handling. resolvedMember is always assigned,
		/// with null text when nothing resolved.
		/// </summary>
		internal bool TryFixRangeMember(string dim, string cap, CustomSelectionItem selitem, out ResolvedRangeMember resolvedMember, CustomSelectionItem.MemberModes? custMemMode = null)
		{
			bool isResolved = false;
			string resolvedText;

			bool isMdxExpr = false;
			bool isSet = false;

			try
			{
				// the member might be an MDX expression
				string mdxExpr, memberCaption;
				if (MdxGenerator.IsMdxColonMember(cap, out mdxExpr, out memberCaption))
				{
					// An empty caption gets a generated name such as "XL3WithMember0", since
					// calculated expressions can contain characters that are not valid in a name.
					if (String.IsNullOrEmpty(memberCaption))
						memberCaption = GetWithMemberCaption(); // calculated measures might contain invalid characters

					resolvedText = DataEngine.FixMemberName(memberCaption, dim);
					RegisterWithMember(dim, resolvedText, mdxExpr, false); // these should re-evaluate each time the MDX is run (e.g. doesn't count as visible data)
					isResolved = true;
				}
				else if (MdxGenerator.IsMdxColonSet(cap, out mdxExpr, out memberCaption))
				{
					bool isNamedSetFromCube = false;
					if (!string.IsNullOrEmpty(mdxExpr))
					{
						string setName = mdxExpr.Trim();
						// For example, "[Top Sellers]" becomes "Top Sellers" for the metadata
						// lookup and is bracketed again when the set is found.
						if (setName[0] == '[' && setName[setName.Length - 1] == ']')
							setName = setName.Substring(1, setName.Length - 2); // remove brackets

						// check if this set really does exists in the cube
						try
						{
							// A set unknown to the cube makes this call throw MetadataException.
							// The catch below then leaves isNamedSetFromCube false.
							m_DataEngine.GetNamedSetProp(m_Report.Connection, setName, "SET_NAME");
							mdxExpr = "[" + setName + "]";
							isNamedSetFromCube = true;
						}
						catch (TalmeVio.Data.Access.MetadataException)
						{
							// set doesn't exist in the cube - must be a simple StaticSet
						}
					}

					// The expression is not a cube set, so it is wrapped in a StringFunction that
					// registers a With set, and the generated set name replaces the expression.
					// The selection item's caption override is set from the colon caption, or
					// cleared when that caption is empty.
					if (!isNamedSetFromCube)
					{
						if (selitem != null)
							selitem.CaptionOverride = memberCaption.IsNullOrEmpty() ? null : memberCaption;

						StringFunction strFn = new StringFunction(this);
						strFn.SetDefinition = mdxExpr;
						strFn.RegisterWithSet();
						mdxExpr = strFn.WithSetName;
					}

					resolvedText = mdxExpr;
					isSet = isResolved = true;
				}
				else if (m_DataEngine.IsDaxColonMeasure(cap, out memberCaption, out mdxExpr))
				{
					if (String.IsNullOrEmpty(memberCaption))
						memberCaption = GetWithMemberCaption();

					resolvedText = RegisterWithMeasure(dim, memberCaption, mdxExpr);
					isResolved = true;
				}
				else
				{	//Base Measure, or Dimension Member.
					// An explicit mode from the caller, such as a tuple set's mode, takes
					// precedence over the report's default mode.
					CustomSelectionItem.MemberModes mm = custMemMode ?? Report.CustomSelectionItemMemberMode;

					resolvedText = CaptionToMemberExpression(dim, cap, mm, out isMdxExpr);
					isResolved = true;
				}
			}
			catch (TalmeVio.Data.Access.MetadataException mdEx)
			{
				resolvedText = null;
				bool isKPIMeasure = false;

				// The KPI fallback is tried only for captions on the measures hierarchy. Its own
				// MetadataException is swallowed so the later fallbacks still run.
				if (dim == m_Report.MeasuresHierarchyUniqueName)
				{
					// try as a valid KPI
					try
					{
						Kpi kpiFromCaption = DataEngine.InitKpiFromMeasureUniqueName(m_Report.Connection, cap);

						resolvedText = GetKpiUniqueName(kpiFromCaption); // register the KPI
						isKPIMeasure = true;
						isResolved = true;
					}
					catch (TalmeVio.Data.Access.MetadataException) { }
				}

				// usually because it's a WITH member
				if (selitem?.Report != null && !State.GeneratingMdxForWithMembers)
				{
					Query relatedQuery;
					if (!RelatedQueries.TryGetValue(selitem.Report, out relatedQuery))
					{
						relatedQuery = new Query(DataEngine, selitem.Report);
						relatedQuery.State.GeneratingMdxForWithMembers = true; // we don't want to generate the MDX that would created the WITH members, we just need the dependent WITH members
						MdxGenerator gen = new MdxGenerator(DataEngine);
						gen.GenerateMdx(selitem.Report, MdxOptions.Default, relatedQuery);

						RelatedQueries.Add(selitem.Report, relatedQuery);
					}

					string expr;
					if (relatedQuery.m_WithMemberDefinitions.TryGetValue(cap, out expr))
					{
						// If this query already has a definition under that caption, a generated
						// caption is used instead.
						string member = m_WithMemberDefinitions.ContainsKey(cap) ? GetWithMemberCaption() : cap; // can't use the same caption twice, not really a problem since the unique name is what's used to make it unique
						resolvedText = DataEngine.FixMemberName(member, dim);
						RegisterWithMember(dim, resolvedText, expr, false);

						// Also set for a member found in a related query, so the invalid-member
						// branch below is skipped.
						isKPIMeasure = true;
						isResolved = true;
					}
				}

				// Failed to find member
				if (!isKPIMeasure && m_Report.WarnOnInvalidMembers)
				{
					if (m_Query.ProviderInfo.QueryThrowsOnInvalidMembers)
					{
						// Essbase doesn't throw an error on missing member during generation - queries
						// just don't return any rows because of the invalid member name
						resolvedText = DataEngine.FixMemberName(cap, dim);
						isResolved = true;
					}
					else
					{
						// need to throw error during generation
						throw new TalmeVio.Data.Access.MetadataException("Invalid member " + cap + " for " + dim + ".", mdEx);
					}
				}
			}

			resolvedMember = new ResolvedRangeMember(resolvedText, isSet, isMdxExpr);

			return isResolved;
		}

		/// <summary>
		/// With SupportsKpiUseMeasureUniqueName, the KPI part is mapped to a KPI_* property and the
		/// measure unique name is read from metadata. Otherwise the KPI unique name is fixed up and
		/// registered as a hidden With member. An unknown part throws ArgumentException.
		/// </summary>
		internal string GetKpiUniqueName(Kpi kpi)
		{
			if (SupportsKpiUseMeasureUniqueName)
			{
				// OK "KPIVALUE" is the same as "KPI_VALUE" on MdSchemaMeasures
				string part;
				switch (kpi.Part)
				{
					case KpiParts.Value: part = "KPI_VALUE"; break;
					case KpiParts.Goal: part = "KPI_GOAL"; break;
					case KpiParts.Trend: part = "KPI_TREND"; break;
					case KpiParts.Status: part = "KPI_STATUS"; break;
					default: throw new ArgumentException(String.Format("Invalid Kpi part {0}.", kpi.Part));
				}

				return DataEngine.GetKpiProp(this.m_Query.Report.Connection, kpi.UniqueName, part);
			}
			else
			{
				string resolvedUniqueName = DataEngine.FixKpiUniqueName(this.m_Query.Report.Connection, kpi);
				RegisterKpiAsCalculatedMember(resolvedUniqueName, kpi);
				return resolvedUniqueName;
			}
		}

		internal string CaptionToMemberExpression(string dim, string cap, CustomSelectionItem.MemberModes memMode, out bool isMdxExpr)
		{
			isMdxExpr = false;

			if (SupportsMemberUniqueNameByCaptionReturnsSet && memMode == CustomSelectionItem.MemberModes.Caption)
			{
				// AtoTi returns a set when calling member uniquename by caption.
				// See reqBug# 23020

				isMdxExpr = true;

				if (ServerType == ServerTypes.Atoti)
				{
					// this matches ATQ-173 where this function can be called within a property. but this isn't valid within property context
					string errorHanding = Report.WarnOnInvalidMembers ? "Error" : "Ignore"; // edge case: doesn't match up with member function error handling which can also be "Null"
					// For example, dimension "[Product]" and caption "Bike" with warnings on give
					// "FirstMemberWithCaption([Product], " followed by the quoted caption and ",
					// ERROR)".
					return "FirstMemberWithCaption(" + dim + ", " + MdxGenerator.QuoteString(cap) + ", " + errorHanding.ToUpperInvariant() + ")";
				}
				else
				{
					string resolvedCaption = DataEngine.ValidateCaption(Report.Connection, dim, cap, memMode);

					// e.g. "[Account].[Account].&[casOppsAmt]"
					return "Head(" + resolvedCaption + ").Item(0).Item(0)";
				}
			}

			if (memMode == CustomSelectionItem.MemberModes.Key && ServerType == ServerTypes.Atoti)
			{
				isMdxExpr = true;

				// get the member from the key
				string errorHanding = Report.WarnOnInvalidMembers ? "Error" : "Ignore"; // edge case: doesn't match up with member function error handling which can also be "Null"
				return "FirstMemberWithKey(" + dim + ", " + MdxGenerator.QuoteString(cap) + ", " + errorHanding.ToUpperInvariant() + ")";
			}

			return DataEngine.ValidateCaption(Report.Connection, dim, cap, memMode);
		}

		/// <summary>
		/// For each tuple, first registers its calculated members by position, using the tuple's
		/// dimensionality or the set's when the tuple has none. It then resolves every member
		/// combination from GetTuples. Names of calculated members registered here pass through
		/// unchanged, and the set of those names carries over to later tuples in the same set.
		/// </summary>
		internal List<List<ResolvedRangeMember>> GenerateTupleSet(TupleSet tupleSet)
		{
			HashSet<string> createdWithCalcMembers = new HashSet<string>();
			List<List<ResolvedRangeMember>> tuples = new List<List<ResolvedRangeMember>>();

			foreach (TalmeVio.Data.ReportDefinition.Tuple tuple in tupleSet)
			{
				string[] dimensionality = tuple.Dimensionality ?? tupleSet.Dimensionality;
				for (int i = 0; i < tuple.Selections.Count; i++) // register any calculated members
				{
					CalculatedMember calc = tuple.Selections[i] as CalculatedMember;
					if (calc != null)
					{
						string uniqueName = RegisterCalculationAndGetUniqueName(dimensionality[i], calc);
						createdWithCalcMembers.Add(uniqueName);
					}
				}

				foreach (string[] selTuple in tuple.GetTuples())
				{
					List<ResolvedRangeMember> resolvedTupMem = new List<ResolvedRangeMember>();
					bool hasValidMemExpr = true;

					for (int i = 0; i < selTuple.Length; i++)
					{
						ResolvedRangeMember resolvedMember;

						if (createdWithCalcMembers.Contains(selTuple[i]))
						{
							resolvedTupMem.Add(new ResolvedRangeMember(selTuple[i], false, false));
						}
						else if (TryFixRangeMember(dimensionality[i], selTuple[i], null, out resolvedMember, tupleSet.CustomSelectionItemMemberMode))
						{
							resolvedTupMem.Add(resolvedMember);
						}
						else
						{
							hasValidMemExpr = false;
						}
					}

					// A combination is kept only when every member resolved. For example, ("[A]",
					// "Bad") with "Bad" unresolvable is dropped whole, not shortened to ("[A]").
					if (hasValidMemExpr)
						tuples.Add(resolvedTupMem);
				}
			}

			return tuples;
		}

		/// <summary>
		/// For the given Member selection this method finds the members or MDX set that satisfies the criteria and
		/// resolves the uniquename of those members or MDX set expression.
		/// </summary>
		public Tuple<List<ResolvedRangeMember>, bool> GetRangeMembers(MemberSelection sel) // return list of resolved uniquenames
		{
			string dim = sel.MemberSelections.Dimension.UniqueName;
			return GetRangeMembers(dim, (CustomSelectionItem)sel.Item);
		}

		public Tuple<List<ResolvedRangeMember>, bool> GetRangeMembers(string dim, CustomSelectionItem selitem) // return list of resolved uniquenames
		{
			Tuple<List<ResolvedRangeMember>, bool> retVal;

			// Only the first call for an item resolves it. Later calls return the same cached
			// tuple, so the With objects registered during resolution are added only once.
			if (!RangeMembers.TryGetValue(selitem, out retVal))
			{
				if (selitem.UseSelections)
				{
					retVal = GetRangeMembersFromSelections(dim, selitem);
				}
				else
				{
					retVal = GetRangeMembersFromMembers(dim, selitem);
				}

				RangeMembers.Add(selitem, retVal);
			}

			return retVal;
		}

		/// <summary>
		/// Empty captions are skipped and captions that fail to resolve are dropped. The flag is
		/// false for zero members or one plain member, and true for two or more members or for any
		/// set.
		/// </summary>
		private Tuple<List<ResolvedRangeMember>, bool> GetRangeMembersFromMembers(string dim, CustomSelectionItem selitem)
		{
			IList<string> members = selitem.GetMembers();
			List<ResolvedRangeMember> outMembers = new List<ResolvedRangeMember>(members.Count);
			bool hasSet = false;
			foreach (string cap in members)
			{
				if (!string.IsNullOrEmpty(cap))
				{
					ResolvedRangeMember resMem;
					if (TryFixRangeMember(dim, cap, selitem, out resMem))
					{
						outMembers.Add(resMem);
						hasSet |= resMem.isSet;
					}
				}
			}

			// The non-short-circuit | on two bools gives the same result as ||.
			return System.Tuple.Create(outMembers, outMembers.Count > 1 | hasSet);
		}

		/// <summary>
		/// Calculated selections are registered as With objects and report their registered unique
		/// name. Other selections report their own unique name.
		/// </summary>
		private Tuple<List<ResolvedRangeMember>, bool> GetRangeMembersFromSelections(string dim, CustomSelectionItem selitem)
		{
			IList<SelectionItem> selections = selitem.GetSelections();
			List<ResolvedRangeMember> outMembers = new List<ResolvedRangeMember>(selections.Count);

			bool hasSet = false;
			foreach (SelectionItem sel in selections)
			{
				string resolvedUniqueName;
				if (sel is CalculatedMember calc)
				{
					bool calcHasSet;
					// Called only to learn whether the calculated member resolves to a set. The
					// output unique name comes from the registration on the next line.
					TryFixCalculatedMember(dim, selitem, calc, out calcHasSet); //To find out if calc member is a set or not
					resolvedUniqueName = RegisterCalculationAndGetUniqueName(dim, calc);
					hasSet |= calcHasSet;
				}
				else
				{
					resolvedUniqueName = sel.UniqueName;
				}

				// The set flag passed in here is cumulative, so once one selection is a set, every
				// later entry is also marked as a set.
				outMembers.Add(new ResolvedRangeMember(resolvedUniqueName, hasSet, false));
			}

			return System.Tuple.Create(outMembers, outMembers.Count > 1 | hasSet);
		}

		/// <summary>
		/// Accepts only AggregateMember and throws InvalidOperationException for any other type. It
		/// changes the aggregate in place: it sets its dimension unique name, fills a missing
		/// unique name from the caption, and fills each child selection's missing unique name. A
		/// child that resolves through TryFixRangeMember also reports whether it is a set.
		/// </summary>
		private void TryFixCalculatedMember(string dim, CustomSelectionItem selitem, CalculatedMember calc, out bool hasSet)
		{
			hasSet = false;
			ResolvedRangeMember resMem; //Dummy! Required in TryFixRangeMember call below. 

			AggregateMember aggMember = calc as AggregateMember;
			if (aggMember != null)
			{
				aggMember.Dimension.UniqueName = dim;
				if (aggMember.UniqueName.IsNullOrEmpty())
				{
					aggMember.UniqueName = DataEngine.FixMemberName(aggMember.Caption, dim);
				}
				foreach (MemberSelection dimSel in aggMember.Dimension.MemberSelections)
				{
					if (dimSel.Item.UniqueName.IsNullOrEmpty())
					{
						//Changes to fix 409-140-53374
						if (TryFixRangeMember(dim, dimSel.Item.Caption, selitem, out resMem)) //This also finds out if this unique name is a set 
						{
							dimSel.Item.UniqueName = resMem.resolvedText;
							hasSet = hasSet || resMem.isSet;
						}
						else
						{
							//Set Default
							dimSel.Item.UniqueName = DataEngine.FixMemberName(dimSel.Item.Caption, dim);
						}
					}
				}
			}
			else
			{
				throw new InvalidOperationException("Can't fixup selection of type " + calc.GetType().FullName);
			}
		}

		/// <summary>
		/// Check to see if it there are more than one range member for this member selection.
		/// </summary>
		public bool HasMultipleRangeMembers(MemberSelection sel)
		{
			// Item2 is also true for a single member that is a set, not only for counts above one.
			return GetRangeMembers(sel).Item2;
		}

		/// <summary>
		/// Check to see if there are no range members for this member selection.
		/// </summary>
		public bool HasZeroRangeMembers(MemberSelection sel)
		{
			return GetRangeMembers(sel).Item1.Count == 0;
		}

		/// <param name="sel">The member selection whose unique name needs to be returned.</param>
		public IList<string> GetSelectionUniqueNames(Dimension dim, MemberSelection sel, bool? returnDefaultIfNoMembers = null)
		{
			if (sel.IsCustom)
			{
				Tuple<List<ResolvedRangeMember>, bool> members = GetRangeMembers(sel);

				List<string> uniqueNames = new List<string>();

				foreach (ResolvedRangeMember resMem in members.Item1)
				{
					string writeMem = null;

					// Inside a subselect, a With set name is replaced by the set's definition,
					// written inline.
					if (State.Writing.InSubselect)
					{
						MdxSet set = m_WithSets.FirstOrDefault(s => s.WithSetName == resMem.resolvedText);
						if (set != null)
						{
							writeMem = set.WithSetDefinition;
						}
					}

					//If not set definition, just write the normal unique name
					if (writeMem == null)
					{
						writeMem = resMem.resolvedText;
						if (resMem.isMdxExpr == false)
						{
							writeMem = DataEngine.FixMemberName(writeMem, ((OlapObject)dim).UniqueName);
						}
					}

					uniqueNames.Add(writeMem);
				}

				// A null argument falls back to the report's UseDefaultMemberForEmptySelections,
				// so an empty result can become the dimension's default member.
				if (uniqueNames.Count == 0 && returnDefaultIfNoMembers.GetValueOrDefault(Report.UseDefaultMemberForEmptySelections))
				{
					return new[] { GetDefaultMemberMdx(dim) };
				}
				return uniqueNames;
			}

			return new[] { (sel.Item as OlapObject).UniqueName };
		}

		internal void AddAxis(Axis axis, MdxSet set)
		{
			m_Axes.Add(axis);
			m_AxisSets.Add(set);
		}

		internal void SetWhere(Axis axis, WhereClause set)
		{
			m_WhereAxis = axis;
			m_Where = set;
		}
		#endregion

		#region With Set / Member

		/// <returns>A number appended on the back of the with dimension</returns>
		public string GetWithMemberIndex() => this.m_WithMemberIndex++.ToString();

		public string GetWithMemberCaption() => WithMemberPrefix + GetWithMemberIndex().ToString(System.Globalization.CultureInfo.InvariantCulture);

		/// <summary>
		/// For example, with the counter at 4 this gives "[XL3WithSet4]".
		/// </summary>
		public string GetWithSetName() => "[XL3WithSet" + m_Query.GetWithMemberIndex().ToString() + "]";
		/// <summary>
		/// Saves an object to the list of everything added to the with clause.
		/// </summary>
		private void WithObjectAdded(WithObjectTypes type, int index)
		{
			m_OrderedWithObjects.Add(System.Tuple.Create(type, index, (string)null));
		}

		/// <summary>
		/// Overload for a key string.
		/// </summary>
		private void WithObjectAdded(WithObjectTypes type, string key)
		{
			m_OrderedWithObjects.Add(System.Tuple.Create(type, -1, key));
		}

		internal bool EnableRegisteringWithClause { get; set; }
		/// <summary>
		/// The set's position in m_WithSets is recorded so GetWithString can find it by index.
		/// </summary>
		internal void RegisterWithSet(MdxSet set)
		{
			m_WithSets.Add(set);
			WithObjectAdded(WithObjectTypes.Set, m_WithSets.Count - 1);
		}

		/// <summary>
		/// otherProps are written after the definition, as MemberProperties are below. composite is
		/// taken as given: a with member is written the same way whether or not it is built from
		/// other members.
		/// </summary>
		internal void RegisterWithMember(string Dimension, string Name, string Definition, bool Visible = true, bool composite = false, Dictionary<string, string> otherProps = null)
		{
			RegisterWithMember(Dimension, Name, Definition, Visible, otherProps);
		}

		/// <summary>
		/// After name fix-up, a repeated name under the same dimension key is ignored and the first
		/// definition stays. Definitions map is keyed by name alone, so the same name under two
		/// keys keeps the later definition; GetWithString compares order entries by value and
		/// writes such a name once. For example, definition "1+1", hidden, with SOLVE_ORDER "5"
		/// becomes the wrapped expression followed by ", VISIBLE=0, SOLVE_ORDER = 5".
		/// </summary>
		internal void RegisterWithMember(string Dimension, string Name, string Definition, bool Visible, Dictionary<string, string> MemberProperties)
		{
			//AS will give an error if a with member is following by itself
			Name = FixWithMemberName(Dimension, Name);

			List<string> withMembers;

			if (!m_WithMembersByDimension.TryGetValue(Dimension, out withMembers))
			{
				withMembers = new List<string>();
				m_WithMembersByDimension.Add(Dimension, withMembers);
			}
			else if (withMembers.Contains(Name))
			{
				return;
			}

			withMembers.Add(Name);

			// Providers without WITHMEMBERNULL support get "0" in place of a Null definition.
			if (Definition == "Null" && !DataEngine.GetProviderSupportsProp(Report.Connection, "WITHMEMBERNULL"))
			{
				Definition = "0";
			}

			string withMemberExpr = WrapWithExpression(Definition);

			// Hiding is written only when the provider supports WITHMEMBERVISIBLE. Otherwise the
			// member is written without a visibility setting.
			if (!Visible && DataEngine.GetProviderSupportsProp(Report.Connection, "WITHMEMBERVISIBLE"))
			{
				withMemberExpr += ", VISIBLE=0";
			}

			if (MemberProperties != null)
			{
				foreach (KeyValuePair<string, string> prop in MemberProperties)
				{
					string val = prop.Value;

					if (WithMemberPropertyIsString(prop.Key))
					{
						val = MdxGenerator.EscapeString(val);
					}

					withMemberExpr += ", " + prop.Key + " = " + val;
				}
			}

			m_WithMemberDefinitions[Name] = withMemberExpr;
			WithObjectAdded(WithObjectTypes.Member, Name);
		}

		/// <summary>
		/// Only for ServerTypes.InterSystemsIris, and only when the name parses into unique name
		/// parts. The name is rebuilt from its last part under the hierarchy's
		/// DIMENSION_UNIQUE_NAME. Any other name is returned unchanged.
		/// </summary>
		private string FixWithMemberName(string Dimension, string Name)
		{
			string[] au;
			if (ServerType == ServerTypes.InterSystemsIris && TalmeVio.Data.Mdx.MdxParser.TryParseUniqueNameParts(Name, out au, true))
			{
				string dimUniqueName = DataEngine.GetHierProp(Report.Connection, Dimension, "DIMENSION_UNIQUE_NAME");
				Name = DataEngine.FixMemberName(au.Last(), dimUniqueName);
			}
			return Name;
		}

		/// <summary>
		/// Only CAPTION values are escaped as strings. Other properties, such as SOLVE_ORDER, are
		/// written raw.
		/// </summary>
		private bool WithMemberPropertyIsString(string key)
		{
			if (key == "CAPTION") return true;
			return false;
		}

		internal void RegisterKpiAsCalculatedMember(string UniqueName, Kpi item)
		{
			RegisterKpiAsCalculatedMember(UniqueName, item.UniqueName, item.Part);
		}

		/// <summary>
		/// Registers a hidden measure whose definition calls the KPI function for the part. For
		/// example, name "Sales" with part Goal gives KPIGOAL("Sales"). Any other part throws
		/// NotImplementedException.
		/// </summary>
		internal void RegisterKpiAsCalculatedMember(string UniqueName, string Name, KpiParts Part)
		{
			string X;

			switch (Part)
			{
				case KpiParts.Value:
					X = "KPIVALUE(\"" + Name + "\")";
					break;

				case KpiParts.Goal:
					X = "KPIGOAL(\"" + Name + "\")";
					break;

				case KpiParts.Status:
					X = "KPISTATUS(\"" + Name + "\")";
					break;

				case KpiParts.Trend:
					X = "KPITREND(\"" + Name + "\")";
					break;

				default:
					throw new NotImplementedException("Invalid KpiPart.");
			}

			this.m_Query.RegisterWithMember(this.m_Query.Report.MeasuresHierarchyUniqueName, UniqueName, X, false);
		}

		/// <summary>
		/// The query name is built from the query name of the table that holds the measure's
		/// column. A query name already present is not re-registered. The returned value is the
		/// measure's own unique name.
		/// </summary>
		internal string RegisterWithMeasure(TabularAggregateMeasure calc, string def)
		{
			Dictionary<string, string> colKvp = DataEngine.GetColumnForTabularAggregateMeasure(Report.Connection, calc);
			string tblName = DataEngine.GetTable(Report.Connection, colKvp["XL3_TABLE_NAME"])["XL3_TABLE_QUERY_NAME_UD"];
			string queryName = DataAccessorBase.GetColumnQueryName(tblName, calc.Caption, TabularDefinition.TableColumnTypes.Measure);

			if (!m_WithMeasures.ContainsKey(queryName))
			{
				m_WithMeasures.Add(queryName, def);
				WithObjectAdded(WithObjectTypes.Measure, queryName);
			}
			return calc.UniqueName;
		}

		/// <summary>
		/// Names the measure against the first table that GetTables returns, then returns the
		/// caption fixed up as a member of dim.
		/// </summary>
		internal string RegisterWithMeasure(string dim, string caption, string def)
		{
			//Nothing to validate cant have dim string.Empty
			string queryName = DataAccessorBase.GetColumnQueryName(DataEngine.GetTables(Report.Connection, false)[0]["XL3_TABLE_QUERY_NAME_UD"], caption, TabularDefinition.TableColumnTypes.Measure);

			if (!m_WithMeasures.ContainsKey(queryName))
			{
				m_WithMeasures.Add(queryName, def);
				WithObjectAdded(WithObjectTypes.Measure, queryName);
			}

			return DataEngine.FixMemberName(caption, dim);
		}

		/// <summary>
		/// Generates the calculation's definition. Tabular aggregate measures become With measures.
		/// Every other calculation becomes a hidden With member with its caption and solve order
		/// properties.
		/// </summary>
		internal string RegisterCalculationAndGetUniqueName(string dimension, CalculatedMember calcmem)
		{
			string def = CustomMdxGenerator.GenerateMdx(m_Query, calcmem);
			if (calcmem is TabularAggregateMeasure)
			{
				return m_Query.RegisterWithMeasure((TabularAggregateMeasure)calcmem, def);
			}

			Dictionary<string, string> propValues = m_Query.GetCalculationWithMemberProperties(calcmem);
			m_Query.RegisterWithMember(dimension, calcmem.UniqueName, def, false, propValues);
			return calcmem.UniqueName;
		}

		internal string WrapWithExpression(string Expression)
		{
			return MdxGenerator.WrapMdxCommand(Expression, SupportsNoApos);
		}

		/// <summary>
		/// WriteMdx runs before GetWithString, so objects registered while the body is written are
		/// included in the WITH clause placed in front of it.
		/// </summary>
		public string GetMdx()
		{
			StringBuilder sb = new StringBuilder(512);

			this.WriteMdx(sb);

			return this.GetWithString() + sb.ToString();
		}

		/// <summary>
		/// Create a session and a connection and returns the connection.
		/// The session needs to remain open until all query generation is complete.
		/// It remains open in case the query needs to fire any tabular queries during query generation.
		/// </summary>
		/// <returns> The http connection to the session</returns>
		public SessionConnection GetSessionWithCalculations()
		{
			return MdxGenerator.GetSessionWithCalculations(DataEngine, Report.Connection);
		}

		/// <summary>
		/// Opens the calculation session first, then registers report cell calculations, colon
		/// definitions and server calculated members. These therefore follow, in registration
		/// order, whatever the body registered. The output is written in three passes: WITH cell
		/// calculations, then the session's calculations, then members, sets and measures in
		/// registration order. CalculationsCreated fires before the string is returned.
		/// </summary>
		internal string GetWithString()
		{
			SessionConnection sessionConnection = GetSessionWithCalculations();
			RegisterMdxCalculations();
			RegisterMdxColonDefinitions();
			RegisterMdxCalculatedMembers();


			// Returns null instead of a bare "With" when nothing was registered and there is no
			// session.
			if (m_WithCalculations.Count == 0
				&& m_WithMemberDefinitions.Count == 0
				&& m_WithSets.Count == 0
				&& m_WithMeasures.Count == 0
				&& sessionConnection == null)
				return null;

			List<string> withMembers = new List<string>();
			List<string> withSets = new List<string>();
			List<string> withMeasures = new List<string>();

			// Tuples compare by value, so duplicate order entries, such as a name registered under
			// two dimensions, are written only once.
			HashSet<Tuple<WithObjectTypes, int, string>> registeredObjects = new HashSet<Tuple<WithObjectTypes, int, string>>();

			StringBuilder sb = new StringBuilder();

			sb.AppendLine("With");

			//All with calculations
			foreach (Tuple<WithObjectTypes, int, string> withObjKvp in m_OrderedWithObjects)
			{

				if (!registeredObjects.Contains(withObjKvp))
				{
					if (withObjKvp.Item1 != WithObjectTypes.Calculation)
						continue;

					// Only calculations are written in this pass. The second pass picks up
					// everything else.
					string withCalc = m_WithCalculations[withObjKvp.Item2];
					
					sb.AppendLine(withCalc);

					registeredObjects.Add(withObjKvp);
				}

			}
			// Session calculations sit between the WITH cell calculations and the members, sets
			// and measures.
			if (sessionConnection != null)
			{
				MdxGenerator.WriteWithCalculations(DataEngine, Report.Connection, sessionConnection, sb);
				sb.AppendLine();
			}

			//Register the other withs
			foreach (Tuple<WithObjectTypes, int, string> withObjKvp in m_OrderedWithObjects)
			{

				if (!registeredObjects.Contains(withObjKvp))
				{
					WithObjectTypes et = withObjKvp.Item1;
					switch (et)
					{
						case WithObjectTypes.Member:
							{
								string withDimName = withObjKvp.Item3;
								string withMember = m_WithMemberDefinitions[withDimName];
								
								sb.AppendLine("Member " + withDimName + " As " + withMember);

								registeredObjects.Add(withObjKvp);
								withMembers.Add(withDimName);
							}
							break;
						case WithObjectTypes.Set:
							{
								MdxSet set = m_WithSets[withObjKvp.Item2];
								// Set definitions are wrapped here at write time. Member
								// definitions were already wrapped when they were registered.
								sb.AppendLine("Set " + set.WithSetName + " As " + WrapWithExpression(set.WithSetDefinition));

								registeredObjects.Add(withObjKvp);

								withSets.Add(set.WithSetName);
							}
							break;
						case WithObjectTypes.Measure:
							{
								string queryName = withObjKvp.Item3;
								string def = m_WithMeasures[queryName];
								sb.AppendLine("Measure " + queryName + " = " + def);

								registeredObjects.Add(withObjKvp);

								withMeasures.Add(queryName);
							}
							break;
					}
				}

			}

			//None of these MDX expressions are the final member name since TUPLE_UNIQUE_NAME could contain all members but
			//TUPLE_UNIQUE_NAME should be final member name. Revisit this when aliasing members.

			CalculationsCreatedEventArgs ccea = new CalculationsCreatedEventArgs(withMembers, withSets, withMeasures);
			OnCalculationsCreated(ccea);
			return sb.ToString();
		}

		#region Mdx Calculations and Member Properties

		/// <summary>
		/// Event that fires just before the With clause string is complete and returned.
		/// This allows the calling method to read the members and sets in order to
		/// update metadata caches.
		/// </summary>
		public event EventHandler<CalculationsCreatedEventArgs> CalculationsCreated;

		protected void OnCalculationsCreated(CalculationsCreatedEventArgs e)
		{
			// The handler is copied to a local so the null test and the call see the same
			// delegate.
			var handler = CalculationsCreated;
			if (handler != null) handler(this, e);
		}

		/// <summary>
		/// Each definition is tested in this order: With member, With set, DAX measure, plain With
		/// expression. A definition that matches none of them is ignored. Members share the
		/// pseudo-dimension key "XL3MdxColonDefs" for duplicate checking.
		/// </summary>
		private void RegisterMdxColonDefinitions()
		{
			if (this.Report.MdxColonDefinitions != null)
			{
				foreach (string def in this.Report.MdxColonDefinitions.Value)
				{
					// might be a With Member expression
					string mdxBlock, name;
					if (MdxGenerator.IsMdxColonMember(def, out mdxBlock, out name))
					{
						if (String.IsNullOrEmpty(name))
							name = GetWithMemberCaption(); // calculated measures might contain invalid characters

						RegisterWithMember("XL3MdxColonDefs", name, mdxBlock, false);
					}
					// there might be With Set expressions
					else if (MdxGenerator.IsMdxColonSet(def, out mdxBlock, out name))
					{
						if (String.IsNullOrEmpty(name))
							name = GetWithSetName(); // calculated measures might contain invalid characters
						else
							name = this.m_DataEngine.FixSetName(name);

						MdxColonSet withSet = new MdxColonSet(this, name, mdxBlock);

						RegisterWithSet(withSet);
					}
					// might be a DAX expression
					else if (this.m_DataEngine.IsDaxColonMeasure(def, out name, out mdxBlock)) // mdxBlock is really DAX, but let's keep code clean for it
					{
						string measuresUniqueName = this.m_DataEngine.GetCubeProp(Report.Connection, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");
						string daxExpr = mdxBlock;
						
						this.RegisterWithMeasure(measuresUniqueName, name, daxExpr);
					}
					// might be an MDX calculation to execute in the With clause
					else if (MdxGenerator.IsWithColonExpression(def, out mdxBlock))
					{
						this.m_WithCalculations.Add(mdxBlock);
						this.WithObjectAdded(WithObjectTypes.Calculation, this.m_WithCalculations.Count - 1);
					}
				}
			}
		}

		private void RegisterMdxCalculations()
		{
			// Nothing is added unless the provider supports WITHCELLCALCULATION, and a condition
			// of -1 means the report has no null conversion.
			if (!DataEngine.GetProviderSupportsProp(m_Report.Connection, "WITHCELLCALCULATION"))
				return;

			var mdxCalcCondition = Report.ConvertToNullOperator.Value;

			if ((int)mdxCalcCondition != -1)
			{
				string measuresDim = Report.MeasuresHierarchyUniqueName;

				// The very high solve order and pass number make this cell calculation evaluate
				// after other calculations, replacing matching measure values with Null. The value
				// is formatted with the invariant culture and appended directly after the operator
				// text.
				m_WithCalculations.Add("Cell Calculation [XL3WithCalc" + this.GetWithMemberIndex().ToString() + "] For '" + measuresDim + ".AllMembers' As " +
					"Iif(" + measuresDim + ".CurrentMember " + FilterFunction.FilterOperationToString(mdxCalcCondition) + Report.ConvertToNullValue.Value.ToString(CultureInfo.InvariantCulture) + ", Null, " +  // e.g. "Iif(measures.currentmember = 0, Null, measures.currentmember)"
					measuresDim + ".CurrentMember), " +
					"Solve_Order = 999999999, Calculation_Pass_Number = 999999999");

				WithObjectAdded(WithObjectTypes.Calculation, m_WithCalculations.Count - 1);
			}
		}

		/// <summary>
		/// Registers report-level server calculated members under
		/// "XL3ReportServerCalculatedMembers", then those of each axis's dimensions, then those of
		/// the slicer axis. All are registered hidden.
		/// </summary>
		private void RegisterMdxCalculatedMembers()
		{
			foreach (ServerCalculatedMember calc in m_Report.ServerCalculatedMembers)
			{
				var propValues = GetCalculationWithMemberProperties(calc);
				RegisterWithMember("XL3ReportServerCalculatedMembers", calc.UniqueName, calc.Mdx, false, propValues);
			}

			foreach (Axis axis in m_Axes)
			{
				RegisterMdxCalculatedMembers(axis);
			}

			RegisterMdxCalculatedMembers(m_WhereAxis);
		}

		private void RegisterMdxCalculatedMembers(Axis Axis)
		{
			// The slicer axis can be null when SetWhere was never called.
			if (Axis == null)
				return;

			foreach (Dimension dim in Axis.Dimensions)
			{
				foreach (ServerCalculatedMember calc in dim.ServerCalculatedMembers)
				{
					var propValues = GetCalculationWithMemberProperties(calc);
					RegisterWithMember(dim.UniqueName, calc.UniqueName, calc.Mdx, false, propValues);
				}
			}
		}

		/// <summary>
		/// For example, caption "Margin" with caption support and SolveOrder 3 gives CAPTION
		/// "Margin" and SOLVE_ORDER "3". No properties gives null rather than an empty map, so
		/// RegisterWithMember appends nothing.
		/// </summary>
		internal Dictionary<string, string> GetCalculationWithMemberProperties(CalculatedMember calc)
		{
			Dictionary<string, string> memberProps = new Dictionary<string, string>();

			if (SupportsWithMemCap && !calc.Caption.IsNullOrEmpty())
				memberProps.Add("CAPTION", calc.Caption);

			if (calc.SolveOrder != 0)
				memberProps.Add("SOLVE_ORDER", calc.SolveOrder.ToString(CultureInfo.InvariantCulture));

			return (memberProps.Count == 0) ? null : memberProps;
		}
		#endregion
		#endregion

		/// <summary>
		/// Writes each axis set with its member properties and "On" target. State.Writing.Axis
		/// tracks the current axis for nested writers. An axis without selections becomes an
		/// EmptySet when GetGapAxes marks it, and is skipped otherwise. FROM and WHERE are then
		/// written with the axis set to Unused, followed by cell properties and variables.
		/// </summary>
		protected override void WriteSet(StringBuilder sbMdx)
		{
			bool[] bGapAxes = this.GetGapAxes();

			// Select
			sbMdx.Append("Select ");

			// Comment
			if (!string.IsNullOrEmpty(Report.Comment) && DataEngine.GetProviderSupportsProp(Report.Connection, "Comments"))
			{
				sbMdx.Append(QueryGenerator.GetSafeCommentString(Report.Comment));
			}

			// Axes
			String PreAxis = "";
			for (int i = 0; i < m_Axes.Count; i++)
			{
				Axis axis = m_Axes[i];
				MdxSet set = m_AxisSets[i];

				State.Writing.Axis = axis.ID;

				if (axis == null || set == null || !MdxGenerator.AxisHasSelections(axis))
				{
					if (bGapAxes[i])
					{
						set = new EmptySet(this);
					}
					else
					{
						continue;
					}
				}

				sbMdx.Append(PreAxis);
				set.WriteMdx(sbMdx);

				AddMemberProperties(sbMdx, axis);
				sbMdx.Append(" On " + this.GetMdxAxisSyntax(axis.ID));
				// After the first written axis, the separator is a comma, so skipped axes leave no
				// stray commas.
				PreAxis = ", ";
			}

			// End without an axis
			State.Writing.Axis = Axes.Unused;
			WriteFromClause(sbMdx);
			WriteWhereClause(sbMdx);

			// Cell Properties
			State.Writing.Axis = Axes.Unknown;
			WriteCellProperties(sbMdx);

			// Variables
			WriteVariables(sbMdx);
		}

		internal void WriteFromClause(StringBuilder sbMdx)
		{
			FromClause fromClause = new FromClause(this.m_Query);
			fromClause.Dimensions = this.m_Where.Dimensions;

			fromClause.WriteMdx(sbMdx);
		}

		internal void WriteWhereClause(StringBuilder sbMdx)
		{
			if (m_Where != null)
				m_Where.WriteMdx(sbMdx);
		}

		internal bool AllowNoAxes { get; set; }

		protected bool[] GetGapAxes()
		{
			return GetGapAxes(this.AllowNoAxes, this.m_Axes);
		}

		/// <summary>
		/// Scans from the last axis back and marks every axis at or before the last one that has
		/// selections. Index 0 is forced true unless allowNoAxes, which needs a non-empty list. For
		/// example, four axes with selections only at index 2 give [true, true, true, false].
		/// </summary>
		internal static bool[] GetGapAxes(bool allowNoAxes, List<Axis> axes)
		{
			bool[] bGapAxes = new bool[axes.Count];
			bool thereIsSelection = false;

			int firstAxisIndex = 0;
			if(!allowNoAxes)
			{
				bGapAxes[0] = true;
				firstAxisIndex = 1;
			}

			for (int i = axes.Count - 1; i >= firstAxisIndex; i--)
			{
				thereIsSelection |= MdxGenerator.AxisHasSelections(axes[i]);
				bGapAxes[i] = thereIsSelection;
			}

			return bGapAxes;
		}

		/// <summary>
		/// Counts the leading true entries of the gap array. With the four-axis example above, the
		/// count is 3.
		/// </summary>
		internal static int GetSelectAxisCount(Report rep)
		{
			List<Axis> axisList = new List<Axis>();

			foreach (Axes axes in Axis.QueryAxes)
			{
				Axis axis = rep.Axes[axes];

				axisList.Add(axis);
			}

			bool[] gapAxes = GetGapAxes(false, axisList);

			int i;
			for (i = 0; i < gapAxes.Length; i++)
			{
				if (gapAxes[i] == false)
					break;
			}

			return i;
		}

		/// <summary>
		/// Columns and Rows are always written by name. Other axes use their name for the listed
		/// connection types and their number otherwise; for example, Pages is "Pages" or "2".
		/// </summary>
		internal string GetMdxAxisSyntax(Axes axes)
		{
			if (axes == Axes.Columns || axes == Axes.Rows)
			{
				return GetMdxAxisName(axes);
			}
			else
			{
				switch (this.m_Report.Connection.Type)
				{
					case ConnectionType.AnalysisServices:
					case ConnectionType.AnalysisServicesCom:
					case ConnectionType.AnalysisServicesAzure:
					case ConnectionType.AnalysisServicesLocalCube:
					case ConnectionType.GhostLake:
					case ConnectionType.SqlServerAnalysisServicesHttpMsm:
					case ConnectionType.SqlServerAnalysisServicesXmlAMsm:
					case ConnectionType.SqlServerAnalysisServicesXmlAEnterprise:
					case ConnectionType.SqlServerAnalysisServicesXmlA:
					case ConnectionType.SqlServerAnalysisServicesOffline:
						{
							return GetMdxAxisName(axes);
						}
					default:
						{
							return GetMdxAxisNumber(axes).ToString();
						}
				}
			}
		}

		/// <summary>
		/// Axis5 has no name here and uses its number, "5". Unused, Unknown, QueryAxisCount and
		/// QueryPlusSlicerAxes throw ArgumentException.
		/// </summary>
		internal string GetMdxAxisName(Axes axes)
		{
			switch (axes)
			{
				case Axes.Unused:
					break;
				case Axes.Columns:
					return "Columns";
				case Axes.Rows:
					return "Rows";
				case Axes.Pages:
					return "Pages";
				case Axes.Unknown:
					break;
				case Axes.QueryAxisCount:
					break;
				case Axes.Sections:
					return "Sections";
				case Axes.Chapters:
					return "Chapters";
				case Axes.Axis5:
					return GetMdxAxisNumber(axes).ToString();
				case Axes.QueryPlusSlicerAxes:
					break;
				default:
					break;
			}

			throw new ArgumentException();
		}

		internal int GetMdxAxisNumber(Axes axes)
		{
			switch (axes)
			{
				case Axes.Unused:
					break;
				case Axes.Columns:
					return 0;
				case Axes.Rows:
					return 1;
				case Axes.Pages:
					return 2;
				case Axes.Unknown:
					break;
				case Axes.QueryAxisCount:
					break;
				case Axes.Sections:
					return 3;
				case Axes.Chapters:
					return 4;
				case Axes.Axis5:
					return 5;
				case Axes.QueryPlusSlicerAxes:
					break;
				default:
					break;
			}

			throw new ArgumentException();
		}

		/// <summary>
		/// When the provider supports cell properties but the report asks for none, only VALUE is
		/// requested.
		/// </summary>
		protected virtual void WriteCellProperties(StringBuilder sbMdx)
		{
			if (!DataEngine.GetProviderSupportsProp(Report.Connection, "CELLPROPERTIES"))
				return;
			

			sbMdx.Append(" Cell Properties ");

			List<string> properties = GetMdxCellProperties(Report.CellProperties);

			if (properties.Count == 0)
			{
				sbMdx.Append("VALUE");
				return;
			}

			string sep = "";

			foreach (string prop in properties)
			{
				sbMdx.Append(sep + prop);
				sep = ", ";
			}
		}

		/// <summary>
		/// On ServerTypes.AS2008 the three listed properties are dropped before writing. For other
		/// server types the list is returned as it is.
		/// </summary>
		private List<string> GetMdxCellProperties(StringCollection cellProperties)
		{
			if (ServerType == ServerTypes.AS2008)
			{
				// list of properties that are not real properties and are handled by TalmeVio on SSAS

				string[] nonMdxProps = { "HASPICKLIST", "HASDRILLTHROUGH", "HASDATACOMMENTS" };

				return cellProperties.Where(p => !nonMdxProps.Contains(p)).ToList();
			}

			return cellProperties;
		}

		/// <summary>
		/// Writes the " Dimension Properties " keyword before the first property and commas before
		/// the rest. A shared set keeps each property unique name from being written twice.
		/// Dimension selections take properties per dimension. Other axes take the axis's
		/// properties for each member dimensionality found by MdxGenerator.
		/// </summary>
		protected void AddMemberProperties(StringBuilder sbMdx, Axis axis)
		{
			if (axis == null || !MdxGenerator.AxisHasSelections(axis))
			{
				return;
			}
			string PreDimProp = " Dimension Properties ";
			List<string> dimensions = new List<string>();
			HashSet<string> memberProps = new HashSet<string>();
			string resultProp;

			// Member Properties
			if (axis.UsingDimensionSelections)
			{
				foreach (Dimension dim in axis.Dimensions)
				{
					dimensions.Add(dim.UniqueName);

					foreach (MemberProperty memberProp in dim.MemberProperties)
					{
						string uniqueMemberProp = this.DataEngine.GetMemberPropertyUniqueName(this.Report.Connection, dim.UniqueName, memberProp);

						if (!memberProps.Contains(uniqueMemberProp))
						{
							memberProps.Add(uniqueMemberProp);
							sbMdx.Append(PreDimProp + uniqueMemberProp);
							PreDimProp = ", ";
						}
					}
				}
			}
			else
			{
				string[] setSels = MdxGenerator.GetAxisSetsDimensionality(this, axis);
				if (setSels != null)
				{
					dimensions.AddRange(setSels);
				}

				IEnumerable<string> membersForProperty = MdxGenerator.GetAxisDimensinality(this, axis);
				if (membersForProperty == null || membersForProperty.Count() == 0)
				{
					// A single null entry still lets the axis properties be looked up once when no
					// dimensionality is found.
					membersForProperty = new string[1]; // The slicer
				}

				foreach (var member in membersForProperty)
				{
					foreach (MemberProperty memberProp in axis.MemberProperties)
					{
						string uniqueMemberProp = DataEngine.GetMemberPropertyUniqueName(Report.Connection, member, memberProp);

						if (!memberProps.Contains(uniqueMemberProp))
						{
							memberProps.Add(uniqueMemberProp);
							sbMdx.Append(PreDimProp + uniqueMemberProp);
							PreDimProp = ", ";
						}
					}
				}
			}

			// Add required hierarchy/group properties
			resultProp = MdxGenerator.GenerateMemberPropertiesForAliases(this.DataEngine, Report.Connection, dimensions, memberProps);
			if (!string.IsNullOrEmpty(resultProp))
			{
				memberProps.Add(resultProp);
				sbMdx.Append(PreDimProp + resultProp);
				PreDimProp = ", ";
			}

			// Runs after the alias properties so the mandatory check sees everything already
			// written.
			foreach (string prop in GetMandatoryDimensionProperties(memberProps))
			{
				memberProps.Add(prop);
				sbMdx.Append(PreDimProp + prop);
				PreDimProp = ", ";
			}
		}


		/// <summary>
		/// For example, on ServerTypes.AS2008 "Caption" gives Properties("MEMBER_CAPTION"), while
		/// Essbase server types get the bare property name.
		/// </summary>
		internal string GetProperty(string propName)
		{
			switch (ServerType)
			{
				case ServerTypes.Essbase:
				case ServerTypes.EssbaseRest:
					return propName;
				case ServerTypes.AS2008:
					if (propName == "Caption")
						propName = "MEMBER_CAPTION";
					break;
			}

			return "Properties(\"" + propName + "\")";
		}

		private IEnumerable<string> GetMandatoryDimensionProperties(HashSet<string> writtenProps)
		{
			// Only when some other property was written, since MEMBER_CAPTION is added alongside
			// existing properties, never alone.
			if (ServerType == ServerTypes.AS2008 && writtenProps.Count > 0 && !writtenProps.Contains("MEMBER_CAPTION"))
			{
				yield return "MEMBER_CAPTION";
			}
		}

		protected void WriteVariables(StringBuilder sbMdx)
		{
			MdxGenerator.WriteVariables(this.m_DataEngine, this.Report, sbMdx);
		}

		/// <summary>
		/// Walks up from the level just above the member's LEVEL_NUMBER while that level is hidden
		/// in the report dimension. For example, a member at level 3 with levels 2 and 1 hidden
		/// gives level 0. The levels are sorted by LEVEL_NUMBER so the array index equals the level
		/// number.
		/// </summary>
		internal string GetFirstVisibleAncestorLevel(Dimension dim, string un)
		{
			Dimension repDim = this.Report.FindDimension(dim.UniqueName);

			int lvl = int.Parse(this.DataEngine.GetLevelProp(this.Report.Connection, un, "LEVEL_NUMBER"), System.Globalization.CultureInfo.InvariantCulture);
			Dictionary<string, string>[] levels = this.DataEngine.GetHierLevels(this.Report.Connection, dim.UniqueName).OrderBy(l => int.Parse(l["LEVEL_NUMBER"], System.Globalization.CultureInfo.InvariantCulture)).ToArray();
			int ix;
			for (ix = lvl - 1; ix >= 0 && repDim.HiddenLevels.Contains(levels[ix]["LEVEL_UNIQUE_NAME"]); ix--)
			{ }

			// When every level above is hidden, the loop ends at -1, and clamping to 0 returns the
			// top level.
			ix = Math.Max(ix, 0); // if all levels are hidden then use All Members

			return levels[ix]["LEVEL_UNIQUE_NAME"];
		}

		#region Cancellation

		internal void Cancel() => _cancelled = true;

		internal void CheckCancelled()
		{
			// Generation code calls this between steps so a Cancel from another caller stops it
			// with QueryCancelledException.
			if (_cancelled) throw new QueryCancelledException("Query generation cancelled");
		}
		#endregion
	}

}
