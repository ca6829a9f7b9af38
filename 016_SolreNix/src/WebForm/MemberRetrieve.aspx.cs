/*
 * Answers tree and search requests from the browser with JSON. It covers hierarchy levels,
 * members, measures, named sets, search results, table columns and table hierarchy members, and
 * the children of a slicer in an open workbook. Page_Load reads the query string and picks one
 * Write method from the mode, search, root and asyncinfo parameters. Each Write method builds its
 * JSON by concatenating strings straight into Response, so callers always finish the outer braces
 * they open. Paging uses the start offset and RetrieveCount, reported as a "more" flag. Slicer
 * context comes from tabid and slicerid, looked up among the session's open workbooks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TalmeVio;
using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Model;
using TalmeVio.View;
using TalmeVio.Web;
using TalmeVio.Web.Auth;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Site;
using TalmeVio.Web.Site.UserControl;
using TalmeVio.Web.Site.WebControls;
using TalmeVio.Web.Mvc.View.DimensionSlicers;
using TalmeVio.View.TabularObjectTree;
using DimensionSlicer = TalmeVio.Web.Mvc.Model.DimensionSlicer;
using MemberNode = TalmeVio.View.TabularObjectTree.MemberNode;
using LevelNode = TalmeVio.View.TabularObjectTree.LevelNode;

namespace SolreNix.WebForm
{


	public class MemberRetrieve : Page
	{
		/// <summary>
		/// Page size shared by every paged query and by every "more" calculation. It is 250 unless
		/// the app setting below provides a value.
		/// </summary>
		private static readonly int RetrieveCount = 250;
		/// <summary>
		/// Runs once, before the class is first used, so a configured MemberRetrieveCount replaces
		/// the default for all later requests.
		/// </summary>
		static MemberRetrieve()
		{
			if (TalmeVio.Web.Core.AppSettings.MemberRetrieveCount != null)
				RetrieveCount = TalmeVio.Web.Core.AppSettings.MemberRetrieveCount.Value;
		}

		/// <summary>
		/// Branch order matters. hierarchysettings wins first, then any search=true request, then
		/// the level and tabularlevel modes. After those, a slicer that wants a query for children,
		/// then the tabular modes, then measures dimensions whose provider lacks multi-level
		/// measures. Last come a rootless request against a slicer's cached members, and otherwise
		/// plain member children.
		/// </summary>
		protected void Page_Load(object sender, EventArgs e)
		{
			try
			{
				// A negative expiry plus no-cache makes the browser fetch again on every expansion
				// instead of reusing an earlier page of members.
				Response.Expires = -10000;
				Response.CacheControl = "no-cache";
				Response.ContentType = "application/json";
			
				string connstr = Request.QueryString["conn"];
				// Deserialised with this page and its stored user passwords. It stays null when
				// the conn parameter is absent or empty.
				TalmeVio.Data.Connection conn = connstr.IsNullOrEmpty() ? null : TalmeVio.Web.Site.Data.DataExtensionMethods.Deserialise(connstr, this, this.UserPasswords);
				string hier = Request.QueryString["hier"];
				string root = Request.QueryString["root"];
				string start = Request.QueryString["start"];
				string mode = Request.QueryString["mode"];
				string maxlevel = Request.QueryString["maxlevel"];
				// A value of -1 means no level limit. int.Parse throws on non-numeric text, which
				// lands in the catch at the end of this method.
				int maxlvl = string.IsNullOrEmpty(maxlevel) ? -1 : int.Parse(maxlevel);	// Note: This is set below via ConfigureSearchFromSlicer() when searching for a member.
				// Zero-based offset into the member list. The client sends it back to fetch the
				// next page after "more" was true.
				int from = string.IsNullOrEmpty(start) ? 0 : Convert.ToInt32(start);

				if (mode == "hierarchysettings")
					this.WriteHierarchySettings(conn, hier);
				else
				{
					// This takes priority over anything to do with connections and hierarchies
					if (Request.QueryString["search"] == "true")
					{
						// Searching a column prefers the slicer's own query or cached nodes. Only
						// without a slicer does it fall back to the table and column named in the
						// query string.
						if (mode == "tabularcolumn")
						{
							WebBook wb; DimensionSlicer slicer;
							if (TryGetSlicer(out wb, out slicer))
								WriteSearchTabularColumnMembers(wb, slicer);
							else
							{
								string table = Request.QueryString["table"];
								string column = Request.QueryString["column"];
								WriteSearchTabularColumnMembers(conn, table, column);
							}
						}
						else if (mode == "tabularmember")
						{
							WebBook wb; DimensionSlicer slicer;
							if (TryGetSlicer(out wb, out slicer))
								WriteSearchTabularColumnMembers(wb, slicer);
							else
								WriteSearchTabularHierarchyMembers(conn);
						}
						else if (mode == "memberadvancedsearch")
							this.WriteAdvancedSearchMembers(conn, hier);
						else
							this.WriteSearchMembers(conn, hier);
					}
					else if (mode == "level")
					{
						// Retrieving level values
						if (root == "source")
							this.WriteLevels(conn, hier);
						else if (Request.QueryString["asyncinfo"] == "IsLevel")
							this.WriteLevelMembers(conn, hier, root, from);
						else
							this.WriteMembers(conn, hier, root, from, maxlvl);
					}
					else if (mode == "tabularlevel")	// For tabular hierarchies
					{
						// A root of "source" asks for the hierarchy's levels themselves, not for
						// members under one of them.
						if (root == "source")
							this.WriteTabularLevels(conn, hier);
						else
						{
							// lvl is required here. int.Parse throws when it is missing, so the
							// request ends in the logging catch.
							int lvl = int.Parse(Request.QueryString["lvl"]);
							if (Request.QueryString["asyncinfo"] == "IsLevel")
								this.WriteTabularLevelMembers(conn, hier, lvl);
							else
								this.WriteTabularLevelMemberChildren(conn, hier, lvl);
						}
					}
					else if (WriteCustomMembers(out var webbook, out var dimslicer_))
					{
						/* Query for members. Some parts of the client UI expect a template (webbook and slicer). */
						/* Anything in the above else if is because it's a level or a tabular table get levels request as opposed to a member get children request */
						WriteSlicerChildren(webbook, dimslicer_, root, from);
					}
					else if (mode == "tabularcolumn")
						this.WriteTabularColumnMembers(conn);
					else if (mode == "tabularmember")
						this.WriteTabularHierarchyMembers(conn, hier);
					else if (DataEngine.GetHierType(conn, hier) == DimensionTypes.Measures && !DataEngine.GetProviderSupportsProp(conn, "MEASURES_MULTI_LEVEL"))
					{
						// Note: If this is a measures dimension, retrieve all members / sets.
						this.WriteMeasures(conn, hier);
					}
					else if ((root == null) && TryGetSlicer(out webbook, out dimslicer_))
						this.WriteSlicerMoreMembers(webbook, dimslicer_, from);
					else
						this.WriteMembers(conn, hier, root, from, maxlvl);
				}
			}
			catch (Exception ex)
			{
				// Errors are logged and not rethrown. Any JSON already written before the failure
				// stays in the response.
				new LoggedException(ex).LogException();
			}
		}

		/// <summary>
		/// Both tabid and slicerid must be present, and new Guid throws on malformed text. Returns
		/// true only when the workbook is open in this session and contains that slicer. Both out
		/// values are null whenever it returns false.
		/// </summary>
		private bool TryGetSlicer(out WebBook webbook, out DimensionSlicer dimslicer)
		{
			string guid = Request.QueryString["tabid"];
			string slicerid = Request.QueryString["slicerid"];
			if (!string.IsNullOrEmpty(guid) && !string.IsNullOrEmpty(slicerid))
			{
				Guid g = new Guid(guid), s = new Guid(slicerid);
				MvcWorkbook mrk;
				if (this.OpenWorkbooks.TryGetValue(g, out mrk))
				{
					// FindDimensionSlicer's result is cast to the Mvc model DimensionSlicer
					// aliased at the top, the type every slicer method here works with.
					dimslicer = (DimensionSlicer)mrk.Book.FindDimensionSlicer(s);
					if (dimslicer != null)
					{
						webbook = mrk.Book;
						return true;
					}
				}
			}

			webbook = null;
			dimslicer = null;
			return false;
		}

		/// <summary>
		/// Writes nothing itself. It only reports whether a slicer exists and asks for its children
		/// to be queried, which sends Page_Load to WriteSlicerChildren.
		/// </summary>
		private bool WriteCustomMembers(out WebBook webbook, out DimensionSlicer dimslicer)
		{
			if (TryGetSlicer(out webbook, out dimslicer) && dimslicer.ShouldRunQueryForChildren)
				return true;

			webbook = null;
			dimslicer = null;
			return false;
		}

		/// <summary>
		/// Builds a measures node with levels hidden and members shown, then writes its whole tree
		/// at once. "more" is therefore always false.
		/// </summary>
		private void WriteMeasures(Connection conn, string hier)
		{
			var options = new OlapNodeOptions(this.LangID);
			options.HierarchiesShowLevels = false;
			options.HierarchiesShowMembers = true;
			MeasuresDimensionNode mdn = new MeasuresDimensionNode(this.DataEngine, conn, (DimensionMetadata)this.DataEngine.GetHierProps(conn, hier), options);
			
			this.Response.Write("{\"more\":false, \"items\":[");
			this.WriteMeasures(mdn);
			this.Response.Write("]}");
		}

		/// <summary>
		/// Recursive. CompleteLoading fills each node's children before they are enumerated, and
		/// every child is written nested in its parent's children array with lvlno 0.
		/// </summary>
		private void WriteMeasures(OlapNode parent)
		{
			parent.CompleteLoading();
			string sep = "";
			foreach (TalmeVio.View.OlapNode node in parent.Nodes)
			{
				this.Response.Write(sep + "{\"text\":" + node.Caption.EscapeString(true) + ", \"id\":" + node.UniqueName.EscapeString(true) + ", \"img\":\"" + node.GetImage() + "\", \"attrs\":{\"lvlno\":0,\"objtype\":\"" + node.GetObjTypeString() + "\"}, \"children\":[");
				this.WriteMeasures(node);
				this.Response.Write("]}");
				sep = ",";
			}
		}

		/// <summary>
		/// Produces {"type":..., "levels":{...}} by embedding WriteLevels' complete object. The
		/// DIMENSION_TYPE lookup throws when the provider does not return that property.
		/// </summary>
		private void WriteHierarchySettings(Connection conn, string hier)
		{
			Dictionary<string, string> hierProps = this.DataEngine.GetHierProps(conn, hier);
			this.Response.Write(("{\"type\":" + hierProps["DIMENSION_TYPE"].EscapeString(true)));
			this.Response.Write(", \"levels\":");
			this.WriteLevels(conn, hier);
			this.Response.Write("}");
		}

		/// <summary>
		/// Levels are sorted numerically by LEVEL_NUMBER. Each one carries asyncinfo IsLevel, so
		/// expanding it comes back through Page_Load to WriteLevelMembers.
		/// </summary>
		private void WriteLevels(Connection conn, string hier)
		{
			var lvls = this.DataEngine.GetHierLevels(conn, hier).OrderBy(lvl => Convert.ToInt32(lvl["LEVEL_NUMBER"]));
			string sep = "";
			this.Response.Write("{\"more\":false, \"items\":[");
			foreach (var lvl in lvls)
			{
				int lvlno = Convert.ToInt32(lvl["LEVEL_NUMBER"]);
				// Only the image index is clamped. A level numbered 15 shows Level12.gif, but its
				// attrs.lvlno is still written as 15.
				lvlno = Math.Min(lvlno, 12); // There are max 12 of those gifs supplied.
				this.Response.Write(sep + "{\"text\":" + lvl["LEVEL_CAPTION"].EscapeString(true)
					+ ", \"id\":" + lvl["LEVEL_UNIQUE_NAME"].EscapeString(true)
					+ ", \"hasChildren\":true, \"img\":\"Level" + lvlno.ToString() + ".gif\", \"attrs\":{\"objtype\":\"" + OlapObjectType.Level.GetObjTypeString() + "\",\"lvlno\":" + int.Parse(lvl["LEVEL_NUMBER"], CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture) + ",\"asyncinfo\":\"IsLevel\"}}");
				sep = ",";
			}
			this.Response.Write("]}");
		}

		private void WriteSearchMembers(Connection conn, string hier)
		{
			// Determine default search requirements from Query String / server.
			string searchFor; SearchStringTypes searchType;
			// Splits the raw search text into the text to match and a match type. An Unknown type
			// falls back to the server's configured default.
			WildcardHelper.GetSearchCriteria(Request.QueryString["searchtext"], out searchFor, out searchType);

			if (searchType == SearchStringTypes.Unknown)
				searchType = TalmeVio.Web.Core.AppSettings.SearchDefaultType;
			var searchParams = new MemberSearchParameters(searchFor, searchType, TalmeVio.Web.Core.AppSettings.SearchDefaultCaseSensitivity);

			// Update additional search parameters.
			var maxlvl = this.ConfigureSearchFromSlicer(conn, searchParams);

			var mems = DataEngine.SearchMembers(conn, hier, searchParams);
			bool isBottomLevel = false;
			Func<Dictionary<string, string>, bool> bottomLevel = null;

			// An empty result is replaced by one placeholder row at level -1. It is marked
			// bottom-level, so the client draws it without an expander.
			if (mems.Count == 0)
			{
				// No members were found.
				isBottomLevel = true;
				mems.Add(new Dictionary<string, string>()
				{
					{ "MEMBER_CAPTION", "No Members Found" },
					{ "MEMBER_UNIQUE_NAME", "xl3nomembersfound" },
					{ "LEVEL_NUMBER", "-1" }
				});
			}
			else if (maxlvl == -1)
				isBottomLevel = DataEngine.GetHierType(conn, hier) == DimensionTypes.Measures;
			else
				bottomLevel = (mem) => int.Parse(mem["LEVEL_NUMBER"]) == maxlvl;

			// With a slicer level limit the leaf test is made per member. For example, with maxlvl
			// 2 only level-2 results lose their expander, while shallower matches stay expandable.
			if (bottomLevel == null)
				this.WriteMembers(mems, isBottomLevel);
			else
				this.WriteMembers(mems, bottomLevel);
		}

		/// <summary>
		/// Set searchParams that match the slicer level restrictions and include members set in slicer's variables (search results only).
		/// </summary>
		/// <returns>The maxlevel parameter to the get children query (if the maxlevel is from the slicer).</returns>
		private int ConfigureSearchFromSlicer(Connection conn, MemberSearchParameters searchParams)
		{
			// Returns -1 unless the slicer restricts levels to a number of 0 or more. Slicer rules
			// are copied into searchParams by DimensionSliceBuilder.ConfigureSearch before the
			// retrieved-member roots are added.
			int maxlvl = -1;
			WebBook webbook; DimensionSlicer dimslicer;
			if (this.TryGetSlicer(out webbook, out dimslicer))
			{
				// Don't search under dimslicer.Variables as they would be selected by default, which is confusing for users and counter to intention.
				// Only use the variables used for selection level or as roots for level restriction.
				new TalmeVio.Web.Mvc.View.DimensionSlicers.DimensionSliceBuilder(dimslicer, this.DataEngine, webbook).ConfigureSearch(searchParams);

				// Also help the search by including any retrieved members in the search (removing the need to run a query twice).
				if (dimslicer.RetrievedMembers != null && dimslicer.RetrievedMembers.Count > 0)
				{
					// Only plain unique names become SearchBelow roots. Anything
					// IsMdxColonMemberOrSet recognises as a colon expression or set is left out.
					var roots = dimslicer.RetrievedMembers.Where(m => !this.DataEngine.IsMdxColonMemberOrSet(conn, m.UniqueName, out var mdx, out var cap, out var isSet)).Select(m => m.UniqueName);
					searchParams.SearchBelow.AddRange(roots);
				}

				if (dimslicer.RestrictLevels)
				{
					if (dimslicer.RestrictLevelNumber > -1)
						maxlvl = dimslicer.RestrictLevelNumber;
				}
			}

			return maxlvl;
		}

		/// <summary>
		/// Every criterion comes from the query string, with searchby and casesensitivity parsed
		/// into enums. Unlike WriteSearchMembers, no server defaults are applied.
		/// </summary>
		private void WriteAdvancedSearchMembers(Connection conn, string hier)
		{
			// Search query / type.
			var searchParams = new MemberSearchParameters(Request.QueryString["searchtext"], TalmeVio.Enum.ParseEnum<SearchStringTypes>(Request.QueryString["searchby"]), TalmeVio.Enum.ParseEnum<CaseSensitivities>(Request.QueryString["casesensitivity"]));
			List<MemberProperty> props = null;
			// Restricting to a level also asks for that level's member properties. They come back
			// as extra columns in each result row.
			if (!string.IsNullOrEmpty(Request.QueryString["level"]))
			{
				// Restrict to level
				searchParams.Level = Request.QueryString["level"];
				var lvlProps = this.DataEngine.GetMemberPropertiesByLevel(conn, searchParams.Level, false, false);
				if (lvlProps.Count > 0)
				{
					props = new List<MemberProperty>();
					foreach (var p in lvlProps) 
						props.Add(new MemberProperty(p["LEVEL_UNIQUE_NAME"], p["PROPERTY_NAME"]));
				}
			}
			if (!string.IsNullOrEmpty(Request.QueryString["property"]))
				searchParams.Property = Request.QueryString["property"];
			else
				searchParams.Property = "MEMBER_CAPTION";	// Default

			// The returned level limit is ignored here. Only the slicer's changes to searchParams
			// matter for advanced search.
			ConfigureSearchFromSlicer(conn, searchParams);

			var mems = this.DataEngine.SearchMembers(conn, hier, searchParams, (props == null) ? null : props.ToArray());


			// No matches write items only, with no columns array.
			if (mems.Count == 0)
				this.Response.Write("{\"items\":[]}");
			else
			{
				// The first member has its props written followed by all member props.
				Dictionary<string, string> first = mems[0];
				// Columns come from the first member's keys, with MEMBER_CAPTION moved to the
				// front. For example, keys MEMBER_UNIQUE_NAME, MEMBER_CAPTION and Color give
				// MEMBER_CAPTION, MEMBER_UNIQUE_NAME, Color.
				List<string> cols = new List<string>(first.Count);
				cols.Add("MEMBER_CAPTION");
				cols.AddRange(first.Keys.Where(key => key != "MEMBER_CAPTION"));

				string msep = "";
				this.Response.Write("{\"columns\":[");
				foreach (var col in cols)
				{
					this.Response.Write(msep + col.EscapeString(true));
					msep = ",";
				}
				msep = "";
				this.Response.Write("],\"items\":[");
				foreach (var mem in mems)
				{
					this.Response.Write(msep + "[");
					string sep = "";
					foreach (var col in cols)
					{
						string val;
						// Rows are written as arrays in column order. A missing or empty value
						// becomes JSON null, and keys that the first member lacked are not written
						// for any row.
						if (mem.TryGetValue(col, out val) && !string.IsNullOrEmpty(val))
							this.Response.Write(sep + val.EscapeString(true));
						else
							this.Response.Write(sep + "null");

						sep = ",";
					}
					this.Response.Write("]");
					msep = ",";
				}
				this.Response.Write("]}");
			}
		}

		/// <summary>
		/// Used to write members of a level retrieved from the datasource.
		/// </summary>
		private void WriteLevelMembers(Connection conn, string hier, string level, int from)
		{
			// The level argument may be a level number or a level unique name. A number fetches
			// that level's members with no paging. A name fetches one page from "from" and then
			// looks up its LEVEL_NUMBER.
			int lvlno;
			List<Dictionary<string, string>> mems;
			if (int.TryParse(level, out lvlno))
				mems = this.DataEngine.GetLevelMembers(conn, hier, lvlno);
			else
			{
				mems = this.DataEngine.GetLevelMembers(conn, level, from, RetrieveCount);
				lvlno = Convert.ToInt32(this.DataEngine.GetLevelProp(conn, level, "LEVEL_NUMBER"));
			}

			var lvls = this.DataEngine.GetHierLevels(conn, hier);
			// The last level index marks leaves. With four levels numbered 0 to 3, members of
			// level 3 are written without an expander.
			var isBottomLevel = lvlno == (lvls.Count - 1);

			this.WriteMembers(mems, isBottomLevel);
		}

		/// <summary>
		/// Used to write members of a level or hierarchy retrieved from the datasource.
		/// </summary>
		private void WriteMembers(Connection conn, string hier, string root, int from, int maxlevel)
		{
			// Serves both the top of a hierarchy (root "source") and the children of one member.
			// Leaf status is decided once for the whole page.
			List<Dictionary<string, string>> mems, sets;
			var hiers = this.DataEngine.GetHierLevels(conn, hier);
			bool isBottomLevel;
			// Top-level members come from the level numbered "0". Named sets are included unless
			// namedsets=false is passed.
			if (root == "source")
			{
				string level = hiers.Find(l => l["LEVEL_NUMBER"] == "0")["LEVEL_UNIQUE_NAME"];
				mems = this.DataEngine.GetLevelMembers(conn, level, from, RetrieveCount);
				sets = Request.QueryString["namedsets"] != "false" ? this.DataEngine.GetNamedSets(conn, hier) : null;
				// Leaves here mean either a single-level hierarchy or a level limit of 0.
				if (maxlevel == -1)
					isBottomLevel = hiers.Count == 1;
				else
					isBottomLevel = maxlevel == 0;
			}
			else
			{
				// Children sit one level below root. This is why the leaf tests below compare
				// root's level with the second-to-last level or with maxlevel minus one.
				mems = this.DataEngine.GetMemberChildren(conn, root, from, RetrieveCount);
				sets = null;
				int lvl = Convert.ToInt32(this.DataEngine.GetMemberProp(conn, root, "LEVEL_NUMBER"));
				// With four levels, a root on level 2 has children on level 3, the last, so 2 == 4
				// - 2 makes them leaves. With maxlevel 3 the test 2 >= 2 gives the same result.
				if (maxlevel == -1)
					isBottomLevel = lvl == (hiers.Count - 2);
				else
					isBottomLevel = lvl >= (maxlevel - 1);// already bottom level if one below is maxlevel
			}

			this.WriteMembers(mems, isBottomLevel, sets);
		}

		private void WriteMembers(List<Dictionary<string, string>> mems, bool IsBottomLevel)
		{
			this.WriteMembers(mems, IsBottomLevel, null);
		}

		private void WriteMembers(List<Dictionary<string, string>> mems, bool IsBottomLevel, List<Dictionary<string, string>> sets)
		{
			// A fixed leaf flag is wrapped as a predicate that ignores its member. All overloads
			// then share WriteMembersAndSets.
			this.WriteMembersAndSets(mems, x => IsBottomLevel, sets);
		}

		private void WriteMembers(List<Dictionary<string, string>> mems, Func<Dictionary<string, string>, bool> IsBottomLevel)
		{
			this.WriteMembersAndSets(mems, IsBottomLevel, null);
		}

		private void WriteMembersAndSets(List<Dictionary<string, string>> mems, Func<Dictionary<string, string>, bool> IsBottomLevel, List<Dictionary<string, string>> sets)
		{
			// A full page is taken to mean more may follow. Exactly 250 rows gives true, and the
			// client then asks again with start=250, even if that next page comes back empty.
			bool more = mems.Count == RetrieveCount;
			string msep = "";
			bool restrictSelectionLevel = false;

			// When the slicer has a SelectionLevel, EnableNodesForLevel marks the members first.
			// IsEnabled then reads that mark per member, and disabled ones get the
			// treeitemdisabled class.
			if (TryGetSlicer(out var webbook, out var dimslicer))
			{
				restrictSelectionLevel = !dimslicer.SelectionLevel.IsNullOrEmpty();
				if (restrictSelectionLevel)
				{
					// Enables or disables member (DimensionSlicers.DimensionSliceBuilder.IsEnabled) members for edit mode trees where members should be disabled.
					// Required to disable the children when SelectionLevel is applied that the parents cannot be selected.
					new DimensionSliceBuilder(dimslicer, this.DataEngine, webbook).EnableNodesForLevel(mems);
				}
			}

			this.Response.Write("{\"more\":" + more.ToString().ToLower() + ", \"items\":[");
			if (mems != null)
			{
				foreach (var mem in mems)
				{
					bool enabled = restrictSelectionLevel ? DimensionSliceBuilder.IsEnabled(mem) : true;
					// A member gets an expander only when the leaf predicate is false and
					// MemberHasChildren does not rule children out.
					this.WriteMember(msep, mem["MEMBER_UNIQUE_NAME"], mem["MEMBER_CAPTION"],
						!(IsBottomLevel(mem) || !this.MemberHasChildren(mem)), int.Parse(mem["LEVEL_NUMBER"], CultureInfo.InvariantCulture), enabled);
					msep = ",";
				}
			}
			// Named sets go after the members as a single folder node. msep supplies the comma
			// only when members were written before it.
			if ((sets != null) && (sets.Count > 0))
			{
				string ssep = "";
				this.Response.Write(msep + "{\"text\":" + "Named sets".EscapeString(true) + ", \"img\":\"Folder.gif\", \"attrs\":{\"objtype\":\"" + OlapObjectType.NamedSetFolder.GetObjTypeString() + "\"}, \"children\":[");
				foreach (var set in sets)
				{
					this.Response.Write(ssep + "{\"text\":" + set["SET_CAPTION"].EscapeString(true) + ", \"id\":" + set["SET_NAME"].EscapeString(true) + ", \"img\":\"Set.png\", \"attrs\":{\"objtype\":\"" + OlapObjectType.NamedSet.GetObjTypeString() + "\"}}");
					ssep = ",";
				}
				this.Response.Write("]}");
				msep = ",";
			}
			this.Response.Write("]}");
		}

		private void WriteMember(string sep, string un, string cap, bool children, int lvlno, bool enabled = true)
		{
			// When enabled is true the concatenated null adds nothing, so no classes key is
			// written.
			this.Response.Write(sep + "{\"text\":" + cap.EscapeString(true) + ", \"id\":" + un.EscapeString(true) + ", \"hasChildren\":" + children.ToString().ToLower() + ", \"attrs\":{\"lvlno\":" + lvlno.ToString(CultureInfo.InvariantCulture) + "}" + (enabled ? null: ", \"classes\":\"treeitemdisabled\"") + "}");
		}

		/// <summary>
		/// A numeric CHILDREN_CARDINALITY decides first, so "0" means no children. Otherwise
		/// XL3_HAS_CHILDREN is used. With neither property present the result is true, leaving the
		/// client to find out on expansion.
		/// </summary>
		private bool MemberHasChildren(Dictionary<string, string> mem)
		{
			string str;
			int val;
			if (mem.TryGetValue("CHILDREN_CARDINALITY", out str) && int.TryParse(str, out val))
				return val != 0;
			return !mem.TryGetValue("XL3_HAS_CHILDREN", out str) || DataEngine.SchemaStringToBool(str);
		}

		private void WriteSlicerChildren(WebBook book, DimensionSlicer dimslicer, string uniqueName, int from)
		{
			// Only Cube, PivotViewSource and TableQuery slicers are handled. Any other source type
			// writes nothing at all.
			if (dimslicer.DataSourceType == DataSourceTypes.Cube || dimslicer.DataSourceType == DataSourceTypes.PivotViewSource)
				this.WriteSlicerChildren_Cube(book, dimslicer, uniqueName, from);
			else if (dimslicer.DataSourceType == DataSourceTypes.TableQuery)
				this.WriteSlicerChildren_TableQuery(book, dimslicer, uniqueName, from);
		}

		private void WriteSlicerMoreMembers(WebBook book, DimensionSlicer dimslicer, int from)
		{
			// Chunk up and return retrieved members or nodes.

			// Retrieved cached
			if (TalmeVio.Web.Site.UserControl.SpreadsheetControls.DimensionSlicerSerialiser.UseRetrievedMembers(dimslicer))
			{
				// Pages through the slicer's cached list without a query. With 600 cached and from
				// 250, 600 > 500 gives more true. From 500 gives false and the last 100 members.
				bool more2 = dimslicer.RetrievedMembers.Count > from + RetrieveCount;
				this.Response.Write("{" + JavaScript.WriteJson("more", more2) + ", \"items\":[");
				IEnumerable<MemberInfo> members2 = dimslicer.RetrievedMembers.Skip(from).Take(RetrieveCount);
				string sep2 = "";
				foreach (var mem in members2)
				{
					this.WriteMember(sep2, mem.UniqueName, mem.Caption, mem.HasChildren, mem.LevelNumber);
					sep2 = ",";
				}
				this.Response.Write("]}");
			}
			else
			{
				// Assume dimslicer.RetrievedNodes is populated
				bool more = dimslicer.RetrievedNodes.Count > from + RetrieveCount;
				this.Response.Write("{" + JavaScript.WriteJson("more", more) + ", \"items\":[");
				IEnumerable<KeyValueTreeNode> members = dimslicer.RetrievedNodes.Skip(from).Take(RetrieveCount);
				string sep = "";
				foreach (var node in members)
				{
					// Cached nodes carry no level, so 0 is written. Their id is the node value's
					// ToString, or null when the value is null.
					this.WriteMember(sep, node.Value?.ToString(), node.Caption, node.HasChildren, 0);
					sep = ",";
				}
				this.Response.Write("]}");
			}
		}

		private void WriteSlicerChildren_Cube(WebBook book, DimensionSlicer dimslicer, string uniqueName, int from)
		{
			// dsb.GetChildren returns every child, and paging is applied afterwards with Skip and
			// Take. When res is false every member is written without an expander.
			var dsb = new DimensionSliceBuilder(dimslicer, this.DataEngine, book);
			var ancestors = this.GetAncestors();
			List<MemberInfo> members = dsb.GetChildren(uniqueName, ancestors, out bool res);

			var more = members.Count > from + RetrieveCount;
			this.Response.Write("{" + JavaScript.WriteJson("more", more) + ", \"items\":[");
			string sep = "";

			// Selection-level marking runs over the full child list before paging, so the page
			// being written is already marked.
			bool restrictSelectionLevel = !dimslicer.SelectionLevel.IsNullOrEmpty();
			if (restrictSelectionLevel)
				dsb.EnableNodesForLevel(members);

			foreach (var mem in members.Skip(from).Take(RetrieveCount))
			{
				bool enabled = restrictSelectionLevel ? DimensionSliceBuilder.IsEnabled(mem) : true;
				this.WriteMember(sep, mem.UniqueName, mem.Caption, res && mem.HasChildren, mem.LevelNumber, enabled);
				sep = ",";
			}
			this.Response.Write("]}");
		}

		/// <summary>
		/// Gets the ancestorN parameters from the query string.
		/// </summary>
		private string[] GetAncestors()
		{
			// Reads ancestor0, ancestor1 and so on until the first missing index. Given ancestor0
			// and ancestor2 but no ancestor1, only ancestor0 is returned.
			var ancestors = new List<string>();
			var i = 0;
			var key = "ancestor" + i.ToString();

			var ancestor = Request.QueryString[key];
			while (ancestor != null)
			{
				ancestors.Add(ancestor);
				i++;
				key = "ancestor" + i.ToString();
				ancestor = Request.QueryString[key];
			}
			return ancestors.ToArray();
		}

		/// <summary>
		/// Used to write the levels of a table hierarchy retrieved from the datasource.
		/// </summary>
		private void WriteTabularLevels(Connection conn, string tableAndHier)
		{
			// hier arrives as "table|hier". Without a bar, parts[1] throws and the request ends in
			// Page_Load's catch.
			var parts = tableAndHier.Split('|');
			string table = parts[0];
			string hier = parts[1];

			// Same shape as WriteLevels, but built from the table hierarchy level fields, with the
			// same clamp to 12 images.
			var lvls = this.DataEngine.GetTableHierarchyLevels(conn, table, hier).OrderBy(lvl => Convert.ToInt32(lvl["XL3_TABLEHIERLVL_NUMBER"]));
			string sep = "";
			this.Response.Write("{\"more\":false, \"items\":[");
			foreach (var lvl in lvls)
			{
				int lvlno = Convert.ToInt32(lvl["XL3_TABLEHIERLVL_NUMBER"]);
				lvlno = Math.Min(lvlno, 12); // There are max 12 of those gifs supplied.
				this.Response.Write(sep + "{\"text\":" + lvl["XL3_TABLEHIERLVL_CAPTION"].EscapeString(true)
					+ ", \"id\":" + lvl["XL3_TABLEHIERLVL_NAME"].EscapeString(true)
					+ ", \"hasChildren\":true, \"img\":\"Level" + lvlno.ToString() + ".gif\", \"attrs\":{\"objtype\":\"" + OlapObjectType.Level.GetObjTypeString() + "\",\"lvlno\":" + int.Parse(lvl["XL3_TABLEHIERLVL_NUMBER"], CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture) + ",\"asyncinfo\":\"IsLevel\"}}");
				sep = ",";
			}
			this.Response.Write("]}");
		}

		/// <summary>
		/// Used to write members of a level retrieved from the datasource.
		/// </summary>
		private void WriteTabularColumnMembers(Connection conn)
		{
			// Reads table and column from the query string and writes the first RetrieveCount
			// members, with no offset.
			string table = Request.QueryString["table"];
			string column = Request.QueryString["column"];

			this.WriteTabularColumnMembers(conn, table, column);
		}

		/// <summary>
		/// Used to write members of a level retrieved from the datasource.
		/// </summary>
		private void WriteTabularLevelMembers(Connection conn, string tableAndHier, int lvlno)
		{
			// First throws when lvlno is not among the hierarchy's levels.
			var parts = tableAndHier.Split('|');
			string table = parts[0];
			string hier = parts[1];

			var lvls = this.DataEngine.GetTableHierarchyLevels(conn, table, hier).OrderBy(lvl => int.Parse(lvl["XL3_TABLEHIERLVL_NUMBER"])).ToList();
			var lvl = lvls.First(l => int.Parse(l["XL3_TABLEHIERLVL_NUMBER"]) == lvlno);

			// Write the top level items
			var node = new LevelNode(lvl);
			// Members can expand unless this is the last level. An empty parent map is passed
			// because a level node has no ancestors.
			this.WriteTabularColumnMembers(conn, node.GetChildren(this.DataEngine, conn), lvl, (lvlno < lvls.Count - 1), new Dictionary<string, object>());
		}

		/// <summary>
		/// Expands one member into its children on the next level. The parent path comes from the
		/// colN/valN parameters, and First throws when lvlno + 1 is not a level.
		/// </summary>
		private void WriteTabularLevelMemberChildren(Connection conn, string tableAndHier, int lvlno)
		{
			var parts = tableAndHier.Split('|');
			string table = parts[0];
			string hier = parts[1];

			var lvls = this.DataEngine.GetTableHierarchyLevels(conn, table, hier).OrderBy(lvl => int.Parse(lvl["XL3_TABLEHIERLVL_NUMBER"])).ToList();
			var lvl = lvls.First(l => int.Parse(l["XL3_TABLEHIERLVL_NUMBER"]) == lvlno);
			int nextlvlno = lvlno + 1;
			var nextlvl = lvls.First(l => int.Parse(l["XL3_TABLEHIERLVL_NUMBER"]) == nextlvlno);

			Dictionary<string, object> parentvals;
			string pexpcol;
			object pexpval;
			int levcount;
			this.GetTabularHierarchyNodeInfo(conn, table, out parentvals, out pexpcol, out pexpval, out levcount);

			var node = new MemberNode(lvl, pexpval, true);
			// The next level's children expand only if that level is not itself the last one.
			this.WriteTabularColumnMembers(conn, node.GetChildren(this.DataEngine, conn, parentvals), nextlvl, (nextlvlno < lvls.Count - 1), parentvals);
		}

		/// <summary>
		/// 	Get children of a hierarchy member node (rather than level node).
		/// </summary>
		private void WriteTabularHierarchyMembers(Connection conn, string tableAndHier)
		{
			var parts = tableAndHier.Split('|');
			string table = parts[0];
			string hier = parts[1];

			// A slicer is optional here. When present, its drill levels narrow which levels the
			// children are taken from.
			var hascontext = TryGetSlicer(out var webbook, out var dimslicer);
			
			Dictionary<string, object> parentvals;
			string pexpcol;
			object pexpval;
			int levcount;
			this.GetTabularHierarchyNodeInfo(conn, table, out parentvals, out pexpcol, out pexpval, out levcount);

			var lvls = this.DataEngine.GetTableHierarchyLevels(conn, table, hier).OrderBy(lvl => int.Parse(lvl["XL3_TABLEHIERLVL_NUMBER"])).ToList();

			// No col0/val0 pair means the hierarchy's root is being expanded. The first page of
			// the first level's column is written, expandable whenever there is a second level.
			if (pexpcol == null)
			{
				var lvl = lvls[0];
				this.WriteTabularColumnMembers(conn, this.DataEngine.GetColumnMembers(conn, table, lvl["XL3_TABLEHIERLVL_COLUMN"], Start: 0, Count: RetrieveCount), lvl, (lvls.Count > 1), new Dictionary<string, object>());
			}
			else
			{
				// The expanding node is found by matching its column, the last col parameter read,
				// against each level's column.
				var node = new MemberNode(lvls.First(l => l["XL3_TABLEHIERLVL_COLUMN"] == pexpcol), pexpval, true);
				IEnumerable<MemberNode> nodes;
				Tuple<string, bool> more;
				if (hascontext)
				{
					// The slicer query's first select column must be a HierarchyColumn. levcount,
					// the number of col/val pairs read, indexes DrillLevels for the start level,
					// so two pairs start at DrillLevels[2]. The end is the last drill level.
					var gethier = (HierarchyColumn)((TabularReport)dimslicer.Query).SelectColumns[0];
					var listart = ((LevelColumn)gethier.DrillLevels[levcount].Column).LevelNumber;
					var lioend = ((LevelColumn)gethier.DrillLevels[gethier.DrillLevels.Count - 1].Column).LevelNumber;

					nodes = node.GetChildren(this.DataEngine, conn, parentvals, listart, lioend);
					more = node.GetChildrenInfo(this.DataEngine, conn, listart, lioend);
				}
				else
				{
					nodes = node.GetChildren(this.DataEngine, conn, parentvals);
					more = node.GetChildrenInfo(this.DataEngine, conn);
				}

				// When GetChildrenInfo returns null, nothing at all is written to the response.
				if (more != null)
				{
					var lvl = this.DataEngine.GetTableHierarchyLevel(conn, table, hier, more.Item1);
					this.WriteTabularColumnMembers(conn, nodes, lvl, more.Item2, parentvals);
				}
			}
		}

		private void GetTabularHierarchyNodeInfo(Connection conn, string table, out Dictionary<string, object> parents, out string expandingNodeColumn, out object expandingNodeValue, out int levelCount)
		{
			// Pairs are read from col0/val0 upward until either half of a pair is missing. Each
			// value is converted to its column's data type using the invariant culture. For
			// example, col0=Region&val0=North&col1=City&val1=Oslo gives parents {Region:North,
			// City:Oslo}, expanding City/Oslo, and levelCount 2.
			parents = new Dictionary<string, object>();

			expandingNodeColumn = null;
			expandingNodeValue = null;
			var dt = (DataTypes)999;
			levelCount = 0;   
			while (Request.QueryString["col" + levelCount.ToString()] != null && Request.QueryString["val" + levelCount.ToString()] != null)
			{
				expandingNodeColumn = Request.QueryString["col" + levelCount.ToString()];
				dt = Properties.Column.GetDataType(this.DataEngine.GetTableColumn(conn, table, expandingNodeColumn));
				expandingNodeValue = DataTypeConversion.ObjectFromString(CultureInfo.InvariantCulture, Request.QueryString["val" + levelCount.ToString()], dt);

				parents[expandingNodeColumn] = expandingNodeValue;
				levelCount++;
			}
		}

		/// <summary>
		/// Results arrive grouped by level. Each id is prefixed with the level's number and
		/// character code 3, so the client can tell which level a match belongs to.
		/// </summary>
		private void WriteSearchTabularHierarchyMembers(Connection conn)
		{
			string table = Request.QueryString["table"];
			string hier = Request.QueryString["hier"];

			string searchFor; SearchStringTypes searchType;
			WildcardHelper.GetSearchCriteria(Request.QueryString["searchtext"], out searchFor, out searchType);
			// When the search text yields no search term, an empty items array is written.
			if (searchFor != null)
			{
				if (searchType == SearchStringTypes.Unknown)
					searchType = SearchStringTypes.Contains;
				string sep = "";
				this.Response.Write("{\"items\":[");
				var mems = this.DataEngine.SearchHierarchyMembers(conn, table, hier, searchFor, searchType, IgnoreCase: true, Count: RetrieveCount);
				foreach (var lvlgrp in mems)
				{
					var lvl = this.DataEngine.GetTableHierarchyLevel(conn, table, hier, lvlgrp.Key);
					var dt = Properties.Column.GetDataType(this.DataEngine.GetTableColumn(conn, table, lvl["XL3_TABLEHIERLVL_COLUMN"]));
					// The prefix is fixed per level group and applied to the value-based id only.
					// Captions are written unchanged.
					string prefix = lvl["XL3_TABLEHIERLVL_NUMBER"] + Convert.ToChar(3).ToString();
					Func<string, string> pre = s => prefix + s;
					this.WriteTabularColumnMembers(lvlgrp.Value, dt, pre, ref sep);
				}
				this.Response.Write("]}");
			}
			else
				this.WriteTabularColumnMembers(Enumerable.Empty<object>(), (DataTypes)999);
		}

		private void WriteSearchTabularColumnMembers(WebBook wb, DimensionSlicer slicer)
		{
			// A tabular slicer searches its query's first select column. Any other slicer searches
			// its cached RetrievedNodes instead.
			var report = slicer.Query as TabularReport;
			if (report != null)
			{
				var column = report.SelectColumns.FirstOrDefault();
				this.WriteSearchTabularColumnMembers(report.Connection, column.TableName, column.ColumnName);
			}
			else
				this.WriteSearchRetrievedNodes(slicer);
		}

		/// <summary>
		/// Searches every cached node at every depth by caption, ignoring case under the current
		/// culture. An Unknown match type becomes Contains.
		/// </summary>
		private void WriteSearchRetrievedNodes(DimensionSlicer slicer)
		{
			string searchFor; SearchStringTypes searchType;
			WildcardHelper.GetSearchCriteria(Request.QueryString["searchtext"], out searchFor, out searchType);
			if (searchType == SearchStringTypes.Unknown)
				searchType = SearchStringTypes.Contains;

			var predicate = WildcardHelper.GetPredicate(searchType);
			var nodes = slicer.RetrievedNodes.AllRecursive(n => n.ChildNodes).Where(n => predicate(n.Caption, searchFor, StringComparison.CurrentCultureIgnoreCase));

			string sep = "";
			bool first = true;
			var dt = (DataTypes)999;
			this.Response.Write("{\"items\":[");
			foreach (var node in nodes)
			{
				// The data type comes from the first non-null value found, and every id is
				// formatted with it, including those written before it was known.
				if (first && node.Value != null)
				{
					dt = ReaderHelper.GetDataType(node.Value.GetType());
					first = false;
				}
				string id = DimensionSlicerVariable.ToString(dt, node.Value);
				this.Response.Write(sep + "{\"id\":" + id.EscapeString(true) + ", \"text\":" + node.Caption.EscapeString(true) + "}");
				sep = ",";
			}
			this.Response.Write("]}");
		}

		private void WriteSearchTabularColumnMembers(Connection conn, string table, string column)
		{
			string searchtext = Request.QueryString["searchtext"];
			// The column's declared data type decides which typed writer formats the matches.
			var dt = Properties.Column.GetDataType(this.DataEngine.GetTableColumnProp(conn, table, column, "XL3_COLUMN_DATATYPE"));
			string searchFor; SearchStringTypes searchType;
			WildcardHelper.GetSearchCriteria(searchtext, out searchFor, out searchType);
			if (searchFor != null)
			{
				if (searchType == SearchStringTypes.Unknown)
					searchType = SearchStringTypes.Contains;
				this.WriteTabularColumnMembers(this.DataEngine.SearchColumnMembers(conn, table, column, searchFor, searchType, IgnoreCase: true, Count: RetrieveCount), dt);
			}
			else
				this.WriteTabularColumnMembers(Enumerable.Empty<object>(), dt);
		}

		private void WriteTabularColumnMembers(Connection conn, string table, string column)
		{
			// Always the first RetrieveCount values from offset 0. This path sends no "more" flag.
			var dt = Properties.Column.GetDataType(this.DataEngine.GetTableColumnProp(conn, table, column, "XL3_COLUMN_DATATYPE"));
			this.WriteTabularColumnMembers(this.DataEngine.GetColumnMembers(conn, table, column, Start: 0, Count: RetrieveCount), dt);
		}

		private void WriteTabularColumnMembers(IEnumerable<object> members, DataTypes dt)
		{
			var dtui = new TalmeVio.View.DataView.DataTypeUIHelper(this.CurrentCulture);

			string sep = "";
			this.Response.Write("{\"items\":[");
			// Cast requires each value to already be exactly the matching CLR type. A boxed value
			// of another type throws InvalidCastException.
			switch (dt)
			{
				case DataTypes.Numeric:
					this.WriteTabularColumnMembers(members.Cast<double>(), dtui.ToUIValue, null, ref sep);
					break;
				case DataTypes.DateTime:
					this.WriteTabularColumnMembers(members.Cast<DateTime>(), dtui.ToUIValue, null, ref sep);
					break;
				case DataTypes.Boolean:
					this.WriteTabularColumnMembers(members.Cast<bool>(), dtui.ToUIValue, null, ref sep);
					break;
				default:
					this.WriteTabularColumnMembers(members.Cast<string>(), dtui.ToUIValue, null, ref sep);
					break;
			}
			this.Response.Write("]}");
		}

		/// <summary>
		/// Writes no braces of its own. Together with the ref separator, this lets several level
		/// groups go into one items array.
		/// </summary>
		private void WriteTabularColumnMembers(IEnumerable<object> members, DataTypes dt, Func<string, string> idConvertor, ref string sep)
		{
			var dtui = new TalmeVio.View.DataView.DataTypeUIHelper(this.CurrentCulture);
			switch (dt)
			{
				case DataTypes.Numeric:
					this.WriteTabularColumnMembers(members.Cast<double>(), dtui.ToUIValue, idConvertor, ref sep);
					break;
				case DataTypes.DateTime:
					this.WriteTabularColumnMembers(members.Cast<DateTime>(), dtui.ToUIValue, idConvertor, ref sep);
					break;
				case DataTypes.Boolean:
					this.WriteTabularColumnMembers(members.Cast<bool>(), dtui.ToUIValue, idConvertor, ref sep);
					break;
				default:
					this.WriteTabularColumnMembers(members.Cast<string>(), dtui.ToUIValue, idConvertor, ref sep);
					break;
			}
		}

		/// <summary>
		/// value becomes the member id and caption its display text. dtui.ToUIValue binds to
		/// whichever overload matches T.
		/// </summary>
		private delegate void TypeUIConvertor<T>(T t, out string value, out string caption);

		/// <summary>
		/// sep is passed by reference so the comma carries on correctly across consecutive calls.
		/// </summary>
		private void WriteTabularColumnMembers<T>(IEnumerable<T> members, TypeUIConvertor<T> convertor, Func<string, string> idConvertor, ref string sep)
		{
			foreach (var mem in members)
			{
				string value, cap;
				convertor(mem, out value, out cap);
				if (idConvertor != null)
					value = idConvertor(value);
				this.Response.Write(sep + "{\"id\":" + value.EscapeString(true) + ", \"text\":" + cap.EscapeString(true) + "}");
				sep = ",";
			}
		}

		private void WriteTabularColumnMembers(Connection conn, IEnumerable<MemberNode> members, Dictionary<string, string> lvl, bool hasChildren, Dictionary<string, object> parents)
		{
			// Only each node's Value is passed on. The node objects are not needed to write the
			// ids.
			WriteTabularColumnMembers(conn, members.Select(mem => mem.Value), lvl, hasChildren, parents);
		}

		private void WriteTabularColumnMembers(Connection conn, IEnumerable<object> members, Dictionary<string, string> lvl, bool hasChildren, Dictionary<string, object> parents)
		{
			// Call strongly typed version of this code
			var col = (Dictionary<string, string>)this.DataEngine.GetTableColumn(conn, lvl["XL3_TABLEHIERLVL_TABLENAME"], lvl["XL3_TABLEHIERLVL_COLUMN"]);
			var dt = Properties.Column.GetDataType(col);
			var dtui = new TalmeVio.View.DataView.DataTypeUIHelper(this.CurrentCulture);
			switch (dt)
			{
				case DataTypes.Numeric:
					this.WriteTabularColumnMembers<double>(conn, members, dtui.ToUIValue, lvl, col, hasChildren, parents);
					break;
				case DataTypes.DateTime:
					this.WriteTabularColumnMembers<DateTime>(conn, members, dtui.ToUIValue, lvl, col, hasChildren, parents);
					break;
				case DataTypes.Boolean:
					this.WriteTabularColumnMembers<bool>(conn, members, dtui.ToUIValue, lvl, col, hasChildren, parents);
					break;
				default:
					this.WriteTabularColumnMembers<string>(conn, members, dtui.ToUIValue, lvl, col, hasChildren, parents);
					break;
			}
		}

		private static string JSCharCode(int i)
		{
			string str = i.ToString("X4");
			char c = '\\';
			return c + "u" + str;
		}

		private void WriteTabularColumnMembers<T>(Connection conn, IEnumerable<object> members, TypeUIConvertor<T> convertor, Dictionary<string, string> lvl, Dictionary<string, string> col, bool hasChildren, Dictionary<string, object> parents)
		{
			var table = col["XL3_TABLE_NAME"];
			var colname = col["XL3_COLUMN_NAME"];
			var dt = Properties.Column.GetDataType(col);
			var queryname = this.DataEngine.GetTableProp(conn, table, "XL3_TABLE_QUERY_NAME");

			Dictionary<string, object> myfilter = null;
			string prefix = null, sep2 = "";
			bool shortform = false;
			TalmeVio.View.DataView.DataTypeUIHelper dtui = null;
			string lvlno = lvl["XL3_TABLEHIERLVL_NUMBER"];

			// idstyle decides how ids are built. A missing or unknown value throws before anything
			// is written, and Page_Load logs it.
			switch (Request.QueryString["idstyle"])
			{
				case "daxcolon":
					// A copy is made so that setting each member's column below never changes the
					// caller's parents map.
					myfilter = new Dictionary<string, object>(parents);
					break;
				case "levelvalues":
					shortform = true;
					dtui = new TalmeVio.View.DataView.DataTypeUIHelper(this.CurrentCulture);
					// Builds a path from every hierarchy level, in order, that has a parent value:
					// the level number, character 3, then the UI value, with character 2 between
					// levels. Parents A on level 0 and B on level 1 give 0, char 3, A, char 2, 1,
					// char 3, B.
					foreach (var pterm in this.DataEngine.GetTableHierarchyLevels(conn, table, lvl["XL3_TABLEHIERLVL_HIERNAME"]).OrderBy(lvl2 => int.Parse(lvl2["XL3_TABLEHIERLVL_NUMBER"])).ToList())
					{
						object pval;
						if (parents.TryGetValue(pterm["XL3_TABLEHIERLVL_COLUMN"], out pval))
						{
							string pvalue, pcaption;
							DataTypes dt2 = Properties.Column.GetDataType(this.DataEngine.GetTableColumn(conn, table, pterm["XL3_TABLEHIERLVL_COLUMN"]));
							dtui.ToUIValue(pval, dt2, out pvalue, out pcaption);
							
							// If is the first level then we don't need a separator before it, hence string.Empty.
							prefix += sep2 + pterm["XL3_TABLEHIERLVL_NUMBER"] + Convert.ToChar(3).ToString() + pvalue;
							sep2 = Convert.ToChar(2).ToString();
						}
					}
					break;
				default:
					throw new NotImplementedException("Invalid idstyle");
			}

			string sep = "";
			this.Response.Write("{\"items\":[");
			foreach (var mem in members)
			{
				string value, cap;
				// The unboxing cast needs each value to be exactly T, as chosen from the column's
				// data type.
				convertor((T)mem, out value, out cap);

				string id = DataTypeConversion.ToString(CultureInfo.InvariantCulture, mem, dt);
				string strmem = null;
				switch (Request.QueryString["idstyle"])
				{
					case "daxcolon":
						myfilter[colname] = mem;
						var arg = this.DataEngine.GenerateDaxFilter(conn, table, myfilter);
						// This is quoted in the client.
						strmem = this.DataEngine.CreateDaxColonFilter(conn, queryname, arg);
						break;
					case "levelvalues":
						if (dtui != null)
						{
							string uivalue, display;
							dtui.ToUIValue(mem, dt, out uivalue, out display);
							// The member's own segment uses the invariant-culture id, while parent
							// segments use UI values. On a first level with no parents, prefix is
							// null and sep2 empty, so the id is just the level number, char 3,
							// then the id.
							strmem = prefix + sep2 + lvlno + Convert.ToChar(3).ToString() + id;
						}
						break;
					default:
						throw new NotImplementedException();
				}

				if (strmem != null)
				{
					string strmem2 = strmem.EscapeString(true);
					if (shortform)
					{
						strmem2 = strmem2.Replace(Convert.ToChar(2).ToString(), MemberRetrieve.JSCharCode(2));
						strmem2 = strmem2.Replace(Convert.ToChar(3).ToString(), MemberRetrieve.JSCharCode(3));
					}
					// attrs carries the column name and its invariant-culture value, the same form
					// GetTabularHierarchyNodeInfo parses from colN/valN.
					this.Response.Write(sep + "{\"id\":" + strmem2
							+ ", \"text\":" + cap.EscapeString(true)
							+ ", \"hasChildren\":" + hasChildren.ToString().ToLower()
							+ ", \"attrs\":{\"col\":" + colname.EscapeString(true)
							+ ", \"val\":" + id.EscapeString(true)
							+ "}}");
					sep = ",";
				}
			}
			this.Response.Write("]}");
		}

		private void WriteSlicerChildren_TableQuery(WebBook book, DimensionSlicer dimslicer, string uniqueName, int from)
		{
			/* This method does two functions, 
			* 1: writes the children of a hierarchy member based on a parent unique name
			* 2: writes the children of a hierarchy based on a level unique name (this is to support expanded multiple preview).
			*/

			var dsb = new DimensionSliceBuilder(dimslicer, this.DataEngine, book);

			// All table queries work this way, so assume more \ hierarchy exists.
			var qry = (TabularReport)dimslicer.Query;
			// All table-query slicers here are treated as hierarchy queries. The cast throws if
			// the first select column is not a HierarchyColumn.
			var gethier = (HierarchyColumn)qry.SelectColumns[0];
			var conn = dimslicer.Query.Connection;

			Dictionary<string, object> parentvals;
			string pexpcol;
			object pexpval;
			int levcount;
			this.GetTabularHierarchyNodeInfo(conn, gethier.TableName, out parentvals, out pexpcol, out pexpval, out levcount);

			LevelColumn ancestor;
			bool more;
			// The builder returns every child value along with the level column they belong to and
			// its own more flag. That flag, not the page size, is what the client receives.
			List<object> values = dsb.GetChildren(parentvals, out ancestor, out more);

			var mods = values.Skip(from).Take(RetrieveCount);
			// Level metadata is looked up from the ancestor column returned by GetChildren, so ids
			// and types follow the level the children actually sit on.
			var lvl = this.DataEngine.GetTableHierarchyLevel(conn, ancestor.TableName, ancestor.HierarchyName, ancestor.LevelName);

			this.WriteTabularColumnMembers(conn, mods, lvl, more, parentvals);
		}
	}
}
