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
	public class EssbaseDataAccessor : AdomdDataAccessor
	{
		public EssbaseDataAccessor(CultureInfo currentCulture, TalmeVio.Data.AnalysisServices.Xmla.IXmlaProviderFactory factory)
		  : base(currentCulture, factory)
		{
			this._levelIsLowestByConnection = new Dictionary<string, HashSet<string>>();
		}

		public override TalmeVio.Data.Alias.IConnectionAliasCollection Aliases
		{
			get
			{
				if (this.CaptionType != EssbaseSettings.CaptionTypes.Alias)
				{
					return base.Aliases;
				}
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
				this._settings = (value as EssbaseSettings);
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
				bool? flag = ensureHierarchyInUniqueNames;
				return flag.GetValueOrDefault(false);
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
				EssbaseSettings.CaptionTypes? result = captionType;
				return (result != null) ? result.GetValueOrDefault() : EssbaseSettings.CaptionTypes.Caption;
			}
		}

		protected override void AddStandardConnectionProperties(Connection Conn, StringBuilder sb)
		{
			base.AddStandardConnectionProperties(Conn, sb);
			string text = "Provider=Essbase;";
			string essbaseAnalyticServer = EssbaseDataAccessor.GetEssbaseAnalyticServer(Conn);
			if (!essbaseAnalyticServer.IsNullOrEmpty())
			{
				text = text + "Data Source=" + essbaseAnalyticServer + ";";
			}
			DataAccessorBase.TryAddPropToConnectionString(Conn, sb, "DataSourceInfo", text);
		}

		private static string GetEssbaseAnalyticServer(Connection Conn)
		{
			string result;
			// Falls back to the host of the server URL; an unparsable URL leaves the result null.
			if (!Conn.Properties.TryGetValue("XL3_ANALYTIC_SERVER", out result))
			{
				try
				{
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
			// Strips anything up to the first dot, e.g. "App.Db" gives "Db".
			int num = cub.IndexOf('.');
			if (num != -1)
			{
				cub = cub.Substring(num + 1);
			}
			return cub;
		}

		protected override DataSet GetSchemaDataSet(Connection conn, TalmeVio.Data.AnalysisServices.Xmla.IXmlaConnection connection, Guid Schema, object[] Restrictions)
		{
			string empty;
			TalmeVio.Data.AnalysisServices.Xmla.IXmlaRestrictionCollection restrictionCollection;
			if (!this.TryConvertRestrictions(Schema, Restrictions, out empty, out restrictionCollection))
			{
				return base.GetSchemaDataSet(conn, connection, Schema, Restrictions);
			}
			return connection.GetSchemaDataSet(empty, restrictionCollection);
		}

		protected override void FixMetadata(Connection Conn, Guid Schema, List<Dictionary<string, string>> Rowset)
		{
			if (Schema == Schemas.Members)
			{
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
				string hier = this.GetCubeProp(Conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");
				base.FixMetadataList(Conn, Rowset, delegate(Connection c, Dictionary<string, string> m)
				{
					this.FixMeasureMetadata(c, m, hier);
				});
			}
			base.FixMetadata(Conn, Schema, Rowset);
		}

		protected override void FixMetadata(Connection Conn, Guid Schema, Dictionary<string, string> Row)
		{
			if (Schema == Schemas.Members)
			{
				HashSet<string> hashSet = this.GetLowestLevelUniqueNames(Conn);
				this.FixMemberMetadata(Conn, Row, hashSet);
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

		/// <summary>
		/// Lowest-level names are computed once per connection key and cached for the accessor's
		/// lifetime; later level changes on the server are not picked up.
		/// </summary>
		private HashSet<string> GetLowestLevelUniqueNames(Connection conn)
		{
			HashSet<string> hashSet;
			if (!this._levelIsLowestByConnection.TryGetValue(conn.GetConnectionKey(), out hashSet))
			{
				hashSet = this.FindLowestLevels(conn);
				this._levelIsLowestByConnection[conn.GetConnectionKey()] = hashSet;
			}
			return hashSet;
		}

		/// <summary>
		/// Collects, per hierarchy, the unique names of levels whose LEVEL_NUMBER equals the
		/// highest number in that hierarchy. LEVEL_NUMBER must parse as an integer or Convert
		/// throws.
		/// </summary>
		private HashSet<string> FindLowestLevels(Connection conn)
		{
			List<Dictionary<string, string>> levels = this.GetLevels(conn);
			var lowestNoByHier = (from lvl in levels
								  group lvl by lvl["HIERARCHY_UNIQUE_NAME"] into hierGroup
								  select new
								  {
									  hier = hierGroup.Key,
									  lowestno = hierGroup.Max((props) => Convert.ToInt32(props["LEVEL_NUMBER"]))
								  }).ToArray();
			HashSet<string> hashSet = new HashSet<string>();
			foreach (Dictionary<string, string> dictionary in levels)
			{
				string hier = dictionary["HIERARCHY_UNIQUE_NAME"];
				int no = Convert.ToInt32(dictionary["LEVEL_NUMBER"]);
				if (lowestNoByHier.Any((x) => x.hier == hier && x.lowestno == no))
				{
					hashSet.Add(dictionary["LEVEL_UNIQUE_NAME"]);
				}
			}
			return hashSet;
		}

		private void FixMemberMetadata(Connection conn, Dictionary<string, string> row, HashSet<string> lowestLevels)
		{
			// A member reported with zero children is only trusted on the lowest level of its
			// hierarchy; elsewhere it is forced to "1" so it still appears expandable.
			if (row["CHILDREN_CARDINALITY"] == "0" && !lowestLevels.Contains(row["LEVEL_UNIQUE_NAME"]))
			{
				row["CHILDREN_CARDINALITY"] = "1";
			}
			string mem = row["MEMBER_UNIQUE_NAME"];
			string text;
			row.TryGetValue("PARENT_UNIQUE_NAME", out text);
			// A member listed as its own parent is treated as a root, so the parent is cleared
			// both in the row and for the unique-name step below.
			if (text == mem)
			{
				text = null;
				row["PARENT_UNIQUE_NAME"] = null;
			}
			EssbaseSettings.CaptionTypes captionType = this.CaptionType;
			if (captionType != EssbaseSettings.CaptionTypes.UniqueNameAlone)
			{
				if (captionType == EssbaseSettings.CaptionTypes.Caption)
				{
					string text2;
					if (row.TryGetValue("MEMBER_ALIAS", out text2) && !text2.IsNullOrEmpty())
					{
						row["MEMBER_CAPTION"] = text2;
					}
				}
			}
			else
			{
				row["MEMBER_CAPTION"] = EssbaseDataAccessor.GetCaptionFromUniqueName(mem);
			}
			// Runs after the caption is set from the short unique name, so UniqueNameAlone
			// captions never include the hierarchy prefix.
			if (this.EnsureHierarchyInUniqueNames)
			{
				string hier = row["HIERARCHY_UNIQUE_NAME"];
				if (!EssbaseDataAccessor.IsFullUniqueName(mem))
				{
					row["MEMBER_UNIQUE_NAME"] = EssbaseDataAccessor.MakeFullUniqueName(hier, mem);
				}
				if (!text.IsNullOrEmpty() && !EssbaseDataAccessor.IsFullUniqueName(text))
				{
					row["PARENT_UNIQUE_NAME"] = EssbaseDataAccessor.MakeFullUniqueName(hier, text);
				}
			}
		}

		private void FixMeasureMetadata(Connection conn, Dictionary<string, string> row, string hier)
		{
			string text = row["MEASURE_UNIQUE_NAME"];
			if (this.CaptionType == EssbaseSettings.CaptionTypes.UniqueNameAlone)
			{
				row["MEASURE_CAPTION"] = EssbaseDataAccessor.GetCaptionFromUniqueName(text);
			}
			if (this.EnsureHierarchyInUniqueNames && !EssbaseDataAccessor.IsFullUniqueName(text))
			{
				row["MEASURE_UNIQUE_NAME"] = EssbaseDataAccessor.MakeFullUniqueName(hier, text);
			}
		}

		/// <summary>
		/// A name is counted as already qualified when it contains "].[", e.g. "[Year].[Qtr1]"; a
		/// bare "[Qtr1]" is not.
		/// </summary>
		internal static bool IsFullUniqueName(string un)
		{
			return un.Contains("].[");
		}

		/// <summary>
		/// Plain concatenation: "[Year]" and "[Qtr1]" give "[Year].[Qtr1]"; both parts must already
		/// be bracketed.
		/// </summary>
		internal static string MakeFullUniqueName(string hier, string mem)
		{
			return hier + "." + mem;
		}

		/// <summary>
		/// Returns the last bracketed segment with "]]" unescaped. E.g. "[Year].[Qtr1]" gives
		/// "Qtr1", and "[A]]B]" gives "A]B".
		/// </summary>
		internal static string GetCaptionFromUniqueName(string un)
		{
			int num = un.Length;
			// Steps back two characters each pass and repeats while the found ']' is preceded by
			// another ']', so an escaped "]]" inside a name is not taken as a segment end.
			do
			{
				num -= 2;
				num = un.LastIndexOf(']', num);
			}
			while (num > 0 && un[num - 1] == ']');
			if (num != -1)
			{
				int num2 = un.IndexOf('[', num);
				if (num2 != -1)
				{
					un = un.Substring(num2);
				}
			}
			// Input with no brackets, or whose last segment is not fully bracketed, is returned
			// unchanged.
			if (!un.IsNullOrEmpty() && un[0] == '[' && un[un.Length - 1] == ']')
			{
				return un.Substring(1, un.Length - 2).Replace("]]", "]");
			}
			return un;
		}

		protected override void FixCubeMetadata(Connection Conn, Dictionary<string, string> Row)
		{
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
			// Dimension type values are compared as their decimal strings, since schema rows store
			// every column as text.
			string measTypeStr = 2.ToString();
			string text = 3.ToString();
			// Only the first dimension reported with the measures type counts; a hierarchy that
			// claims that type but belongs to another dimension is set to the other type value
			// instead.
			Dictionary<string, string> dictionary = (from d in this.GetDimensions(Conn)
													 where d["DIMENSION_TYPE"] == measTypeStr
													 select d).FirstOrDefault<Dictionary<string, string>>();
			if (dictionary != null)
			{
				if (Row["DIMENSION_UNIQUE_NAME"] == dictionary["DIMENSION_UNIQUE_NAME"])
				{
					Row["DIMENSION_TYPE"] = measTypeStr;
				}
				else if (Row["DIMENSION_TYPE"] == measTypeStr)
				{
					Row["DIMENSION_TYPE"] = text;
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
			return !string.IsNullOrEmpty(Text) && Text[0] == '[' && Text[Text.Length - 1] == ']';
		}

		public override string FixMemberName(string Member, string Dimension)
		{
			// Names starting with '&' are wrapped in double quotes before the shared fixing.
			if (!Member.IsNullOrEmpty() && Member[0] == '&')
			{
				Member = "\"" + Member + "\"";
			}
			return FixMemberNameInternal(Member, Dimension);
		}

		/// <summary>
		/// An already bracketed name is returned as is; otherwise ']' is doubled and the name
		/// bracketed, e.g. "A]B" becomes "[A]]B]". A null name yields "[]".
		/// </summary>
		private static string FixMemberNameWithoutHierarchy(string mem)
		{
			if (!mem.IsNullOrEmpty() && mem[0] == '[')
			{
				return mem;
			}
			return "[" + ((mem != null) ? mem.Replace("]", "]]") : null) + "]";
		}

		/// <summary>
		/// Empty level gives the dimension itself. A bracketed level holding "]." is taken as fully
		/// qualified; otherwise a bare name is bracketed and appended, e.g. "Qtr" gives dim +
		/// ".[Qtr]".
		/// </summary>
		public override string FixLevelName(string lvl, string dim)
		{
			if (string.IsNullOrEmpty(lvl))
			{
				return dim;
			}
			if (lvl[0] == '[')
			{
				if (lvl.Contains("]."))
				{
					return lvl;
				}
				int num;
				// With NumberStyles.None this parses only plain digits; since this branch is
				// reached only when lvl starts with '[', the parse never succeeds for any lvl that
				// gets here.
				if (int.TryParse(lvl, NumberStyles.None, CultureInfo.InvariantCulture, out num))
				{
					return dim + ".Levels(" + num.ToString(CultureInfo.InvariantCulture) + ")";
				}
				return dim + "." + lvl;
			}
			return dim + ".[" + lvl + "]";
		}

		/// <summary>
		/// Cache first, then an already bracketed name is returned without a server lookup, then a
		/// name or alias lookup, and only then the base resolution. Only the lookup result is
		/// cached.
		/// </summary>
		public override string GetMemberUniqueNameFromCaptionOrKey(Connection Conn, string Hierarchy, string CaptionOrKey)
		{
			string text;
			bool flag;
			if (this.TryGetMemberUniqueNameFromCaptionOrKeyFromCache(Conn, Hierarchy, CaptionOrKey, out text, out flag))
			{
				return text;
			}
			if (this.IsMemberUniqueName(CaptionOrKey))
			{
				return CaptionOrKey;
			}
			text = this.GetMemberUniqueNameFromUniqueNameOrDisplayName(Conn, Hierarchy, CaptionOrKey);
			if (text != null)
			{
				this.TryCacheMemberUniqueNameFromCaptionOrKey(Conn, Hierarchy, CaptionOrKey, text);
				return text;
			}
			return base.GetMemberUniqueNameFromCaptionOrKey(Conn, Hierarchy, CaptionOrKey);
		}

		private string GetMemberUniqueNameFromUniqueNameOrDisplayName(Connection Conn, string Hierarchy, string CaptionOrKey)
		{
			string memberUniqueNameFromUniqueName;
			// A leading '[' suggests a unique name, so that lookup is tried first; otherwise
			// display-name matching comes first. Both orders try both lookups.
			if (!CaptionOrKey.IsNullOrEmpty() && CaptionOrKey[0] == '[')
			{
				memberUniqueNameFromUniqueName = this.GetMemberUniqueNameFromUniqueName(Conn, Hierarchy, CaptionOrKey);
				if (memberUniqueNameFromUniqueName != null)
				{
					return memberUniqueNameFromUniqueName;
				}
				memberUniqueNameFromUniqueName = this.GetMemberUniqueNameFromDisplayName(Conn, Hierarchy, CaptionOrKey);
				if (memberUniqueNameFromUniqueName != null)
				{
					return memberUniqueNameFromUniqueName;
				}
			}
			else
			{
				memberUniqueNameFromUniqueName = this.GetMemberUniqueNameFromDisplayName(Conn, Hierarchy, CaptionOrKey);
				if (memberUniqueNameFromUniqueName != null)
				{
					return memberUniqueNameFromUniqueName;
				}
				memberUniqueNameFromUniqueName = this.GetMemberUniqueNameFromUniqueName(Conn, Hierarchy, CaptionOrKey);
				if (memberUniqueNameFromUniqueName != null)
				{
					return memberUniqueNameFromUniqueName;
				}
			}
			return null;
		}

		private string GetMemberUniqueNameFromUniqueName(Connection Conn, string Hierarchy, string CaptionOrKey)
		{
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

		/// <summary>
		/// Tries, in order, the restriction slot after the unique-name slot, then the slot before
		/// it, and finally an exact, case-insensitive alias search. The alias result is used only
		/// when exactly one member matches, so ambiguous aliases resolve to null.
		/// </summary>
		private string GetMemberUniqueNameFromDisplayName(Connection Conn, string Hierarchy, string CaptionOrKey)
		{
			object[] array = new object[]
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
			string memberFromRestrictions = this.GetMemberFromRestrictions(Conn, array);
			if (memberFromRestrictions != null)
			{
				return memberFromRestrictions;
			}
			array = new object[]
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
			memberFromRestrictions = this.GetMemberFromRestrictions(Conn, array);
			if (memberFromRestrictions != null)
			{
				return memberFromRestrictions;
			}
			string[] array2 = new string[]
			{
				"MEMBER_ALIAS"
			};
			MemberSearchParameters MemberParameters = new MemberSearchParameters(CaptionOrKey, SearchStringTypes.Exact, CaseSensitivities.Insensitive);
			foreach (string Property in array2)
			{
				MemberParameters.Property = Property;
				List<Dictionary<string, string>> list = this.SearchMembers(Conn, Hierarchy, MemberParameters, null);
				if (list.Count == 1)
				{
					return list[0]["MEMBER_UNIQUE_NAME"];
				}
			}
			return null;
		}

		private string GetMemberFromRestrictions(Connection Conn, object[] Restrictions)
		{
			// Restrictions are adjusted in place before the row is fetched.
			base.FixRestrictions(Conn, Restrictions);
			Dictionary<string, string> dictionary = base.RetrieveOlapRow(Conn, Schemas.Members, Restrictions);
			if (dictionary != null)
			{
				return dictionary["MEMBER_UNIQUE_NAME"];
			}
			return null;
		}

		protected override List<Dictionary<string, string>> GetMemberChildrenImpl(Connection Conn, string UniqueName, long start, long count)
		{
			return base.GetMemberChildrenImpl(Conn, UniqueName, start, count, null);
		}

		protected override List<Dictionary<string, string>> GetMemberChildrenImpl(Connection Conn, string UniqueName, long start, long count, string[] props)
		{
			Report rep = base.BuildReport(Conn);
			// Calculated members are excluded so only stored children are returned.
			rep.Axes.ForEach(delegate(Axis a)
			{
				a.ExcludeCalcMembers = true;
			});
			string memberProp = this.GetMemberProp(Conn, UniqueName, "HIERARCHY_UNIQUE_NAME");
			Dimension dimension = rep.FindDimension(memberProp);
			dimension.Move(Axes.Rows);
			Member member = this.InitMember(Conn, UniqueName);
			dimension.MemberSelections.Add(new MemberSelection(member, MemberSelectionType.All, 0));
			// Start and count are narrowed to int; values above int.MaxValue overflow.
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
			// Unless the measures hierarchy is the one being listed, measures are put on columns
			// with an empty set, so the query returns members without cell data.
			if (memberProp != rep.MeasuresHierarchyUniqueName)
			{
				Dimension measuresDimension = rep.MeasuresDimension;
				measuresDimension.Move(Axes.Columns);
				measuresDimension.MdxOverrideMethod = MdxOverrideMethods.WholeDimension;
				measuresDimension.MdxOverride = "{ }";
			}
			MemberInfoReader memberInfoReader = new MemberInfoReader();
			base.ExecuteQueryReader(rep, memberInfoReader);
			return base.MembersToList(Conn, memberInfoReader);
		}

		public override object ExecuteNonQuery(Connection Conn, CustomInstruction Instruction)
		{
			ExecutableScriptInstruction executableScriptInstruction = Instruction as ExecutableScriptInstruction;
			if (executableScriptInstruction != null)
			{
				return this.ExecuteNonQuery(Conn, executableScriptInstruction);
			}
			return base.ExecuteNonQuery(Conn, Instruction);
		}

		private HashSet<string> GetDrilledMembers(Report rep)
		{
			HashSet<string> hashSet = new HashSet<string>();
			// A report with its own MDX override gets no drill tracking, because drilled members
			// come from the dimension selections.
			if (!rep.MdxOverride.IsNullOrEmpty())
			{
				return hashSet;
			}
			foreach (Axes axOrd in Axis.QueryAxes)
			{
				Axis axis = rep.Axes[axOrd];
				if (axis.UsingDimensionSelections)
				{
					foreach (Dimension dim in axis.Dimensions)
					{
						foreach (DrilledMember drilledMember in dim.GetDistinctDrilledMembers(rep.DrillMode))
						{
							hashSet.Add(drilledMember.UniqueName);
						}
					}
				}
			}
			return hashSet;
		}

		public override void ExecuteQueryReader(Report Report, QueryReaderHandler Handler)
		{
			HashSet<string> drilledMembers = this.GetDrilledMembers(Report);
			bool flag = Report.CellProperties.Contains("UPDATEABLE");
			// Non-short-circuit '|' is used, but both operands are plain values, so the result is
			// the same as '||'.
			if (drilledMembers.Count > 0 | flag)
			{
				Handler = new EssbaseDrilldownReaderHandler(Handler, drilledMembers, flag);
			}
			base.ExecuteQueryReader(Report, Handler);
		}

		protected override QueryReaderHandler CreateQueryReaderHandler(Connection Conn, QueryReaderHandler Handler)
		{
			QueryReaderHandler queryReaderHandler = Handler;
			// The extra handler is added only when result unique names or captions need rewriting
			// to match the metadata fixes.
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
			return new List<string>
			{
				"MEMBER_NAME",
				"MEMBER_ALIAS"
			};
		}

		private static string UpdateDataResName
		{
			get
			{
				// Resource names are found by suffix on first use and kept in statics; if a
				// template is absent its name stays null and the search repeats on each access.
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
			foreach (string text in typeof(EssbaseDataAccessor).Assembly.GetManifestResourceNames())
			{
				if (text.EndsWith("EssbaseUpdateDataTemplate.xml"))
				{
					EssbaseDataAccessor._updateDataResName = text;
				}
				else if (text.EndsWith("EssbasePerformTemplate.xml"))
				{
					EssbaseDataAccessor._performResName = text;
				}
			}
		}

		private static string GetResourceTextFile(string filename)
		{
			string result = string.Empty;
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
			nsm = new XmlNamespaceManager(xmlDocument.NameTable);
			nsm.AddNamespace("x", "http://schemas.xmlsoap.org/soap/envelope/");
			nsm.AddNamespace("ess", "http://essbase.webservices.oracle");
			nsm.AddNamespace("oractx", "http://context.webservices.epm.oracle/");
			return xmlDocument;
		}

		private static void SetAuth(Connection Conn, XmlDocument doc, XmlNamespaceManager nsm)
		{
			// The header template is expected to hold the user ID as its first child and the
			// password as its second; both are filled only when the connection requires a
			// password.
			if (Conn.RequiresPassword.Value)
			{
				XmlNode xmlNode = doc.DocumentElement.SelectSingleNode("x:Header/oractx:Parameters", nsm);
				xmlNode.ChildNodes[0].InnerText = Conn.UserID;
				xmlNode.ChildNodes[1].InnerText = Conn.Password;
			}
		}

		private static void SetCube(Connection Conn, XmlDocument doc, XmlNamespaceManager nsm)
		{
			XmlNodeList xmlNodeList = doc.DocumentElement.SelectNodes("x:Body/ess:updateData/ess:arg0/urid", nsm);
			string[] array = new string[]
			{
				EssbaseDataAccessor.GetEssbaseAnalyticServer(Conn),
				EssbaseDataAccessor.GetEssbaseApplication(Conn),
				EssbaseDataAccessor.GetEssbaseCubeName(Conn)
			};
			// The first three urid nodes receive server, application and cube in that order; the
			// template must contain at least three.
			for (int i = 0; i < array.Length; i++)
			{
				xmlNodeList[i].Attributes["name"].Value = array[i];
			}
		}

		public override string ExecuteWriteback(Connection Conn, IEnumerable<ValueTuple> Instructions, WritebackOptions options)
		{
			foreach (ValueTuple valueTuple in Instructions)
			{
				string[] Member = (from mem in valueTuple.Tuple
								   select this.GetMemberProp(Conn, mem, "MEMBER_UNIQUE_NAME")).ToArray<string>();
				XmlNamespaceManager xmlNamespaceManager;
				XmlDocument doc = EssbaseDataAccessor.LoadDocumentFromResource(EssbaseDataAccessor.UpdateDataResName, out xmlNamespaceManager);
				EssbaseDataAccessor.SetAuth(Conn, doc, xmlNamespaceManager);
				EssbaseDataAccessor.SetCube(Conn, doc, xmlNamespaceManager);
				XmlElement xmlElement = (XmlElement)doc.DocumentElement.SelectSingleNode("x:Body/ess:updateData/ess:arg2", xmlNamespaceManager);
				// The update grid is always two rows: row 0 holds a blank corner cell then members
				// 1..n-1 as column headers, row 1 holds member 0 as the row header, the new value,
				// then blanks. E.g. a 3-member tuple gives row 0 = [blank, m1, m2] and row 1 =
				// [m0, value, blank].
				int num = 2;
				int num2 = Member.Length;
				xmlElement.SetAttribute("rowCount", num.ToString());
				xmlElement.SetAttribute("columnCount", num2.ToString());
				// Shared cursor into Member; MakeMember advances it, so headers are taken in order
				// m1..m(n-1) on row 0 and m0 is taken last, on row 1.
				int num3 = 0;
				for (int i = 0; i < num; i++)
				{
					XmlElement xmlElement2 = doc.CreateElement("row");
					xmlElement.AppendChild(xmlElement2);
					for (int j = 0; j < num2; j++)
					{
						if (i == 0)
						{
							if (j == 0)
							{
								xmlElement2.AppendChild(this.MakeEmpty(doc));
							}
							else
							{
								xmlElement2.AppendChild(this.MakeMember(doc, Member, ref num3));
							}
						}
						else if (j == 0)
						{
							xmlElement2.AppendChild(this.MakeMember(doc, Member, ref num3));
						}
						else if (j == 1)
						{
							xmlElement2.AppendChild(this.MakeObject(doc, valueTuple.NewValue));
						}
						else
						{
							xmlElement2.AppendChild(this.MakeEmpty(doc));
						}
					}
				}
				this.CallWebService(Conn, "QueryService", doc);
			}
			return "";
		}

		private string CallWebService(Connection Conn, string service, XmlDocument doc)
		{
			// The async call runs on a pool thread and is waited on there, so a captured
			// synchronization context from the caller cannot deadlock the blocking wait.
			Task<string> result = Task.Factory.StartNew<string>(() => this.CallWebServiceAsync(Conn, service, doc).Result);
			result.Wait();
			return result.Result;
		}

		private async Task<string> CallWebServiceAsync(Connection Conn, string service, XmlDocument doc)
		{
			string xml = doc.OuterXml;
			// The service URL is resolved two levels up from the connection's server URL, e.g.
			// ".../aps/SmartView" becomes a sibling path ending
			// "essbase-webservices/<service>?wsdl".
			string url = new Uri(new Uri(Conn.Server.Value), "../../essbase-webservices/" + service + "?wsdl").ToString();

			string responseString;
			using (HttpResponseMessage responseMsg = await this._writebackClient.PostAsync(url, new StringContent(xml, Encoding.UTF8, "text/xml")))
			{
				responseString = await responseMsg.Content.ReadAsStringAsync();
			}
			// Faults are detected by text, not HTTP status, so a fault is raised even when the
			// response status is success.
			if (responseString.Contains("<faultcode>"))
			{
				throw this.GetSoapResponseException(responseString);
			}
			return responseString;
		}

		private XmlElement MakeEmpty(XmlDocument doc)
		{
			XmlElement xmlElement = doc.CreateElement("cells");
			XmlElement xmlElement2 = doc.CreateElement("text");
			XmlElement xmlElement3 = doc.CreateElement("contentType");
			xmlElement3.InnerText = "blank";
			xmlElement.AppendChild(xmlElement2);
			xmlElement.AppendChild(xmlElement3);
			return xmlElement;
		}

		private XmlElement MakeString(XmlDocument doc, string value)
		{
			XmlElement xmlElement = doc.CreateElement("cells");
			XmlElement xmlElement2 = doc.CreateElement("text");
			XmlElement xmlElement3 = doc.CreateElement("contentType");
			xmlElement2.InnerText = value;
			xmlElement3.InnerText = "string";
			xmlElement.AppendChild(xmlElement2);
			xmlElement.AppendChild(xmlElement3);
			return xmlElement;
		}

		private XmlElement MakeMember(XmlDocument doc, string[] mems, ref int memIdx)
		{
			XmlElement xmlElement = doc.CreateElement("cells");
			XmlElement xmlElement2 = doc.CreateElement("member");
			XmlElement xmlElement3 = doc.CreateElement("contentType");
			xmlElement2.InnerText = mems[memIdx];
			xmlElement3.InnerText = "member";
			xmlElement.AppendChild(xmlElement2);
			xmlElement.AppendChild(xmlElement3);
			memIdx++;
			return xmlElement;
		}

		private XmlElement MakeNumber(XmlDocument doc, double value)
		{
			XmlElement xmlElement = doc.CreateElement("cells");
			XmlElement xmlElement2 = doc.CreateElement("data");
			XmlElement xmlElement3 = doc.CreateElement("contentType");
			xmlElement2.InnerText = value.ToString(CultureInfo.InvariantCulture);
			xmlElement3.InnerText = "double";
			xmlElement.AppendChild(xmlElement2);
			xmlElement.AppendChild(xmlElement3);
			return xmlElement;
		}

		private XmlElement MakeObject(XmlDocument doc, object value)
		{
			// Only double, string and null can be written; any other type, including int or
			// decimal, throws.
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

		/// <summary>
		/// Joins fault code, fault string and each server message on separate lines; if none is
		/// present a generic message is used.
		/// </summary>
		private Exception GetSoapResponseException(string responseText)
		{
			XmlDocument xmlDocument = new XmlDocument();
			xmlDocument.LoadXml(responseText);
			XmlNamespaceManager xmlNamespaceManager = new XmlNamespaceManager(xmlDocument.NameTable);
			xmlNamespaceManager.AddNamespace("env", "http://schemas.xmlsoap.org/soap/envelope/");
			xmlNamespaceManager.AddNamespace("ora", "http://essbase.webservices.oracle");
			string text = null;
			XmlNode xmlNode = xmlDocument.DocumentElement.SelectSingleNode("env:Body/env:Fault/faultcode", xmlNamespaceManager);
			if (xmlNode != null)
			{
				text = text + xmlNode.InnerText + Environment.NewLine;
			}
			XmlNode xmlNode2 = xmlDocument.DocumentElement.SelectSingleNode("env:Body/env:Fault/faultstring", xmlNamespaceManager);
			if (xmlNode2 != null)
			{
				text = text + xmlNode2.InnerText + Environment.NewLine;
			}
			foreach (object obj in xmlDocument.DocumentElement.SelectNodes("env:Body/env:Fault/detail/ora:EssWSException/Message", xmlNamespaceManager))
			{
				XmlNode node = (XmlNode)obj;
				text = text + ((node != null) ? node.InnerText : null) + Environment.NewLine;
			}
			if (text.IsNullOrEmpty())
			{
				text = "An unknown error occured.";
			}
			return new Exception(text);
		}

		private int ExecuteNonQuery(Connection Conn, ExecutableScriptInstruction Instruction)
		{
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.Append("execute calculation ");
			// Builds e.g. execute calculation 'App'.'Db'.'Script'; without a cube in the
			// instruction the script is qualified by application only and run on the connection's
			// cube.
			stringBuilder.Append(EssbaseDataAccessor.EscapeApplicationName(EssbaseDataAccessor.GetEssbaseApplication(Instruction.Database)) + ".");
			if (!Instruction.Cube.IsNullOrEmpty())
			{
				stringBuilder.Append(EssbaseDataAccessor.EscapeCubeName(EssbaseDataAccessor.GetEssbaseCubeName(Instruction.Cube)) + ".");
			}
			stringBuilder.Append(EssbaseDataAccessor.EscapeScriptName(Instruction.ScriptName));
			if (Instruction.Cube.IsNullOrEmpty())
			{
				stringBuilder.Append(" on database " + EssbaseDataAccessor.EscapeCubeName(EssbaseDataAccessor.GetEssbaseCubeName(Conn)));
			}
			if (Instruction.Variables.Count > 0)
			{
				// Runtime variables are listed as name=value; pairs inside one single-quoted
				// string.
				stringBuilder.Append(" with runtimesubvars '");
				foreach (KeyValuePair<string, TalmeVio.IVariable> keyValuePair in Instruction.Variables)
				{
					stringBuilder.Append(EssbaseDataAccessor.EscapeQuotes(keyValuePair.Key) + "=" + EssbaseDataAccessor.EscapeVariable(keyValuePair.Value.UnderlyingValue) + ";");
				}
				stringBuilder.Append("'");
			}
			stringBuilder.Append(";");
			this.ExecuteMaxLCommand(Conn, stringBuilder.ToString());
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
			// Backslash is escaped first so the backslashes added for quotes are not doubled
			// again.
			return str.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\"", "\\\"");
		}

		private static string EscapeVariable(object boxedValue)
		{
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
				// Booleans are written as TRUE or FALSE.
				return ((bool)boxedValue).ToString(CultureInfo.InvariantCulture).ToUpper();
			}
			string text = boxedValue as string;
			if (text == null)
			{
				return "\"" + EssbaseDataAccessor.EscapeQuotes(boxedValue.ToString()) + "\"";
			}
			// Values starting with '@' and values prefixed "MAXL:" (prefix stripped, any case) are
			// inserted unquoted and unescaped; other strings are quoted and escaped.
			if (text.Length > 0)
			{
				if (text[0] == '@')
				{
					return text;
				}
				if (text.StartsWith("MAXL:", StringComparison.OrdinalIgnoreCase))
				{
					return text.Substring("MAXL:".Length);
				}
			}
			return "\"" + EssbaseDataAccessor.EscapeQuotes(text) + "\"";
		}

		public override List<Dictionary<string, string>> GetExecutableScripts(Connection Conn)
		{
			List<Dictionary<string, string>> result;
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
			return new List<Dictionary<string, string>>();
		}

		private List<Dictionary<string, string>> RetrieveExecutableScripts(Connection Conn)
		{
			List<Dictionary<string, string>> list = new List<Dictionary<string, string>>();
			List<Dictionary<string, string>> collection = this.ExecuteMaxLDisplay(Conn, "display calculation on application " + EssbaseDataAccessor.EscapeApplicationName(EssbaseDataAccessor.GetEssbaseApplication(Conn)), new Func<string, string>(EssbaseDataAccessor.MapCalculationItemNames));
			List<Dictionary<string, string>> collection2 = this.ExecuteMaxLDisplay(Conn, "display calculation on database " + EssbaseDataAccessor.EscapeApplicationName(EssbaseDataAccessor.GetEssbaseApplication(Conn)) + "." + EssbaseDataAccessor.EscapeCubeName(EssbaseDataAccessor.GetEssbaseCubeName(Conn)), new Func<string, string>(EssbaseDataAccessor.MapCalculationItemNames));
			list.AddRange(collection);
			list.AddRange(collection2);
			foreach (Dictionary<string, string> dictionary in list)
			{
				dictionary["SCRIPT_CAPTION"] = dictionary["SCRIPT_NAME"];
				// The unique name is application:database:script; application-level scripts may
				// carry an empty or null database part.
				dictionary["XL3_UNIQUE_NAME"] = dictionary["CATALOG_NAME"] + ":" + dictionary["CUBE_NAME"] + ":" + dictionary["SCRIPT_NAME"];
			}
			return list;
		}

		private string ExecuteMaxLCommand(Connection Conn, string command)
		{
			XmlNamespaceManager xmlNamespaceManager;
			XmlDocument xmlDocument = EssbaseDataAccessor.LoadDocumentFromResource(EssbaseDataAccessor.PerformResName, out xmlNamespaceManager);
			EssbaseDataAccessor.SetAuth(Conn, xmlDocument, xmlNamespaceManager);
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
			XmlElement xmlElement = xmlDocument.DocumentElement.SelectSingleNode("x:Body/ess:performResponse", nsm) as XmlElement;
			List<Dictionary<string, string>> result = new List<Dictionary<string, string>>();
			if (xmlElement != null)
			{
				// The first child element of the response is the header row; its cell texts,
				// mapped through keyMapper, become the column keys for every later row.
				bool flag = true;
				List<string> list = new List<string>();
				foreach (object obj in xmlElement.ChildNodes)
				{
					XmlElement xmlElement2 = (XmlElement)obj;
					Dictionary<string, string> dictionary = null;
					if (!flag)
					{
						dictionary = base.CreateMetadataDictionary();
						result.Add(dictionary);
					}
					int num = 0;
					foreach (object obj2 in xmlElement2.ChildNodes)
					{
						XmlElement xmlElement3 = (XmlElement)obj2;
						if (flag)
						{
							list.Add(keyMapper(xmlElement3.InnerText));
						}
						else
						{
							// Cells marked xsi:nil become null rather than an empty string. A data
							// row with more cells than the header throws.
							dictionary[list[num]] = (xmlElement3.HasAttribute("nil", "http://www.w3.org/2001/XMLSchema-instance") ? null : xmlElement3.InnerText);
						}
						num++;
					}
					flag = false;
				}
			}
			return result;
		}

		private static string MapCalculationItemNames(string name)
		{
			if (name == "application")
			{
				return "CATALOG_NAME";
			}
			if (name == "database")
			{
				return "CUBE_NAME";
			}
			// Only application, database and calculation columns are expected; any other header
			// name throws.
			if (!(name == "calculation"))
			{
				throw new NotImplementedException();
			}
			return "SCRIPT_NAME";
		}

		private EssbaseConnectionAliasCollection _aliasWrapper;

		private EssbaseSettings _settings;

		private Dictionary<string, HashSet<string>> _levelIsLowestByConnection;

		private const string MemberAlias = "MEMBER_ALIAS";

		private HttpClient _writebackClient = Net.GetHttpClient(true, true);

		private static string _updateDataResName;

		private static string _performResName;
	}
}
