/*
 * Adapts the base XMLA accessor to an OLAP server that is reached both through XMLA and through a
 * SOAP web-service API. Metadata rowsets are corrected per row before the base fix-ups run:
 * captions, hierarchy-qualified unique names, childless-looking members on upper levels, the
 * measures dimension type and cube defaults. The optional EssbaseSettings in _settings drive these
 * corrections. Captions, aliases or partial names are turned into member unique names through a
 * fixed sequence of member-schema lookups. Writeback and calculation scripts bypass XMLA: they
 * fill embedded SOAP templates, post them synchronously to services found relative to the server
 * URL, and parse the tabular reply or the SOAP fault.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using TalmeVio.Collections;
using TalmeVio.Data.Access;
using TalmeVio.Data.Alias;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.AnalysisServices.Settings;
using TalmeVio.Data.AnalysisServices.Xmla;
using TalmeVio.Data.Cache;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.Readers;

namespace TalmeVio.Data.XmlaDataAccessors.Essbase
{
	/// <summary>
	/// Behaviour hinges on CaptionType and EnsureHierarchyInUniqueNames, and both fall back to
	/// defaults when no settings are set, so every path also runs with _settings null.
	/// </summary>
	public class EssbaseDataAccessor : AdomdDataAccessor
	{
		public EssbaseDataAccessor(CultureInfo currentCulture, TalmeVio.Data.AnalysisServices.Xmla.IXmlaProviderFactory factory)
		  : base(currentCulture, factory)
		{
			// Keyed by connection key and filled lazily by GetLowestLevelUniqueNames.
			this._levelIsLowestByConnection = new Dictionary<string, HashSet<string>>();
		}

		public override TalmeVio.Data.Alias.IConnectionAliasCollection Aliases
		{
			get
			{
				// Only the Alias caption type wraps the base aliases; every other type, including
				// the default when settings are missing, returns them unchanged.
				if (this.CaptionType != EssbaseSettings.CaptionTypes.Alias)
				{
					return base.Aliases;
				}
				// The wrapper is built once and reused until Settings is assigned again.
				if (this._aliasWrapper == null)
				{
					this._aliasWrapper = new EssbaseConnectionAliasCollection(base.Aliases, this._settings);
				}
				return this._aliasWrapper;
			}
		}

		public override object Settings
		{
			get
			{
				return this._settings;
			}
			set
			{
				// A value of any other type becomes null, which makes caption type and full-name
				// handling fall back to their defaults.
				this._settings = (value as EssbaseSettings);
				// Dropping the cached wrapper makes the next Aliases read rebuild it with the new
				// settings.
				this._aliasWrapper = null;
			}
		}

		private bool EnsureHierarchyInUniqueNames
		{
			get
			{
				bool? ensureHierarchyInUniqueNames;
				if (this._settings == null)
				{
					ensureHierarchyInUniqueNames = null;
				}
				else
				{
					ensureHierarchyInUniqueNames = this._settings.EnsureHierarchyInUniqueNames;
				}
				// Missing settings mean unique names are left as the server sends them.
				return ensureHierarchyInUniqueNames.GetValueOrDefault(false);
			}
		}

		private EssbaseSettings.CaptionTypes CaptionType
		{
			get
			{
				EssbaseSettings.CaptionTypes? captionType;
				if (this._settings == null)
				{
					captionType = null;
				}
				else
				{
					captionType = this._settings.CaptionType;
				}
				// Without settings captions default to CaptionTypes.Caption, where a non-empty
				// alias replaces the member caption.
				return (captionType != null) ? captionType.GetValueOrDefault() : EssbaseSettings.CaptionTypes.Caption;
			}
		}

		protected override void AddStandardConnectionProperties(Connection Conn, StringBuilder sb)
		{
			base.AddStandardConnectionProperties(Conn, sb);
			// DataSourceInfo is the provider token alone, or with a Data Source segment when a
			// server name is found; e.g. server name h gives the token followed by Data Source=h;.
			string dataSourceInfo = "Provider=Essbase;";
			string essbaseAnalyticServer = EssbaseDataAccessor.GetEssbaseAnalyticServer(Conn);
			if (!essbaseAnalyticServer.IsNullOrEmpty())
			{
				dataSourceInfo = dataSourceInfo + "Data Source=" + essbaseAnalyticServer + ";";
			}
			DataAccessorBase.TryAddPropToConnectionString(Conn, sb, "DataSourceInfo", dataSourceInfo);
		}

		private static string GetEssbaseAnalyticServer(Connection Conn)
		{
			string result;
			// An explicit XL3_ANALYTIC_SERVER connection property wins; otherwise the host part of
			// the server URL is used.
			if (!Conn.Properties.TryGetValue("XL3_ANALYTIC_SERVER", out result))
			{
				try
				{
					// If the server value is not an absolute URI the constructor throws, the
					// exception is swallowed and the result stays null, which callers treat as no
					// server name.
					Uri uri = new Uri(Conn.Server.Value);
					result = uri.Host;
				}
				catch
				{
				}
			}
			return result;
		}

		private static string GetEssbaseApplication(Connection Conn)
		{
			return EssbaseDataAccessor.GetEssbaseApplication(Conn.Database.Value);
		}

		/// <summary>
		/// The database name is passed through unchanged as the application name.
		/// </summary>
		private static string GetEssbaseApplication(string db)
		{
			return db;
		}

		private static string GetEssbaseCubeName(Connection Conn)
		{
			return EssbaseDataAccessor.GetEssbaseCubeName(Conn.Cube.Value);
		}

		private static string GetEssbaseCubeName(string cub)
		{
			// Keeps the text after the first dot, so "App.Db" gives "Db" and "A.B.C" gives "B.C";
			// a name without a dot is returned as is.
			int dotIndex = cub.IndexOf('.');
			if (dotIndex != -1)
			{
				cub = cub.Substring(dotIndex + 1);
			}
			return cub;
		}

		protected override DataSet GetSchemaDataSet(Connection conn, TalmeVio.Data.AnalysisServices.Xmla.IXmlaConnection connection, Guid Schema, object[] Restrictions)
		{
			string convertedName;
			TalmeVio.Data.AnalysisServices.Xmla.IXmlaRestrictionCollection restrictionCollection;
			// When schema and restrictions can be converted, the query goes straight to the XMLA
			// connection with the converted schema name; otherwise the base handles the request.
			if (!this.TryConvertRestrictions(Schema, Restrictions, out convertedName, out restrictionCollection))
			{
				return base.GetSchemaDataSet(conn, connection, Schema, Restrictions);
			}
			return connection.GetSchemaDataSet(convertedName, restrictionCollection);
		}

		protected override void FixMetadata(Connection Conn, Guid Schema, List<Dictionary<string, string>> Rowset)
		{
			if (Schema == Schemas.Members)
			{
				// The lowest-level set is fetched once per rowset, not once per row, and shared by
				// the row delegate.
				HashSet<string> lowestLevels = this.GetLowestLevelUniqueNames(Conn);
				base.FixMetadataList(Conn, Rowset, delegate(Connection c, Dictionary<string, string> m)
				{
					this.FixMemberMetadata(c, m, lowestLevels);
				});
			}
			else if (Schema == Schemas.Hierarchies)
			{
				this.FixHierarchyOrdinals(Conn, Rowset);
			}
			else if (Schema == Schemas.Measures)
			{
				// The measures hierarchy name comes from a cube property and serves as the prefix
				// when full unique names are required.
				string hier = this.GetCubeProp(Conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");
				base.FixMetadataList(Conn, Rowset, delegate(Connection c, Dictionary<string, string> m)
				{
					this.FixMeasureMetadata(c, m, hier);
				});
			}
			// The base fix-ups run after these corrections, so they see the adjusted captions and
			// unique names.
			base.FixMetadata(Conn, Schema, Rowset);
		}

		/// <summary>
		/// Single-row counterpart of the rowset overload, with the same per-schema corrections in
		/// the same order.
		/// </summary>
		protected override void FixMetadata(Connection Conn, Guid Schema, Dictionary<string, string> Row)
		{
			if (Schema == Schemas.Members)
			{
				HashSet<string> lowestLevels = this.GetLowestLevelUniqueNames(Conn);
				this.FixMemberMetadata(Conn, Row, lowestLevels);
			}
			else if (Schema == Schemas.Hierarchies)
			{
				this.FixHierarchyOrdinals(Conn, Row);
			}
			else if (Schema == Schemas.Measures)
			{
				string hier = this.GetCubeProp(Conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");
				this.FixMeasureMetadata(Conn, Row, hier);
			}
			base.FixMetadata(Conn, Schema, Row);
		}

		private HashSet<string> GetLowestLevelUniqueNames(Connection conn)
		{
			HashSet<string> lowestLevels;
			// Entries are not removed here, so later calls for the same connection key reuse the
			// first result.
			if (!this._levelIsLowestByConnection.TryGetValue(conn.GetConnectionKey(), out lowestLevels))
			{
				lowestLevels = this.FindLowestLevels(conn);
				this._levelIsLowestByConnection[conn.GetConnectionKey()] = lowestLevels;
			}
			return lowestLevels;
		}

		private HashSet<string> FindLowestLevels(Connection conn)
		{
			// Finds the largest LEVEL_NUMBER of each hierarchy and collects the unique names of
			// the levels that carry it; e.g. a hierarchy with levels 0, 1 and 2 contributes only
			// level 2. LEVEL_NUMBER must parse as an integer or Convert.ToInt32 throws.
			List<Dictionary<string, string>> levels = this.GetLevels(conn);
			var lowestNoByHier = (from lvl in levels
								  group lvl by lvl["HIERARCHY_UNIQUE_NAME"] into hierGroup
								  select new
								  {
									  hier = hierGroup.Key,
									  lowestno = hierGroup.Max((props) => Convert.ToInt32(props["LEVEL_NUMBER"]))
								  }).ToArray();
			HashSet<string> lowestLevels = new HashSet<string>();
			foreach (Dictionary<string, string> level in levels)
			{
				string hier = level["HIERARCHY_UNIQUE_NAME"];
				int levelNumber = Convert.ToInt32(level["LEVEL_NUMBER"]);
				// Linear scan of the per-hierarchy maxima for each level; several levels sharing a
				// hierarchy's top number are all added.
				if (lowestNoByHier.Any((x) => x.hier == hier && x.lowestno == levelNumber))
				{
					lowestLevels.Add(level["LEVEL_UNIQUE_NAME"]);
				}
			}
			return lowestLevels;
		}

		private void FixMemberMetadata(Connection conn, Dictionary<string, string> row, HashSet<string> lowestLevels)
		{
			// A member reported with no children but not on its hierarchy's lowest level gets
			// cardinality 1, so it is shown as possibly having children; lowest-level members keep
			// 0.
			if (row["CHILDREN_CARDINALITY"] == "0" && !lowestLevels.Contains(row["LEVEL_UNIQUE_NAME"]))
			{
				row["CHILDREN_CARDINALITY"] = "1";
			}
			string mem = row["MEMBER_UNIQUE_NAME"];
			string parent;
			// The parent is read before any rewriting, so the prefixing below works from the
			// server's values.
			row.TryGetValue("PARENT_UNIQUE_NAME", out parent);
			// A member listed as its own parent is treated as a root: the parent is cleared in the
			// row and locally, so it is not prefixed below.
			if (parent == mem)
			{
				parent = null;
				row["PARENT_UNIQUE_NAME"] = null;
			}
			EssbaseSettings.CaptionTypes captionType = this.CaptionType;
			// UniqueNameAlone derives the caption from the last unique-name segment, Caption swaps
			// in a non-empty alias, and any other type leaves MEMBER_CAPTION unchanged.
			if (captionType != EssbaseSettings.CaptionTypes.UniqueNameAlone)
			{
				if (captionType == EssbaseSettings.CaptionTypes.Caption)
				{
					string alias;
					if (row.TryGetValue(MemberAlias, out alias) && !alias.IsNullOrEmpty())
					{
						row["MEMBER_CAPTION"] = alias;
					}
				}
			}
			else
			{
				row["MEMBER_CAPTION"] = EssbaseDataAccessor.GetCaptionFromUniqueName(mem);
			}
			if (this.EnsureHierarchyInUniqueNames)
			{
				string hier = row["HIERARCHY_UNIQUE_NAME"];
				// Names already containing "].[" are kept; e.g. hierarchy "[Year]" and member
				// "[Qtr1]" become "[Year].[Qtr1]".
				if (!EssbaseDataAccessor.IsFullUniqueName(mem))
				{
					row["MEMBER_UNIQUE_NAME"] = EssbaseDataAccessor.MakeFullUniqueName(hier, mem);
				}
				// The parent is prefixed with the member's own hierarchy, only when present and
				// not already qualified.
				if (!parent.IsNullOrEmpty() && !EssbaseDataAccessor.IsFullUniqueName(parent))
				{
					row["PARENT_UNIQUE_NAME"] = EssbaseDataAccessor.MakeFullUniqueName(hier, parent);
				}
			}
		}

		private void FixMeasureMetadata(Connection conn, Dictionary<string, string> row, string hier)
		{
			string measureUniqueName = row["MEASURE_UNIQUE_NAME"];
			// Measures only get the UniqueNameAlone caption change; aliases are not applied to
			// measure captions here.
			if (this.CaptionType == EssbaseSettings.CaptionTypes.UniqueNameAlone)
			{
				row["MEASURE_CAPTION"] = EssbaseDataAccessor.GetCaptionFromUniqueName(measureUniqueName);
			}
			if (this.EnsureHierarchyInUniqueNames && !EssbaseDataAccessor.IsFullUniqueName(measureUniqueName))
			{
				row["MEASURE_UNIQUE_NAME"] = EssbaseDataAccessor.MakeFullUniqueName(hier, measureUniqueName);
			}
		}

		internal static bool IsFullUniqueName(string un)
		{
			// Any name with a "].[" separator counts as hierarchy-qualified: "[Qtr1]" does not,
			// "[Year].[Qtr1]" does.
			return un.Contains("].[");
		}

		internal static string MakeFullUniqueName(string hier, string mem)
		{
			// Joins with a dot and adds no brackets, so both parts must already be bracketed.
			return hier + "." + mem;
		}

		internal static string GetCaptionFromUniqueName(string un)
		{
			// Walks back to the last unescaped "]" before the final character, then keeps
			// everything from the next "[", which leaves the last segment. E.g. "[Year].[Qtr1]":
			// the search from index 11 finds "]" at 5, the segment starts at 7, and "Qtr1" is
			// returned.
			int segmentEnd = un.Length;
			do
			{
				segmentEnd -= 2;
				segmentEnd = un.LastIndexOf(']', segmentEnd);
			}
			while (segmentEnd > 0 && un[segmentEnd - 1] == ']');
			if (segmentEnd != -1)
			{
				int segmentStart = un.IndexOf('[', segmentEnd);
				if (segmentStart != -1)
				{
					un = un.Substring(segmentStart);
				}
			}
			// Strips one pair of outer brackets and unescapes "]]"; text that is not fully
			// bracketed is returned as found.
			if (!un.IsNullOrEmpty() && un[0] == '[' && un[un.Length - 1] == ']')
			{
				return un.Substring(1, un.Length - 2).Replace("]]", "]");
			}
			return un;
		}

		protected override void FixCubeMetadata(Connection Conn, Dictionary<string, string> Row)
		{
			// Defaults apply only to missing keys, so server values are kept: write enabled, no
			// drillthrough, and a caption equal to the cube name after its first dot.
			if (!Row.ContainsKey("IS_WRITE_ENABLED"))
			{
				Row["IS_WRITE_ENABLED"] = AccessorBase.BoolToSchemaString(true);
			}
			if (!Row.ContainsKey("IS_DRILLTHROUGH_ENABLED"))
			{
				Row["IS_DRILLTHROUGH_ENABLED"] = AccessorBase.BoolToSchemaString(false);
			}
			if (!Row.ContainsKey("CUBE_CAPTION"))
			{
				Row["CUBE_CAPTION"] = EssbaseDataAccessor.GetEssbaseCubeName(Row["CUBE_NAME"]);
			}
			base.FixCubeMetadata(Conn, Row);
		}

		protected override void FixHierarchyMetadata(Connection Conn, Dictionary<string, string> Row)
		{
			string measTypeStr = ((int)DimensionTypes.Measures).ToString();
			string standardTypeStr = ((int)DimensionTypes.Standard).ToString();
			// The first dimension of type Measures defines the measures dimension; the dimensions
			// rowset is requested for every hierarchy row.
			Dictionary<string, string> measuresDimension = (from d in this.GetDimensions(Conn)
													 where d["DIMENSION_TYPE"] == measTypeStr
													 select d).FirstOrDefault<Dictionary<string, string>>();
			if (measuresDimension != null)
			{
				// Hierarchies of that dimension are typed as measures, and any other hierarchy
				// claiming that type is downgraded to standard; without a measures dimension the
				// row is left as is.
				if (Row["DIMENSION_UNIQUE_NAME"] == measuresDimension["DIMENSION_UNIQUE_NAME"])
				{
					Row["DIMENSION_TYPE"] = measTypeStr;
				}
				else if (Row["DIMENSION_TYPE"] == measTypeStr)
				{
					Row["DIMENSION_TYPE"] = standardTypeStr;
				}
			}
			base.FixHierarchyMetadata(Conn, Row);
		}

		public override string GetServerVersionString(Connection Conn)
		{
			return (from x in base.GetServerVersionString(Conn).Split(new char[]
			{
				'.'
			})
					select x).Take(4).Join(".");
		}

		public override bool IsMemberUniqueName(string Text)
		{
			// Only the outer brackets are checked: "[A]" and "[A].[B]" qualify, "A" and "[A].B" do
			// not.
			return !string.IsNullOrEmpty(Text) && Text[0] == '[' && Text[Text.Length - 1] == ']';
		}

		public override string FixMemberName(string Member, string Dimension)
		{
			// Names starting with "&" are wrapped in double quotes before the shared handling.
			if (!Member.IsNullOrEmpty() && Member[0] == '&')
			{
				Member = "\"" + Member + "\"";
			}
			return FixMemberNameInternal(Member, Dimension);
		}

		private static string FixMemberNameWithoutHierarchy(string mem)
		{
			// Already-bracketed names pass through; others are bracketed with "]" doubled, e.g.
			// "a]b" gives "[a]]b]" and null gives "[]".
			if (!mem.IsNullOrEmpty() && mem[0] == '[')
			{
				return mem;
			}
			return "[" + ((mem != null) ? mem.Replace("]", "]]") : null) + "]";
		}

		public override string FixLevelName(string lvl, string dim)
		{
			// With no level, the dimension itself is returned.
			if (string.IsNullOrEmpty(lvl))
			{
				return dim;
			}
			if (lvl[0] == '[')
			{
				// A bracketed name with a "]." separator is taken as already qualified.
				if (lvl.Contains("]."))
				{
					return lvl;
				}
				int levelNumber;
				if (int.TryParse(lvl, NumberStyles.None, CultureInfo.InvariantCulture, out levelNumber))
				{
					return dim + ".Levels(" + levelNumber.ToString(CultureInfo.InvariantCulture) + ")";
				}
				// A single bracketed level is appended to the dimension, e.g. "[Quarter]" on
				// "[Year]" gives "[Year].[Quarter]".
				return dim + "." + lvl;
			}
			// Unbracketed names are bracketed without escaping, e.g. "Quarter" on "[Year]" gives
			// "[Year].[Quarter]".
			return dim + ".[" + lvl + "]";
		}

		public override string GetMemberUniqueNameFromCaptionOrKey(Connection Conn, string Hierarchy, string CaptionOrKey)
		{
			string uniqueName;
			bool fromCache;
			// Resolution order is: cached result, input that already looks like a unique name,
			// server lookups, then the base fallback; only lookups that succeed here are cached.
			if (this.TryGetMemberUniqueNameFromCaptionOrKeyFromCache(Conn, Hierarchy, CaptionOrKey, out uniqueName, out fromCache))
			{
				return uniqueName;
			}
			if (this.IsMemberUniqueName(CaptionOrKey))
			{
				return CaptionOrKey;
			}
			uniqueName = this.GetMemberUniqueNameFromUniqueNameOrDisplayName(Conn, Hierarchy, CaptionOrKey);
			if (uniqueName != null)
			{
				this.TryCacheMemberUniqueNameFromCaptionOrKey(Conn, Hierarchy, CaptionOrKey, uniqueName);
				return uniqueName;
			}
			return base.GetMemberUniqueNameFromCaptionOrKey(Conn, Hierarchy, CaptionOrKey);
		}

		private string GetMemberUniqueNameFromUniqueNameOrDisplayName(Connection Conn, string Hierarchy, string CaptionOrKey)
		{
			string uniqueName;
			// Input starting with "[" is tried first as a unique name and then as a display name;
			// other input is tried the other way round. Null is returned when neither finds a
			// member.
			if (!CaptionOrKey.IsNullOrEmpty() && CaptionOrKey[0] == '[')
			{
				uniqueName = this.GetMemberUniqueNameFromUniqueName(Conn, Hierarchy, CaptionOrKey);
				if (uniqueName != null)
				{
					return uniqueName;
				}
				uniqueName = this.GetMemberUniqueNameFromDisplayName(Conn, Hierarchy, CaptionOrKey);
				if (uniqueName != null)
				{
					return uniqueName;
				}
			}
			else
			{
				uniqueName = this.GetMemberUniqueNameFromDisplayName(Conn, Hierarchy, CaptionOrKey);
				if (uniqueName != null)
				{
					return uniqueName;
				}
				uniqueName = this.GetMemberUniqueNameFromUniqueName(Conn, Hierarchy, CaptionOrKey);
				if (uniqueName != null)
				{
					return uniqueName;
				}
			}
			return null;
		}

		private string GetMemberUniqueNameFromUniqueName(Connection Conn, string Hierarchy, string CaptionOrKey)
		{
			// Standard XMLA member-schema restriction positions: 0 catalog, 2 cube, 4 hierarchy, 8
			// member unique name, the last one bracketed when needed.
			object[] Restrictions = new object[]
			{
				Conn.Database.Value,
				null,
				Conn.Cube.Value,
				null,
				Hierarchy,
				null,
				null,
				null,
				EssbaseDataAccessor.FixMemberNameWithoutHierarchy(CaptionOrKey)
			};
			string memberFromRestrictions = this.GetMemberFromRestrictions(Conn, Restrictions);
			if (memberFromRestrictions != null)
			{
				return memberFromRestrictions;
			}
			return null;
		}

		private string GetMemberUniqueNameFromDisplayName(Connection Conn, string Hierarchy, string CaptionOrKey)
		{
			// First tries restriction 9, the member caption.
			object[] restrictions = new object[]
			{
				Conn.Database.Value,
				null,
				Conn.Cube.Value,
				null,
				Hierarchy,
				null,
				null,
				null,
				null,
				CaptionOrKey
			};
			string memberFromRestrictions = this.GetMemberFromRestrictions(Conn, restrictions);
			if (memberFromRestrictions != null)
			{
				return memberFromRestrictions;
			}
			// Then tries restriction 7, the member name.
			restrictions = new object[]
			{
				Conn.Database.Value,
				null,
				Conn.Cube.Value,
				null,
				Hierarchy,
				null,
				null,
				CaptionOrKey
			};
			memberFromRestrictions = this.GetMemberFromRestrictions(Conn, restrictions);
			if (memberFromRestrictions != null)
			{
				return memberFromRestrictions;
			}
			string[] aliasProperties = new string[]
			{
				MemberAlias
			};
			// Last comes an exact, case-insensitive search on the alias property; only a single
			// match counts, so an alias shared by several members resolves to nothing.
			MemberSearchParameters searchParameters = new MemberSearchParameters(CaptionOrKey, SearchStringTypes.Exact, CaseSensitivities.Insensitive);
			foreach (string property in aliasProperties)
			{
				searchParameters.Property = property;
				List<Dictionary<string, string>> matches = this.SearchMembers(Conn, Hierarchy, searchParameters, null);
				if (matches.Count == 1)
				{
					return matches[0]["MEMBER_UNIQUE_NAME"];
				}
			}
			return null;
		}

		private string GetMemberFromRestrictions(Connection Conn, object[] Restrictions)
		{
			// Restrictions go through the base fixing step before the query; the first returned
			// row's unique name is used, or null when no row comes back.
			base.FixRestrictions(Conn, Restrictions);
			Dictionary<string, string> row = base.RetrieveOlapRow(Conn, Schemas.Members, Restrictions);
			if (row != null)
			{
				return row["MEMBER_UNIQUE_NAME"];
			}
			return null;
		}

		protected override List<Dictionary<string, string>> GetMemberChildrenImpl(Connection Conn, string UniqueName, long start, long count)
		{
			// Calls the base five-argument version directly, so the query-based override below is
			// not used when no properties are requested.
			return base.GetMemberChildrenImpl(Conn, UniqueName, start, count, null);
		}

		protected override List<Dictionary<string, string>> GetMemberChildrenImpl(Connection Conn, string UniqueName, long start, long count, string[] props)
		{
			// Children come from a report query rather than a schema rowset: calculated members
			// are excluded on every axis, the member's hierarchy goes on rows with a selection on
			// the member, and a head subset keeps count items from start.
			Report rep = base.BuildReport(Conn);
			rep.Axes.ForEach(delegate(Axis a)
			{
				a.ExcludeCalcMembers = true;
			});
			string hierarchyUniqueName = this.GetMemberProp(Conn, UniqueName, "HIERARCHY_UNIQUE_NAME");
			Dimension dimension = rep.FindDimension(hierarchyUniqueName);
			dimension.Move(Axes.Rows);
			Member member = this.InitMember(Conn, UniqueName);
			dimension.MemberSelections.Add(new MemberSelection(member, MemberSelectionType.All, 0));
			// start and count are cast from long to int for the subset variables.
			dimension.SetFunctions.Add(new Subset
			{
				TakeFrom = Subset.TakeFromPlaces.Head,
				Start = new TalmeVio.IntVariable((int)start),
				Count = new TalmeVio.IntVariable((int)count)
			});
			if (props != null)
			{
				foreach (string propertyName in props)
				{
					dimension.MemberProperties.Add(new MemberProperty(null, propertyName));
				}
			}
			// For any other hierarchy, measures go on columns with an empty-set override, so the
			// query returns row members without measure cells; a measure's hierarchy is already on
			// rows.
			if (hierarchyUniqueName != rep.MeasuresHierarchyUniqueName)
			{
				Dimension measuresDimension = rep.MeasuresDimension;
				measuresDimension.Move(Axes.Columns);
				measuresDimension.MdxOverrideMethod = MdxOverrideMethods.WholeDimension;
				measuresDimension.MdxOverride = "{ }";
			}
			MemberInfoReader memberInfoReader = new MemberInfoReader();
			// The reader collects the member rows, and the base turns them into metadata
			// dictionaries that include any requested properties.
			base.ExecuteQueryReader(rep, memberInfoReader);
			return base.MembersToList(Conn, memberInfoReader);
		}

		public override object ExecuteNonQuery(Connection Conn, CustomInstruction Instruction)
		{
			// Script instructions run through the private overload as a calculation command; any
			// other instruction goes to the base.
			ExecutableScriptInstruction executableScriptInstruction = Instruction as ExecutableScriptInstruction;
			if (executableScriptInstruction != null)
			{
				return this.ExecuteNonQuery(Conn, executableScriptInstruction);
			}
			return base.ExecuteNonQuery(Conn, Instruction);
		}

		private HashSet<string> GetDrilledMembers(Report rep)
		{
			HashSet<string> drilledMembers = new HashSet<string>();
			// With a whole-report MDX override no drill information is collected, so the result is
			// empty.
			if (!rep.MdxOverride.IsNullOrEmpty())
			{
				return drilledMembers;
			}
			foreach (Axes axOrd in Axis.QueryAxes)
			{
				Axis axis = rep.Axes[axOrd];
				if (axis.UsingDimensionSelections)
				{
					foreach (Dimension dim in axis.Dimensions)
					{
						// Collects distinct drilled unique names from every dimension on axes that
						// use dimension selections, under the report's drill mode.
						foreach (DrilledMember drilledMember in dim.GetDistinctDrilledMembers(rep.DrillMode))
						{
							drilledMembers.Add(drilledMember.UniqueName);
						}
					}
				}
			}
			return drilledMembers;
		}

		public override void ExecuteQueryReader(Report Report, QueryReaderHandler Handler)
		{
			HashSet<string> drilledMembers = this.GetDrilledMembers(Report);
			bool includeUpdateable = Report.CellProperties.Contains("UPDATEABLE");
			// The drilldown wrapper is added only when members are drilled or the UPDATEABLE cell
			// property is requested; otherwise the caller's handler passes through.
			if (drilledMembers.Count > 0 | includeUpdateable)
			{
				Handler = new EssbaseDrilldownReaderHandler(Handler, drilledMembers, includeUpdateable);
			}
			base.ExecuteQueryReader(Report, Handler);
		}

		protected override QueryReaderHandler CreateQueryReaderHandler(Connection Conn, QueryReaderHandler Handler)
		{
			QueryReaderHandler queryReaderHandler = Handler;
			// The unique-name wrapper sits inside whatever the base adds, and only when full names
			// or UniqueNameAlone captions require query results to be rewritten.
			if (this.EnsureHierarchyInUniqueNames || this.CaptionType == EssbaseSettings.CaptionTypes.UniqueNameAlone)
			{
				queryReaderHandler = new EssbaseQueryReaderHandler(Handler, this._settings);
			}
			return base.CreateQueryReaderHandler(Conn, queryReaderHandler);
		}

		protected override void ExecuteQueryReader(Connection Conn, string Mdx, QueryReaderHandler Handler, MdxCommandPropertyCollection commandProperties = null)
		{
			base.ExecuteQueryReader(Conn, Mdx, Handler, commandProperties);
		}

		public override List<string> GetMemberPropertiesIntrinsic(Connection conn)
		{
			// The alias is exposed as an intrinsic property next to the member name.
			return new List<string>
			{
				"MEMBER_NAME",
				MemberAlias
			};
		}

		private static string UpdateDataResName
		{
			get
			{
				// Both names are filled by one scan of the embedded resources; a name that stays
				// null or empty triggers a rescan on every access.
				if (string.IsNullOrEmpty(EssbaseDataAccessor._updateDataResName))
				{
					EssbaseDataAccessor.LoadResNames();
				}
				return EssbaseDataAccessor._updateDataResName;
			}
		}

		private static string PerformResName
		{
			get
			{
				if (string.IsNullOrEmpty(EssbaseDataAccessor._performResName))
				{
					EssbaseDataAccessor.LoadResNames();
				}
				return EssbaseDataAccessor._performResName;
			}
		}

		private static void LoadResNames()
		{
			foreach (string resourceName in typeof(EssbaseDataAccessor).Assembly.GetManifestResourceNames())
			{
				// Matched by suffix, so namespace prefixes on resource names do not matter; when
				// several resources match, the last one listed wins.
				if (resourceName.EndsWith("EssbaseUpdateDataTemplate.xml"))
				{
					EssbaseDataAccessor._updateDataResName = resourceName;
				}
				else if (resourceName.EndsWith("EssbasePerformTemplate.xml"))
				{
					EssbaseDataAccessor._performResName = resourceName;
				}
			}
		}

		private static string GetResourceTextFile(string filename)
		{
			string result = string.Empty;
			// Reads the whole resource as text; a missing resource yields a null stream, and the
			// StreamReader constructor then throws.
			using (Stream manifestResourceStream = typeof(EssbaseDataAccessor).Assembly.GetManifestResourceStream(filename))
			{
				using (StreamReader streamReader = new StreamReader(manifestResourceStream))
				{
					result = streamReader.ReadToEnd();
				}
			}
			return result;
		}

		private static XmlDocument LoadDocumentFromResource(string resName, out XmlNamespaceManager nsm)
		{
			return EssbaseDataAccessor.LoadDocument(EssbaseDataAccessor.GetResourceTextFile(resName), out nsm);
		}

		private static XmlDocument LoadDocument(string xml, out XmlNamespaceManager nsm)
		{
			XmlDocument xmlDocument = new XmlDocument();
			xmlDocument.LoadXml(xml);
			// These prefixes are the ones used by the XPath queries in SetAuth, SetCube,
			// ExecuteWriteback, ExecuteMaxLCommand and MaxLResultToList: x for the SOAP envelope,
			// ess and oractx for the service and context namespaces.
			nsm = new XmlNamespaceManager(xmlDocument.NameTable);
			nsm.AddNamespace("x", "http://schemas.xmlsoap.org/soap/envelope/");
			nsm.AddNamespace("ess", "http://essbase.webservices.oracle");
			nsm.AddNamespace("oractx", "http://context.webservices.epm.oracle/");
			return xmlDocument;
		}

		private static void SetAuth(Connection Conn, XmlDocument doc, XmlNamespaceManager nsm)
		{
			// Credentials are written only when the connection requires a password, into the first
			// and second children of the header Parameters node in that order, so the template
			// must keep that layout.
			if (Conn.RequiresPassword.Value)
			{
				XmlNode parametersNode = doc.DocumentElement.SelectSingleNode("x:Header/oractx:Parameters", nsm);
				parametersNode.ChildNodes[0].InnerText = Conn.UserID;
				parametersNode.ChildNodes[1].InnerText = Conn.Password;
			}
		}

		private static void SetCube(Connection Conn, XmlDocument doc, XmlNamespaceManager nsm)
		{
			// The first three urid nodes receive the server, application and cube names, in that
			// order.
			XmlNodeList uridNodes = doc.DocumentElement.SelectNodes("x:Body/ess:updateData/ess:arg0/urid", nsm);
			string[] names = new string[]
			{
				EssbaseDataAccessor.GetEssbaseAnalyticServer(Conn),
				EssbaseDataAccessor.GetEssbaseApplication(Conn),
				EssbaseDataAccessor.GetEssbaseCubeName(Conn)
			};
			for (int i = 0; i < names.Length; i++)
			{
				uridNodes[i].Attributes["name"].Value = names[i];
			}
		}

		public override string ExecuteWriteback(Connection Conn, IEnumerable<ValueTuple> Instructions, WritebackOptions options)
		{
			// Each tuple is sent as its own request with a freshly loaded template, so a fault for
			// one tuple stops the loop after the earlier tuples have already been posted.
			foreach (ValueTuple valueTuple in Instructions)
			{
				// Tuple members are first resolved to unique names through member properties.
				string[] members = (from mem in valueTuple.Tuple
								   select this.GetMemberProp(Conn, mem, "MEMBER_UNIQUE_NAME")).ToArray<string>();
				XmlNamespaceManager xmlNamespaceManager;
				XmlDocument doc = EssbaseDataAccessor.LoadDocumentFromResource(EssbaseDataAccessor.UpdateDataResName, out xmlNamespaceManager);
				EssbaseDataAccessor.SetAuth(Conn, doc, xmlNamespaceManager);
				EssbaseDataAccessor.SetCube(Conn, doc, xmlNamespaceManager);
				XmlElement gridElement = (XmlElement)doc.DocumentElement.SelectSingleNode("x:Body/ess:updateData/ess:arg2", xmlNamespaceManager);
				// The grid has two rows and one column per member; the corner cell of row 0 stays
				// blank.
				int rowCount = 2;
				int columnCount = members.Length;
				gridElement.SetAttribute("rowCount", rowCount.ToString());
				gridElement.SetAttribute("columnCount", columnCount.ToString());
				// Shared cursor into members; MakeMember advances it, so headers are taken in order
				// m1..m(n-1) on row 0 and m0 is taken last, on row 1.
				int memberIndex = 0;
				// With members a, b, c and value 5.0, row 0 is blank, a, b and row 1 is c, 5,
				// blank: all but the last member head the columns, and the last member heads the
				// data row with the value in column 1.
				for (int i = 0; i < rowCount; i++)
				{
					XmlElement rowElement = doc.CreateElement("row");
					gridElement.AppendChild(rowElement);
					for (int j = 0; j < columnCount; j++)
					{
						if (i == 0)
						{
							if (j == 0)
							{
								rowElement.AppendChild(this.MakeEmpty(doc));
							}
							else
							{
								rowElement.AppendChild(this.MakeMember(doc, members, ref memberIndex));
							}
						}
						else if (j == 0)
						{
							rowElement.AppendChild(this.MakeMember(doc, members, ref memberIndex));
						}
						else if (j == 1)
						{
							rowElement.AppendChild(this.MakeObject(doc, valueTuple.NewValue));
						}
						else
						{
							rowElement.AppendChild(this.MakeEmpty(doc));
						}
					}
				}
				// The reply content is not used; only a SOAP fault matters, and it arrives as an
				// exception.
				this.CallWebService(Conn, "QueryService", doc);
			}
			return "";
		}

		private string CallWebService(Connection Conn, string service, XmlDocument doc)
		{
			// Runs the async call on a pool task and blocks until it ends; a failure reaches the
			// caller wrapped in AggregateException.
			Task<string> task = Task.Factory.StartNew<string>(() => this.CallWebServiceAsync(Conn, service, doc).Result);
			task.Wait();
			return task.Result;
		}

		private async Task<string> CallWebServiceAsync(Connection Conn, string service, XmlDocument doc)
		{
			string xml = doc.OuterXml;
			// The service address is resolved relative to the server URL, two levels above its
			// directory; e.g. a server path /p/q/r resolves to the web-services folder at the
			// root, followed by the service name and ?wsdl.
			string url = new Uri(new Uri(Conn.Server.Value), "../../essbase-webservices/" + service + "?wsdl").ToString();

			string responseString;
			using (HttpResponseMessage responseMsg = await this._writebackClient.PostAsync(url, new StringContent(xml, Encoding.UTF8, "text/xml")))
			{
				responseString = await responseMsg.Content.ReadAsStringAsync();
			}
			// A fault is detected by the faultcode tag in the body rather than by HTTP status, and
			// is turned into an exception.
			if (responseString.Contains("<faultcode>"))
			{
				throw this.GetSoapResponseException(responseString);
			}
			return responseString;
		}

		private XmlElement MakeEmpty(XmlDocument doc)
		{
			// Every cell is a cells element holding a value element and a contentType, and the
			// value element's name (text, member, data) matches the content type.
			XmlElement cellElement = doc.CreateElement("cells");
			XmlElement valueElement = doc.CreateElement("text");
			XmlElement contentTypeElement = doc.CreateElement("contentType");
			// A blank cell carries an empty text element.
			contentTypeElement.InnerText = "blank";
			cellElement.AppendChild(valueElement);
			cellElement.AppendChild(contentTypeElement);
			return cellElement;
		}

		private XmlElement MakeString(XmlDocument doc, string value)
		{
			XmlElement cellElement = doc.CreateElement("cells");
			XmlElement valueElement = doc.CreateElement("text");
			XmlElement contentTypeElement = doc.CreateElement("contentType");
			valueElement.InnerText = value;
			contentTypeElement.InnerText = "string";
			cellElement.AppendChild(valueElement);
			cellElement.AppendChild(contentTypeElement);
			return cellElement;
		}

		private XmlElement MakeMember(XmlDocument doc, string[] mems, ref int memIdx)
		{
			XmlElement cellElement = doc.CreateElement("cells");
			XmlElement valueElement = doc.CreateElement("member");
			XmlElement contentTypeElement = doc.CreateElement("contentType");
			valueElement.InnerText = mems[memIdx];
			contentTypeElement.InnerText = "member";
			cellElement.AppendChild(valueElement);
			cellElement.AppendChild(contentTypeElement);
			// Advances the caller's index, so successive calls take successive members.
			memIdx++;
			return cellElement;
		}

		private XmlElement MakeNumber(XmlDocument doc, double value)
		{
			XmlElement cellElement = doc.CreateElement("cells");
			XmlElement valueElement = doc.CreateElement("data");
			XmlElement contentTypeElement = doc.CreateElement("contentType");
			// Invariant culture keeps the decimal point independent of the current culture.
			valueElement.InnerText = value.ToString(CultureInfo.InvariantCulture);
			contentTypeElement.InnerText = "double";
			cellElement.AppendChild(valueElement);
			cellElement.AppendChild(contentTypeElement);
			return cellElement;
		}

		private XmlElement MakeObject(XmlDocument doc, object value)
		{
			// Only double, string and null are written; any other type, including a boxed int or
			// decimal, throws NotImplementedException.
			if (value is double)
			{
				return this.MakeNumber(doc, (double)value);
			}
			if (value is string)
			{
				return this.MakeString(doc, (string)value);
			}
			if (value == null)
			{
				return this.MakeEmpty(doc);
			}
			throw new NotImplementedException("Can not write back value '" + ((value != null) ? value.ToString() : null) + "' of type '" + ((value != null) ? value.GetType().FullName : null) + "'");
		}

		private Exception GetSoapResponseException(string responseText)
		{
			// Throws XmlException if the response is not well-formed XML.
			XmlDocument xmlDocument = new XmlDocument();
			xmlDocument.LoadXml(responseText);
			XmlNamespaceManager xmlNamespaceManager = new XmlNamespaceManager(xmlDocument.NameTable);
			xmlNamespaceManager.AddNamespace("env", "http://schemas.xmlsoap.org/soap/envelope/");
			xmlNamespaceManager.AddNamespace("ora", "http://essbase.webservices.oracle");
			// The fault code, the fault string and every detail message are appended, each
			// followed by a newline; if none is found a fixed generic message is used.
			string message = null;
			XmlNode faultCodeNode = xmlDocument.DocumentElement.SelectSingleNode("env:Body/env:Fault/faultcode", xmlNamespaceManager);
			if (faultCodeNode != null)
			{
				message = message + faultCodeNode.InnerText + Environment.NewLine;
			}
			XmlNode faultStringNode = xmlDocument.DocumentElement.SelectSingleNode("env:Body/env:Fault/faultstring", xmlNamespaceManager);
			if (faultStringNode != null)
			{
				message = message + faultStringNode.InnerText + Environment.NewLine;
			}
			foreach (object messageObject in xmlDocument.DocumentElement.SelectNodes("env:Body/env:Fault/detail/ora:EssWSException/Message", xmlNamespaceManager))
			{
				XmlNode messageNode = (XmlNode)messageObject;
				message = message + ((messageNode != null) ? messageNode.InnerText : null) + Environment.NewLine;
			}
			if (message.IsNullOrEmpty())
			{
				message = "An unknown error occured.";
			}
			return new Exception(message);
		}

		private int ExecuteNonQuery(Connection Conn, ExecutableScriptInstruction Instruction)
		{
			// Builds one calculation command; e.g. database "App", cube "App.Db", script "Calc1"
			// and variable Year = 2020 give: execute calculation 'App'.'Db'.'Calc1' with
			// runtimesubvars 'Year=2020;';
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.Append("execute calculation ");
			stringBuilder.Append(EssbaseDataAccessor.EscapeApplicationName(EssbaseDataAccessor.GetEssbaseApplication(Instruction.Database)) + ".");
			if (!Instruction.Cube.IsNullOrEmpty())
			{
				stringBuilder.Append(EssbaseDataAccessor.EscapeCubeName(EssbaseDataAccessor.GetEssbaseCubeName(Instruction.Cube)) + ".");
			}
			stringBuilder.Append(EssbaseDataAccessor.EscapeScriptName(Instruction.ScriptName));
			// Without a cube on the instruction, the script is named at application level and run
			// on the connection's cube, e.g. 'App'.'Calc1' on database 'Db'.
			if (Instruction.Cube.IsNullOrEmpty())
			{
				stringBuilder.Append(" on database " + EssbaseDataAccessor.EscapeCubeName(EssbaseDataAccessor.GetEssbaseCubeName(Conn)));
			}
			if (Instruction.Variables.Count > 0)
			{
				// Variables form one single-quoted list of key=value; pairs, with string values
				// double-quoted inside it.
				stringBuilder.Append(" with runtimesubvars '");
				foreach (KeyValuePair<string, TalmeVio.IVariable> variable in Instruction.Variables)
				{
					stringBuilder.Append(EssbaseDataAccessor.EscapeQuotes(variable.Key) + "=" + EssbaseDataAccessor.EscapeVariable(variable.Value.UnderlyingValue) + ";");
				}
				stringBuilder.Append("'");
			}
			stringBuilder.Append(";");
			this.ExecuteMaxLCommand(Conn, stringBuilder.ToString());
			// Always returns 0; failures surface as exceptions from the web-service call.
			return 0;
		}

		private static string EscapeApplicationName(string db)
		{
			return EssbaseDataAccessor.EscapeObjectName(db);
		}

		private static string EscapeCubeName(string cub)
		{
			return EssbaseDataAccessor.EscapeObjectName(cub);
		}

		private static string EscapeScriptName(string script)
		{
			return EssbaseDataAccessor.EscapeObjectName(script);
		}

		private static string EscapeObjectName(string str)
		{
			return "'" + EssbaseDataAccessor.EscapeQuotes(str) + "'";
		}

		private static string EscapeQuotes(string str)
		{
			if (str == null)
			{
				return null;
			}
			// Backslashes are doubled first, so the backslashes added for quotes are not doubled
			// again; e.g. a'b gives a\'b and a\b gives a\\b.
			return str.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\"", "\\\"");
		}

		private static string EscapeVariable(object boxedValue)
		{
			// Null becomes NULL, numbers use invariant culture, and booleans become TRUE or FALSE.
			if (boxedValue == null)
			{
				return "NULL";
			}
			if (boxedValue is double)
			{
				return ((double)boxedValue).ToString(CultureInfo.InvariantCulture);
			}
			if (boxedValue is int)
			{
				return ((int)boxedValue).ToString(CultureInfo.InvariantCulture);
			}
			if (boxedValue is bool)
			{
				return ((bool)boxedValue).ToString(CultureInfo.InvariantCulture).ToUpper();
			}
			string stringValue = boxedValue as string;
			if (stringValue == null)
			{
				return "\"" + EssbaseDataAccessor.EscapeQuotes(boxedValue.ToString()) + "\"";
			}
			if (stringValue.Length > 0)
			{
				// Strings starting with "@", or with a case-insensitive "MAXL:" prefix that is
				// removed, are inserted raw, e.g. "maxl:x" gives x; all other strings and the text
				// of other objects are double-quoted and escaped.
				if (stringValue[0] == '@')
				{
					return stringValue;
				}
				if (stringValue.StartsWith("MAXL:", StringComparison.OrdinalIgnoreCase))
				{
					return stringValue.Substring("MAXL:".Length);
				}
			}
			return "\"" + EssbaseDataAccessor.EscapeQuotes(stringValue) + "\"";
		}

		public override List<Dictionary<string, string>> GetExecutableScripts(Connection Conn)
		{
			List<Dictionary<string, string>> result;
			// Served from the user cache for the executable-script schema when the policy allows;
			// otherwise retrieved from the server and cached keyed on XL3_UNIQUE_NAME.
			PolicyItem cachePolicy = base.GetCachePolicy(Conn, Properties.ExecutableScript.SchemaGuid);
			if (!this._UserCache.TryGetValues(Conn, Properties.ExecutableScript.SchemaGuid, cachePolicy, out result))
			{
				result = this.RetrieveExecutableScripts(Conn);
				base.TryCacheOlapRowset(Conn, Properties.ExecutableScript.SchemaGuid, "XL3_UNIQUE_NAME", result);
			}
			return result;
		}

		public override List<Dictionary<string, string>> GetExecutableScriptParameters(Connection Conn, string ScriptName)
		{
			// Always an empty list; script values are passed as the instruction's variables.
			return new List<Dictionary<string, string>>();
		}

		private List<Dictionary<string, string>> RetrieveExecutableScripts(Connection Conn)
		{
			List<Dictionary<string, string>> scripts = new List<Dictionary<string, string>>();
			// Application-level scripts come first, then the database-level ones for the
			// connection's cube.
			List<Dictionary<string, string>> applicationScripts = this.ExecuteMaxLDisplay(Conn, "display calculation on application " + EssbaseDataAccessor.EscapeApplicationName(EssbaseDataAccessor.GetEssbaseApplication(Conn)), new Func<string, string>(EssbaseDataAccessor.MapCalculationItemNames));
			List<Dictionary<string, string>> databaseScripts = this.ExecuteMaxLDisplay(Conn, "display calculation on database " + EssbaseDataAccessor.EscapeApplicationName(EssbaseDataAccessor.GetEssbaseApplication(Conn)) + "." + EssbaseDataAccessor.EscapeCubeName(EssbaseDataAccessor.GetEssbaseCubeName(Conn)), new Func<string, string>(EssbaseDataAccessor.MapCalculationItemNames));
			scripts.AddRange(applicationScripts);
			scripts.AddRange(databaseScripts);
			foreach (Dictionary<string, string> script in scripts)
			{
				script["SCRIPT_CAPTION"] = script["SCRIPT_NAME"];
				// The unique name joins catalog, cube and script with colons, e.g. "App:Db:Calc1".
				script["XL3_UNIQUE_NAME"] = script["CATALOG_NAME"] + ":" + script["CUBE_NAME"] + ":" + script["SCRIPT_NAME"];
			}
			return scripts;
		}

		private string ExecuteMaxLCommand(Connection Conn, string command)
		{
			XmlNamespaceManager xmlNamespaceManager;
			XmlDocument xmlDocument = EssbaseDataAccessor.LoadDocumentFromResource(EssbaseDataAccessor.PerformResName, out xmlNamespaceManager);
			EssbaseDataAccessor.SetAuth(Conn, xmlDocument, xmlNamespaceManager);
			// The command text goes into the first argument of the perform call; no cube names are
			// set here, unlike the updateData template.
			xmlDocument.DocumentElement.SelectSingleNode("x:Body/ess:perform/ess:arg0", xmlNamespaceManager).InnerText = command;
			return this.CallWebService(Conn, "AdminService", xmlDocument);
		}

		private List<Dictionary<string, string>> ExecuteMaxLDisplay(Connection Conn, string command, Func<string, string> keyMapper)
		{
			string xml = this.ExecuteMaxLCommand(Conn, command);
			return this.MaxLResultToList(xml, keyMapper);
		}

		private List<Dictionary<string, string>> MaxLResultToList(string xml, Func<string, string> keyMapper)
		{
			XmlNamespaceManager nsm;
			XmlDocument xmlDocument = EssbaseDataAccessor.LoadDocument(xml, out nsm);
			// A reply without a performResponse element gives an empty list.
			XmlElement responseElement = xmlDocument.DocumentElement.SelectSingleNode("x:Body/ess:performResponse", nsm) as XmlElement;
			List<Dictionary<string, string>> result = new List<Dictionary<string, string>>();
			if (responseElement != null)
			{
				// The first child row is the header: its cell texts, mapped through keyMapper,
				// become the keys for each later row by column position.
				bool isHeaderRow = true;
				List<string> keys = new List<string>();
				foreach (object rowNode in responseElement.ChildNodes)
				{
					XmlElement rowElement = (XmlElement)rowNode;
					Dictionary<string, string> row = null;
					if (!isHeaderRow)
					{
						row = base.CreateMetadataDictionary();
						result.Add(row);
					}
					int column = 0;
					foreach (object cellNode in rowElement.ChildNodes)
					{
						XmlElement cellElement = (XmlElement)cellNode;
						if (isHeaderRow)
						{
							keys.Add(keyMapper(cellElement.InnerText));
						}
						else
						{
							// Cells marked xsi:nil become null values rather than empty strings.
							row[keys[column]] = (cellElement.HasAttribute("nil", "http://www.w3.org/2001/XMLSchema-instance") ? null : cellElement.InnerText);
						}
						column++;
					}
					isHeaderRow = false;
				}
			}
			return result;
		}

		private static string MapCalculationItemNames(string name)
		{
			// Maps the display headers application, database and calculation to rowset keys; any
			// other header throws NotImplementedException and fails the whole parse.
			if (name == "application")
			{
				return "CATALOG_NAME";
			}
			if (name == "database")
			{
				return "CUBE_NAME";
			}
			if (!(name == "calculation"))
			{
				throw new NotImplementedException();
			}
			return "SCRIPT_NAME";
		}

		/// <summary>
		/// Lazily built alias wrapper, cleared whenever Settings is assigned.
		/// </summary>
		private EssbaseConnectionAliasCollection _aliasWrapper;

		/// <summary>
		/// May be null; the property readers then fall back to default behaviour.
		/// </summary>
		private EssbaseSettings _settings;

		/// <summary>
		/// Lowest-level unique names per connection key, filled on the first member fix-up.
		/// </summary>
		private Dictionary<string, HashSet<string>> _levelIsLowestByConnection;

		/// <summary>
		/// Member property that holds the alias; used for captions, intrinsic properties and alias
		/// search.
		/// </summary>
		private const string MemberAlias = "MEMBER_ALIAS";

		/// <summary>
		/// One client shared by every web-service call of this instance.
		/// </summary>
		private HttpClient _writebackClient = Net.GetHttpClient(true, true);

		/// <summary>
		/// Static, so shared by all instances; set by LoadResNames.
		/// </summary>
		private static string _updateDataResName;

		private static string _performResName;
	}
}
