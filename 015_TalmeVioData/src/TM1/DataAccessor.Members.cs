namespace TalmeVio.Data.TM1
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.Linq;
	using System.Net.Http;
	using System.Net.Http.Headers;
	using System.Security.Cryptography;
	using System.Security.Principal;
	using System.Text.RegularExpressions;

	using Collections;

	using Connection = TalmeVio.Data.Connection;

	using Newtonsoft.Json;
	using Newtonsoft.Json.Linq;

	using Serilog;

	using TalmeVio.Data;
	using TalmeVio.Data.AnalysisServices;
	using TalmeVio.Data.Access;
	using TalmeVio.Data.ReportDefinition;
	using TalmeVio.Resources;

using LumenWorks.Framework.IO.Csv;

	public partial class DataAccessor : HttpJsonDataAccessorBase, ICubeDefinitionChangeDataAccessor
	{
		/// <summary>
		/// Builds a row for an Element under a known parent Member. The level columns come from
		/// levels indexed by the element's Level value, so levels must have an entry at that index.
		/// MEMBER_TYPE is always Regular on this path.
		/// </summary>
		private Dictionary<string, string> CreateParentMember(Connection conn, Member parentMem, Element childEl, string hierUN, string dimUN, Dictionary<string, string>[] levels)
		{
			Dictionary<string, string> row = CreateMetadataDictionary();

			var level = levels[childEl.Level.Value];

			row["MEMBER_UNIQUE_NAME"] = childEl.UniqueName;
			row["MEMBER_NAME"] = childEl.Name;
			row["MEMBER_CAPTION"] = GetCaption(conn, childEl);
			row["MEMBER_TYPE"] = Properties.MemberType.FromString("Regular", StringComparison.Ordinal).ToString(CultureInfo.InvariantCulture);
			row["LEVEL_NUMBER"] = level["LEVEL_NUMBER"];
			row["LEVEL_UNIQUE_NAME"] = level["LEVEL_UNIQUE_NAME"];
			row["PARENT_UNIQUE_NAME"] = parentMem.UniqueName;
			row["HIERARCHY_UNIQUE_NAME"] = hierUN;
			row["DIMENSION_UNIQUE_NAME"] = dimUN;
			row["MEMBER_ORDINAL"] = childEl.Index.Value.ToString(CultureInfo.InvariantCulture);
			// For an Element this gives 1000 for Consolidated and 0 otherwise, so XL3_HAS_CHILDREN
			// is true only for consolidated elements.
			int childCardinality = GetChildCardinality(childEl);
			row["CHILDREN_CARDINALITY"] = childCardinality.ToString(CultureInfo.InvariantCulture);
			row["XL3_HAS_CHILDREN"] = BoolToSchemaString(childCardinality > 0);
			row["TM1_MEMBER_LEVELNUMBER"] = childEl.Level.Value.ToString(CultureInfo.InvariantCulture);
			row["TM1_ELEMENT_TYPE"] = childEl.Type;

			// Attributes are copied after the standard columns, so an attribute named like a
			// standard column overwrites that column.
			if (childEl.Attributes != null)
			{
				foreach (var attribute in childEl.Attributes)
				{
					row[attribute.Key] = AttributeValueToString(attribute.Value);
				}
			}

			return row;
		}

		protected override List<Dictionary<string, string>> GetMemberChildrenImpl(Connection Conn, string UniqueName)
		{
			return GetMemberChildrenExec(Conn, UniqueName, null, null);
		}
		protected override List<Dictionary<string, string>> GetMemberChildrenImpl(Connection Conn, string UniqueName, long start, long count)
		{
			return GetMemberChildrenExec(Conn, UniqueName, start, count);
		}
		/// <summary>
		/// The hierarchy name is read from the member's own HIERARCHY_UNIQUE_NAME property so that
		/// GetMembersExec picks the right dimension. Null start and count mean no paging.
		/// </summary>
		private List<Dictionary<string, string>> GetMemberChildrenExec(Connection Conn, string UniqueName, long? start, long? count)
		{
			TalmeVio.Data.ReportDefinition.Member mem = InitMember(Conn, UniqueName);
			MemberSelection sel = new MemberSelection(mem, MemberSelectionType.Children);
			string hierUN = GetMemberProp(Conn, mem.UniqueName, "HIERARCHY_UNIQUE_NAME");

			return GetMembersExec(Conn, sel, hierUN, start, count);
		}

		protected override List<Dictionary<string, string>> GetLevelMembersImpl(Connection Conn, string Hierarchy, int LevelNumber)
		{
			var levels = GetHierLevels(Conn, Hierarchy);
			// If no level carries the requested number, level is null and the indexer on the next
			// line throws.
			var level = levels.FirstOrDefault(l => int.Parse(l["LEVEL_NUMBER"], CultureInfo.InvariantCulture) == LevelNumber);

			return GetLevelMembers(Conn, level["LEVEL_UNIQUE_NAME"]);
		}
		protected override List<Dictionary<string, string>> GetLevelMembersImpl(Connection Conn, string UniqueName)
		{
			return GetLevelMembersExec(Conn, UniqueName, null, null);
		}
		protected override List<Dictionary<string, string>> GetLevelMembersImpl(Connection Conn, string UniqueName, long start, long count)
		{
			return GetLevelMembersExec(Conn, UniqueName, start, count);
		}
		/// <summary>
		/// Counterpart of GetMemberChildrenExec that selects every member of one level, with the
		/// level's hierarchy read from its properties.
		/// </summary>
		private List<Dictionary<string, string>> GetLevelMembersExec(Connection Conn, string UniqueName, long? start, long? count)
		{
			TalmeVio.Data.ReportDefinition.Level lev = InitLevel(Conn, UniqueName);
			MemberSelection sel = new MemberSelection(lev);
			string hierUN = GetLevelProp(Conn, lev.UniqueName, "HIERARCHY_UNIQUE_NAME");

			return GetMembersExec(Conn, sel, hierUN, start, count);
		}

		/// <summary>
		/// A null or empty hierarchy falls back to the first dimension on the rows axis. Paging
		/// maps to a Subset: start 20 and count 10 give Middle with Start 20 and Count 10, while a
		/// null start with count 5 gives Head with Count 5.
		/// </summary>
		private List<Dictionary<string, string>> GetMembersExec(Connection Conn, MemberSelection selection, string hierarchy, long? start, long? count)
		{
			var rep = BuildEmptyReport(Conn);
			var hier = hierarchy.IsNullOrEmpty() ? rep.Axes[Axes.Rows].Dimensions[0]: rep.FindDimension(hierarchy);
			hier.Move(Axes.Columns);
			hier.MemberSelections.Add(selection);

			if (start != null || count != null)
			{
				TalmeVio.Data.ReportDefinition.Subset sub = new TalmeVio.Data.ReportDefinition.Subset();
				if (start == null)
				{
					sub.TakeFrom = TalmeVio.Data.ReportDefinition.Subset.TakeFromPlaces.Head;
				}
				else
				{
					sub.TakeFrom = TalmeVio.Data.ReportDefinition.Subset.TakeFromPlaces.Middle;
					sub.Start = new IntVariable((int)((long)start));
				}
				if (count != null)
				{
					sub.Count = new IntVariable((int)((long)count));
				}
				hier.SetFunctions.Add(sub);
			}

			bool knownHierarchy = hierarchy != null;
			return GetMembersExec(rep, hier, knownHierarchy);
		}

		/// <summary>
		/// Checks whether session calculated members could show up before choosing a query. With a
		/// known hierarchy, any session Member script on the same hierarchy is enough. Otherwise
		/// the selection must be exactly one Member selection whose unique name matches either
		/// cubeless calculated-name form of a session member.
		/// </summary>
		private List<Dictionary<string, string>> GetMembersExec(Report rep, TalmeVio.Data.ReportDefinition.Dimension hier, bool knownHierarchy)
		{
			List<Dictionary<string, string>> members = null;

			var scs = GetSessionConnection(rep.Connection);

			bool calcMemberMightExist = false;
			if (scs.MdxObjectScripts.Count > 0)
			{
				if (knownHierarchy)
				{
					if (scs.MdxObjectScripts.Values.Any(script =>
						script.Type == SessionCalculationType.Member
						&& ((TalmeVio.Data.ReportDefinition.SessionMember)script).HierarchyUniqueName == ((OlapObject)hier).UniqueName
					))
					{
						calcMemberMightExist = true;
					}
				}
				else
				{
					// unknown hierarchy, but still possibly calc members
					// only applies if "all" has been requested
					if (
						hier.MemberSelections.Count == 1
						&& hier.MemberSelections[0].SelectionType == MemberSelectionType.Member
						&& scs.MdxObjectScripts.Values.Any(script =>
							script.Type == SessionCalculationType.Member
							&&
							(
								((TalmeVio.Data.ReportDefinition.SessionMember)script).GetCubelessCalculatedUniqueName() == hier.MemberSelections[0].Item.UniqueName ||
								GetCubelessCalculatedUniqueName((TalmeVio.Data.ReportDefinition.SessionMember)script) == hier.MemberSelections[0].Item.UniqueName
							)
						)
					)
					{
						calcMemberMightExist = true;
					}
				}
			}

			// do a NON_EMPTY attempt first to include calcmembers
			if (calcMemberMightExist)
			{
				// Any failure is swallowed on purpose. members stays null and the plain query below
				// runs instead, so a calculated-member attempt never fails the whole lookup.
				try
				{
					// The flag is set before the report-based query and set back to true before
					// the fallback, so each path runs with the setting it needs.
					hier.Dimensions.Axis.ExcludeCalcMembers = false;
					members = GetMembersExec(rep);
				}
				catch
				{
				}
			}

			// members is null either when no calculated member was possible or when the attempt above
			// threw.
			if (members == null)
			{
				hier.Dimensions.Axis.ExcludeCalcMembers = true;
				members = GetMembersExec(rep.Connection, hier);
			}

			// Runs on rows from either path, so alias captions apply whichever query produced
			// them.
			FixMetadata(rep.Connection, Schemas.Members, members);

			return members;
		}

		/// <summary>
		/// For non-empty Members rowsets, when the connection property
		/// XL3_USE_CUBE_ALIAS_AS_CAPTION is true, reads TM1_DEFAULT_ALIAS from the first row's
		/// hierarchy and copies each row's value for that attribute into MEMBER_CAPTION. Only the
		/// first row's hierarchy is consulted. Rows that lack the attribute or hold null keep their
		/// caption. The base class runs afterwards in every case.
		/// </summary>
		protected override void FixMetadata(Connection Conn, Guid Schema, List<Dictionary<string, string>> Rowset)
		{
			// apply cube member caption
			if (Schema == Schemas.Members && Rowset.Count > 0)
			{
				string temp;
				if (Conn.Properties.TryGetValue("XL3_USE_CUBE_ALIAS_AS_CAPTION", out temp) && SchemaStringToBool(temp))
				{
					string hierUN = Rowset[0]["HIERARCHY_UNIQUE_NAME"];
					string aliasProp = GetHierProp(Conn, hierUN, "TM1_DEFAULT_ALIAS");
					if (aliasProp != null)
					{
						foreach (Dictionary<string, string> row in Rowset)
						{
							if (row.TryGetValue(aliasProp, out temp))
							{
								if (temp != null)
								{
									row["MEMBER_CAPTION"] = temp;
								}
							}
						}
					}
				}
			}

			base.FixMetadata(Conn, Schema, Rowset);
		}

		/// <summary>
		/// Joins the hierarchy name and caption: "[Region].[Region]" with caption "Total" gives
		/// "[Region].[Region].[Total]".
		/// </summary>
		private static string GetCubelessCalculatedUniqueName(TalmeVio.Data.ReportDefinition.SessionMember member)
		{
			return member.HierarchyUniqueName + ".[" + member.CaptionForUniqueName + "]";
		}

		/// <summary>
		/// Mutates the passed report by replacing the columns-axis MDX with an empty set before the
		/// command text is generated. Each tuple member is expanded with element type, parent name,
		/// level name and number, and child count. The MemberListReader collects rows into
		/// handler.members while the stream is read. The server cellset is then deleted; if the
		/// request throws, that deletion is not reached.
		/// </summary>
		private List<Dictionary<string, string>> GetMembersExec(Report rep)
		{
			// Legacy ExecuteMDX implementation. On axis 2 we supply a dummy expression so that it's easier to parse the response.

			rep.Axes[Axes.Columns].MdxOverride = new StringVariable("{ }");
			string mdx = GetCommandText(rep); // << this is important, it handles hierarchynames, etc.

			// Do not replace member unique names in returned dictionary, CB expects them to be real element names

			ExecuteMDXParameters mdxParams = new ExecuteMDXParameters();
			mdxParams.MDX = mdx;

			var config = MakeConfig(HttpMethod.Post, mdxParams, allowRepeat: true, supressLocalization: true, timesOutIfTakingTooLong: false);
			var handler = new CellsetStreamReader.MemberListReader(this, rep.Connection);

			var cellset = JsonRequestStream<CellsetResponse>(
				rep.Connection,
				"ExecuteMDX?" + "$expand=Axes($expand=Hierarchies($select=UniqueName),Tuples($expand=Members" +
				"($expand=Element($select=Type),Parent($select=UniqueName),Level($select=UniqueName,Number), Children/$count)))",
				(JsonTextReader jtr) =>
				{
					var reader = new CellsetStreamReader(this, rep.Connection, jtr, handler);
					return reader.ReadMembersCellsetResponse();
				},
				config
			);

			DeleteCellset(rep.Connection, cellset.ID);

			return handler.members;
		}

		/// <summary>
		/// When the server lists the ExecuteMDXSetExpression action, sends only the dimension's set
		/// expression and reads a single axis. Localization is turned off for hierarchies that are
		/// not localized. Otherwise it builds a fresh report with this dimension on columns and
		/// uses the ExecuteMDX path. In both cases the rows come from the handler, not from the
		/// request's return value.
		/// </summary>
		private List<Dictionary<string, string>> GetMembersExec(Connection Conn, TalmeVio.Data.ReportDefinition.Dimension hier)
		{
			if (GetCapabilities(Conn).SupportsAction("ExecuteMDXSetExpression"))
			{
				// new-style query

				string mdx = GetCommandText(Conn, hier);

				ExecuteMDXParameters mdxParams = new ExecuteMDXParameters();
				mdxParams.MDX = mdx;
				var config = MakeConfig(HttpMethod.Post, mdxParams, allowRepeat: true, supressLocalization: true, timesOutIfTakingTooLong: false);
				if (!IsHierarchyLocalized(Conn, hier.UniqueName))
				{
					config = NoLocalize(config);
				}

				var handler = new CellsetStreamReader.MemberListReader(this, Conn);

				base.JsonRequestStream<CellsetAxisResponse>(
					Conn,
					"ExecuteMDXSetExpression?" +
					"$expand=Hierarchies($select=UniqueName),Tuples($expand=Members" +
					"($expand=Element($select=Type),Parent($select=UniqueName),Level($select=UniqueName,Number), Children/$count))",
					(JsonTextReader jtr) =>
					{
						var reader = new CellsetStreamReader(this, Conn, jtr, handler);
						return reader.ReadMembersCellsetAxisResponse();
					},
					config
				);

				return handler.members;
			}
			else
			{
				// old-style query
				Report rep = new Report();
				rep.Connection = Conn;
				rep.Axes[Axes.Columns].Dimensions.Add(hier);

				return GetMembersExec(rep);
			}
		}

		/// <summary>
		/// Builds a row from a Member returned by a cellset. A null parent gives a null
		/// PARENT_UNIQUE_NAME, and a missing Element gives the type Numeric.
		/// </summary>
		private Dictionary<string, string> CreateMember(Connection conn, Member mem, string hierUN, string dimUN, int hierLevelCount)
		{
			Dictionary<string, string> row = CreateMetadataDictionary();

			row["MEMBER_UNIQUE_NAME"] = mem.UniqueName;
			row["MEMBER_NAME"] = mem.Name;
			row["MEMBER_CAPTION"] = GetCaption(conn, mem);
			row["MEMBER_TYPE"] = Properties.MemberType.FromString(mem.Type, StringComparison.Ordinal).ToString(CultureInfo.InvariantCulture);
			row["LEVEL_NUMBER"] = mem.Level.Number.ToString(CultureInfo.InvariantCulture);
			row["LEVEL_UNIQUE_NAME"] = mem.Level.UniqueName;
			row["PARENT_UNIQUE_NAME"] = (mem.Parent == null ) ? null : mem.Parent.UniqueName;
			row["HIERARCHY_UNIQUE_NAME"] = hierUN;
			row["DIMENSION_UNIQUE_NAME"] = dimUN;
			row["MEMBER_ORDINAL"] = mem.Ordinal.ToString(CultureInfo.InvariantCulture);
			int childCardinality = GetChildCardinality(mem);
			row["CHILDREN_CARDINALITY"] = childCardinality.ToString(CultureInfo.InvariantCulture);

			row["XL3_HAS_CHILDREN"] = BoolToSchemaString(childCardinality > 0);
			// Counts levels from the bottom: with hierLevelCount 4, level number 0 gives 3 and
			// level number 3 gives 0.
			row["TM1_MEMBER_LEVELNUMBER"] = (hierLevelCount - (mem.Level.Number + 1)).ToString(CultureInfo.InvariantCulture);
			row["TM1_ELEMENT_TYPE"] = (mem.Element == null) ? "Numeric": mem.Element.Type;
			row["TM1_MEMBER_WEIGHT"] = mem.Weight.ToString(CultureInfo.InvariantCulture);
			if (mem.Attributes != null)
			{
				foreach (var attribute in mem.Attributes)
				{
					row[attribute.Key] = AttributeValueToString(attribute.Value);
				}
			}

			return row;
		}

		/// <summary>
		/// TM1_PARENT_COUNT is computed on demand by requesting the element with Parents/$count; a
		/// missing count yields "0". Every other property is handled by the base class.
		/// </summary>
		public override string GetMemberProp(Connection Conn, string UniqueName, string Prop)
		{
			if (Prop == "TM1_PARENT_COUNT")
			{
				return GetCustomProp(Conn, Schemas.Members, UniqueName, 8, Prop, (Dictionary<string, string> memProps) =>
				{
					string dim = memProps["MEMBER_UNIQUE_NAME"];
					var eRef = CreateElementReference(Conn, dim);
					string path = eRef.GetReferencePath() + "?" + "$select=Name&$expand=Parents/$count";
					return JsonRequest<Element>(Conn, path).ParentCount.GetValueOrDefault().ToString(CultureInfo.InvariantCulture);
				} );
			}

			return base.GetMemberProp(Conn, UniqueName, Prop);
		}

		/// <summary>
		/// Splits the text at the first \x0001 into hierarchy and alias, e.g. "[H].[H]\x0001North"
		/// gives "[H].[H]" and "North". Without the separator, parts holds one entry and parts[1]
		/// throws.
		/// </summary>
		private Dictionary<string, string> RetrieveMemberFromAlias(Connection conn, string un)
		{
			char[] splitter = { '\x0001' };
			var parts = un.Split(splitter, 2);

			return RetrieveMemberFromAlias(conn, parts[0], parts[1]);
		}

		/// <summary>
		/// Fetches the member that the alias resolves to. The row holds its real unique name, the
		/// alias, and the name of the first attribute whose string value equals the alias. If none
		/// matches, the default pair's null key is stored. Any exception is rethrown wrapped in
		/// MetadataException.
		/// </summary>
		private Dictionary<string, string> RetrieveMemberFromAlias(Connection conn, string hier, string un)
		{
			try
			{
				var dim = GetHierProp(conn, hier, "DIMENSION_UNIQUE_NAME");

				MemberReference eRef = CreateMemberReference(conn, hier, un);

				var mem = JsonRequest<Member>(conn, eRef.GetReferencePath());

				var row = CreateMetadataDictionary();
				row["MEMBER_UNIQUE_NAME"] = mem.UniqueName;
				row["MEMBER_ALIAS"] = un;
				row["ALIAS_NAME"] = mem.Attributes.FirstOrDefault(a => a.Value as string == un).Key;

				return row;
			}
			catch (Exception e)
			{
				throw new MetadataException(e);
			}
		}

		/// <summary>
		/// Requests the edge between parent and child and returns a row with only TM1_EDGE_WEIGHT,
		/// formatted with the invariant culture.
		/// </summary>
		public override Dictionary<string, string> GetEdgeProps(Connection Conn, string HierarchyUniqueName, string ParentName, string ChildName)
		{
			EdgeReference eRef = CreateEdgeReference(Conn, HierarchyUniqueName, ParentName, ChildName);

			string path = eRef.GetReferencePath();

			var res = JsonRequest<EdgeResponse>(Conn, path);

			var row = CreateMetadataDictionary();
			row["TM1_EDGE_WEIGHT"] = res.Weight.ToString(CultureInfo.InvariantCulture);

			return row;
		}

		/// <summary>
		/// Prefers the child count that the server reported for the member. Without it, the count
		/// falls back to the element type, and to 0 when there is no element.
		/// </summary>
		internal static int GetChildCardinality(Member mem)
		{
			int childCard = 0;
			if (mem.ChildCardinality != null)
			{
				childCard = (int)mem.ChildCardinality;
			}
			else if (mem.Element != null)
			{
				childCard = GetChildCardinality(mem.Element);
			}
			return childCard;
		}
		/// <summary>
		/// Returns a fixed 1000 for consolidated elements rather than a count taken from the
		/// element, so only whether the value is above zero reflects the element.
		/// </summary>
		internal static int GetChildCardinality(Element el)
		{
			if (el.Type == "Consolidated")
			{
				return 1000;
			}
			else
			{
				return 0;
			}
		}

		/// <summary>
		/// Strings pass through unchanged, while doubles and longs use CurrentCulture, so 1.5 can
		/// come out as "1,5". Booleans give "True" or "False", and any other type uses its own
		/// ToString.
		/// </summary>
		private string AttributeValueToString(object val)
		{
			if (val == null)
			{
				return null;
			}
			if (val is string)
			{
				return (string) val;
			}
			if (val is double)
			{
				return ((double)val).ToString(CurrentCulture);
			}
			if (val is long)
			{
				return ((long)val).ToString(CurrentCulture);
			}
			if (val is bool)
			{
				return ((bool)val).ToString(CurrentCulture);
			}

			return val.ToString();
		}

		/// <summary>
		/// Starts from the standard tuple member properties plus Attributes/Caption. It then
		/// gathers the member property names and aliases from every axis, removes spaces and drops
		/// duplicates. If any name is still not a legal identifier, it selects the whole Attributes
		/// object instead. Otherwise it appends Attributes/name for each, so "Long Name" and "Code"
		/// add ",Attributes/LongName,Attributes/Code".
		/// </summary>
		private string GetCellsetAxisExpansionQueryString(Connection conn, CellsetPropertyInfo props, ServerCapabilities capabilities)
		{
			string tupQS = "$select=" +
				capabilities.GetEntityProperties("TupleMember",
					TupleMemberStandardProperties.ConcatOne("Attributes/Caption")
				);

			if (props?.Hierarchies != null)
			{
				var propNames = from axProps in props.Hierarchies where axProps != null
								from hierProps in axProps where hierProps?.MemberProperties != null
								from memProp in hierProps.MemberProperties
								select memProp.Name;

				// also get member properties for UN properties
				List<string> aliases = new List<string>();
				foreach (HierarchyPropertyInfo[] axInfo in props.Hierarchies)
				{
					if (axInfo == null)
					{
						continue;
					}
					foreach (HierarchyPropertyInfo hier in axInfo)
					{
						if (hier?.Alias != null)
						{
							aliases.Add(hier.Alias);
						}
					}
				}
				propNames = propNames.Concat(aliases);

				// ToList evaluates the query once, so the Any check and the loop below see the
				// same list.
				propNames = propNames.Select(p => EscapeAttributeNameForQueryString(p)).Distinct().ToList();
				if (propNames.Any(p => !IsLegalAttributeNameForQueryString(p)))
				{
					tupQS = "$select=" +
							capabilities.GetEntityProperties("TupleMember",
								TupleMemberStandardProperties.ConcatOne("Attributes")
							);
				}
				else
				{
					// add everything that isn't one of our standard properties
					foreach (string prop in propNames)
					{
						// These three names are filled from standard tuple fields, so they are not
						// requested as attributes.
						if (prop != "PARENT_UNIQUE_NAME" && prop != "LEVEL_NUMBER" && prop != "LEVEL_UNIQUE_NAME")
						{
							tupQS += ",Attributes/" + prop;
						}
					}
				}
			}

			return "?$expand=" 
				+ "Axes("
				+ "$expand="
				+ "Hierarchies($select=UniqueName),"
				+ "Tuples($expand=Members(" + tupQS + ";$expand=Element($select=Type),Parent($select=UniqueName),Level($select=UniqueName,Number))))";
		}

		/// <summary>
		/// The first character must be a letter, letter-number or underscore. The rest may be
		/// letters, letter-numbers, decimal digits, combining marks, connector punctuation or
		/// format characters, so an empty string or "Sales-Region" fails.
		/// </summary>
		private static bool IsLegalAttributeNameForQueryString(string str)
		{
			var reg = new Regex(@"^[\p{L}\p{Nl}_][\p{L}\p{Nl}\p{Nd}\p{Mn}\p{Mc}\p{Pc}\p{Cf}]{0,}$");
			return reg.IsMatch(str);
		}
		/// <summary>
		/// Only spaces are removed; any other character stays and is judged by
		/// IsLegalAttributeNameForQueryString.
		/// </summary>
		private static string EscapeAttributeNameForQueryString(string str)
		{
			return str.Replace(" ", "");
		}

		/// <summary>
		/// With no handler it returns null, so "ExecuteMDX" + null stays "ExecuteMDX". Handlers
		/// that read axes get an axis expansion plus an optional cell part. All other handlers get
		/// the cells-only expansion.
		/// </summary>
		private string GetCellsetExpansionString(QueryReaderHandler handler, Connection conn, CellsetPropertyInfo props = null)
		{
			if (handler == null)
			{
				return null;
			}
			else if (handler.ReadAxes || handler.ReadAxesInfo)
			{
				ServerCapabilities capabilities = GetCapabilities(conn);

				string cellQS;
				if (props == null || props.CellProperties.Length == 0)
				{
					// Without requested cell properties, cells are expanded with the default query
					// only when the handler reads cell data. A null here leaves just the axis
					// part.
					cellQS = handler.ReadCellData ? CellsetCellDefaultQueryString : null;
				}
				else
				{
					// Maps schema cell property names to server names and drops unknown ones, so
					// VALUE, FORMAT_STRING and CELL_ORDINAL give
					// ",Cells($select=Value,FormatString)".
					cellQS = ",Cells($select=";
					string cellSep = "";
					foreach (string cellProp in props.CellProperties)
					{
						string olapPropName = null;
						switch (cellProp)
						{
							case "VALUE":
								olapPropName = "Value";
								break;
							case "FORMAT_STRING":
								olapPropName = "FormatString";
								break;
							case "UPDATEABLE":
								olapPropName = "Updateable";
								break;
							case "HASPICKLIST":
								olapPropName = "HasPicklist";
								break;
							case "HASDRILLTHROUGH":
								olapPropName = "HasDrillthrough";
								break;
							case "HASDATACOMMENTS":
								olapPropName = "Annotated";
								break;
						}
						if (olapPropName != null)
						{
							cellQS += cellSep + olapPropName;
							cellSep = ",";
						}
					}

					cellQS += ")";
				}

				string axisQS = GetCellsetAxisExpansionQueryString(conn, props, capabilities);

				return axisQS + cellQS;
			}
			else
			{
				return CellsetCellsOnlyExpansionQueryString;
			}
		}

		/// <summary>
		/// Logs the MDX at Information level and times the request at Debug level, then posts it
		/// through RequestCellset.
		/// </summary>
		private CellsetResponse ExecuteMDXCellset(Connection Conn, string path, string mdx, bool deleteCellset)
		{
			var mdxParams = new ExecuteMDXParameters();
			mdxParams.MDX = mdx;
			_logger.Information("Running query {Query}", mdx);
			using (_logger.DebugTimer("Running query"))
			{
				return RequestCellset(Conn, path, HttpMethod.Post, mdxParams, deleteCellset);
			}
		}

		/// <summary>
		/// Turns localization off when the cube is not localized, and deletes the server cellset
		/// after it has been read when deleteCellset is true.
		/// </summary>
		private CellsetResponse RequestCellset(Connection Conn, string path, HttpMethod method, object parameters, bool deleteCellset)
		{
			RequestConfiguration cfg = MakeConfig(method, parameters, allowRepeat: true, supressLocalization: true, timesOutIfTakingTooLong: false);

			if (!IsCubeLocalized(Conn))
			{
				cfg = NoLocalize(cfg);
			}

			var cellset = base.JsonRequest<CellsetResponse>(Conn, path, cfg);

			if (deleteCellset)
			{
				DeleteCellset(Conn, cellset.ID);
			}

			return cellset;
		}

		/// <summary>
		/// The request path is ExecuteMDX followed by the expansion built for this handler. A
		/// selectAxisCount of -1 is passed to the reader unchanged.
		/// </summary>
		private CellsetResponse ExecuteMDXCellsetQueryReader(Connection Conn, string mdx, bool deleteCellset, QueryReaderHandler handler, CellsetPropertyInfo propInfo = null, int selectAxisCount = -1)
		{
			var mdxParams = new ExecuteMDXParameters();
			mdxParams.MDX = mdx;

			string cellsetExpansionString = GetCellsetExpansionString(handler, Conn, propInfo);

			_logger.Information("Running query {Query}", mdx);
			using (_logger.DebugTimer("Running query"))
			{
				return RequestCellsetQueryReader(Conn, "ExecuteMDX" + cellsetExpansionString, HttpMethod.Post, mdxParams, deleteCellset, handler, propInfo, selectAxisCount);
			}
		}

		private CellsetResponse RequestCellsetQueryReader(Connection Conn, string path, HttpMethod method, object parameters, bool deleteCellset, QueryReaderHandler handler, CellsetPropertyInfo propInfo, int selectAxisCount)
		{
			// We're being a little paranoid with this one as it's so tough to test - in Q1 we see if we support DisplayInfo. If not we use DisplayInfoGuessingQueryReaderHandler to
			//		replicate Q2 behaviour
			// The goal here is to remove guesswork and user error by determining behavior based on object model specs

			if (GetCapabilities(Conn).SupportsEntityProperty("TupleMember", "DisplayInfo") == false)
			{
				// Wrapping happens before the reader is built, so every callback this request
				// makes goes through the guessing handler.
				handler = new DisplayInfoGuessingQueryReaderHandler(handler);
			}

			// perform the query
			RequestConfiguration cfg = MakeConfig(method, parameters, allowRepeat: true, supressLocalization: true, timesOutIfTakingTooLong: false);

			if (!IsCubeLocalized(Conn))
			{
				cfg = NoLocalize(cfg);
			}

			// Runs after the localization choice, so any request settings it applies are added on
			// top of the localized or non-localized configuration.
			ConfigureCommandRequest(cfg, Conn);

			var cellset = base.JsonRequestStream<CellsetResponse>(
				Conn,
				path,
				(JsonTextReader jtr) =>
				{
					return new CellsetStreamReader(this, Conn, propInfo, jtr, handler)
					{
						SelectAxisCount = selectAxisCount
					}.ReadCellsetResponse();
				},
				cfg
			);

			// Deletion runs only after the whole stream has been read; an exception while reading
			// skips it.
			if (deleteCellset)
			{
				DeleteCellset(Conn, cellset.ID);
			}

			return cellset;
		}
	}
}
