/*
 * Runs TM1 drillthrough for a report or for a cellset cell, and builds reports from stored TM1
 * views. A drillthrough can start from a report, whose single-member filter selections form a cell
 * coordinate. That coordinate is probed with a one-cell MDX query to find drillthrough processes.
 * It can also start from an action string holding a process name and coordinates, which is turned
 * back into a report. The chosen process then runs through the ExecuteCubeDrillthrough operation
 * when the server reports that action. Otherwise the report is executed into a temporary cellset,
 * the cell's drillthrough script is called, and the cellset is deleted. Views are read by type,
 * native or MDX, and mapped onto a report whose hierarchies all start unused.
 */
using TalmeVio.Collections;
using TalmeVio.Data.Access;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.Sql;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Xml.Linq;
using System.Xml.XPath;
using TalmeVio.Logging;
using System.Data;

namespace TalmeVio.Data.TM1
{
	public partial class DataAccessor : HttpJsonDataAccessorBase, ICubeDefinitionChangeDataAccessor
	{
		// Coordinate type of a cell in the actions schema restrictions
		const int CellCoordinateType = 6;

		// Utility functions
		T CreateSubsetReference<T>(Connection Conn, string setUN, Func<string, string, string, string, T> create) where T : SubsetReferenceBase
		{
			// Looks up the named set's row, then the hierarchy row named in its DIMENSIONS field;
			// the dimension name needs a third lookup through the hierarchy's dimension unique
			// name.
			var set = GetNamedSetProps(Conn, setUN);
			var hier = GetHierProps(Conn, set["DIMENSIONS"]);

			string cube = Conn.Cube.Value;
			string dim = GetDimProp(Conn, hier["DIMENSION_UNIQUE_NAME"], "DIMENSION_NAME");
			string hierarchy = hier["HIERARCHY_NAME"];
			string subset = set["TM1_SET_NAME"];

			// The factory decides which reference type is built, so the public, private and
			// session variants share the same lookups.
			return create(cube, dim, hierarchy, subset);
		}

		SubsetReference CreateSubsetReference(Connection Conn, string setUN)
		{
			return CreateSubsetReference(Conn, setUN, (c, d, h, s) => new SubsetReference(c, d, h, s));
		}

		PrivateSubsetReference CreatePrivateSubsetReference(Connection Conn, string setUN)
		{
			return CreateSubsetReference(Conn, setUN, (c, d, h, s) => new PrivateSubsetReference(c, d, h, s));
		}

		SessionSubsetReference CreateSessionSubsetReference(Connection Conn, string setUN)
		{
			return CreateSubsetReference(Conn, setUN, (c, d, h, s) => new SessionSubsetReference(c, d, h, s));
		}

		ElementReference CreateElementReference(Connection Conn, string memUN)
		{
			var mem = GetMemberProps(Conn, memUN);
			var dim = GetDimProp(Conn, mem["DIMENSION_UNIQUE_NAME"], "DIMENSION_NAME");

			var hier = GetHierProp(Conn, mem["HIERARCHY_UNIQUE_NAME"], "HIERARCHY_NAME");

			var element = mem["MEMBER_NAME"];

			// Element and member references are built from the same four names (cube, dimension,
			// hierarchy, member); only the resulting reference type differs.
			return new ElementReference(Conn.Cube.Value, dim, hier, element);
		}

		MemberReference CreateMemberReference(Connection Conn, string memUN)
		{
			var mem = GetMemberProps(Conn, memUN);
			var dim = GetDimProp(Conn, mem["DIMENSION_UNIQUE_NAME"], "DIMENSION_NAME");

			var hier = GetHierProp(Conn, mem["HIERARCHY_UNIQUE_NAME"], "HIERARCHY_NAME");

			var el = mem["MEMBER_NAME"];

			return new MemberReference(Conn.Cube.Value, dim, hier, el);
		}

		MemberReference CreateMemberReference(Connection Conn, string hierUniqueName, string memberName)
		{
			// The member name is taken as given rather than looked up, so only the hierarchy and
			// dimension rows are fetched.
			var hier = GetHierProps(Conn, hierUniqueName);
			var dim = GetDimProp(Conn, hier["DIMENSION_UNIQUE_NAME"], "DIMENSION_NAME");

			var hierName = hier["HIERARCHY_NAME"];

			return new MemberReference(Conn.Cube.Value, dim, hierName, memberName);
		}

		ComponentReference CreateComponentReference(Connection Conn, string componentUN)
		{
			var component = GetMemberProps(Conn, componentUN);
			// The parent's element name needs a second member lookup through PARENT_UNIQUE_NAME,
			// giving the parent and child pair that the reference holds.
			var parent = GetMemberProps(Conn, component["PARENT_UNIQUE_NAME"]);

			var dim = GetDimProp(Conn, component["DIMENSION_UNIQUE_NAME"], "DIMENSION_NAME");
			var hier = GetHierProp(Conn, component["HIERARCHY_UNIQUE_NAME"], "HIERARCHY_NAME");

			var parentEl = parent["MEMBER_NAME"];
			var childEl = component["MEMBER_NAME"];

			return new ComponentReference(Conn.Cube.Value, dim, hier, parentEl, childEl);
		}

		EdgeReference CreateEdgeReference(Connection Conn, string componentUN)
		{
			var component = GetMemberProps(Conn, componentUN);
			var parent = GetMemberProps(Conn, component["PARENT_UNIQUE_NAME"]);

			var dim = GetDimProp(Conn, component["DIMENSION_UNIQUE_NAME"], "DIMENSION_NAME");
			var hier = GetHierProp(Conn, component["HIERARCHY_UNIQUE_NAME"], "HIERARCHY_NAME");

			var parentEl = parent["MEMBER_NAME"];
			var childEl = component["MEMBER_NAME"];

			// Same lookups as the component reference, with the parent and child names packed into
			// an edge reference instead.
			return new EdgeReference(Conn.Cube.Value, dim, hier, parentEl, childEl);
		}

		EdgeReference CreateEdgeReference(Connection Conn, string hierarchy, string element, string component)
		{
			var hier = GetHierProps(Conn, hierarchy);
			var dim = GetDimProp(Conn, hier["DIMENSION_UNIQUE_NAME"], "DIMENSION_NAME");

			var hierName = GetHierProp(Conn, hier["HIERARCHY_UNIQUE_NAME"], "HIERARCHY_NAME");

			// element and component are passed through unchanged as the parent and child names,
			// without any member lookup.
			return new EdgeReference(Conn.Cube.Value, dim, hierName, element, component);
		}

		public override void ExecuteWriteback(Connection Conn, IEnumerable<CustomInstruction> Instructions)
		{
			// Each instruction is sent as its own request in the given order; an exception from
			// one stops the ones after it.
			foreach (var writeInst in Instructions)
			{
				ExecuteNonQuery(Conn, writeInst);
			}
		}

		public override void ExecuteQueryReader(Connection Conn, CustomInstruction Instruction, RowsetReaderHandler Handler)
		{
			// A cellset drillthrough instruction already names a server cellset and a cell
			// ordinal, so it goes straight to that cell's drillthrough script; all other
			// instructions use the base reader.
			if (Instruction is CellsetDrillthroughInstruction drillthroughCellset)
			{
				ExecuteDrillthroughReaderUsingCellset(Conn, Handler, drillthroughCellset.ServerResourceID, drillthroughCellset.CellOrdinal);
				return;
			}
			base.ExecuteQueryReader(Conn, Instruction, Handler);
		}


		void ExecuteDrillthroughReader(Connection Conn, string Mdx, RowsetReaderHandler Handler, bool isDrillthrough)
		{
			// The text has the CONTENT format built by AddCellActions: the process name, a tab,
			// then the coordinate tuple. For example, "P\t([A].[x],[B].[y])" gives process P and,
			// once the outer parentheses are stripped, the coordinates [A].[x],[B].[y]. Text
			// without a tab makes split[1] throw IndexOutOfRangeException.
			var split = Mdx.Split('\t');
			var process = split[0];
			var coords = split[1];

			var drillthrough = GetProcess(Conn, process);
			if (drillthrough == null)
			{
				throw new InvalidOperationException("Could not find drillthrough process for " + process);
			}

			coords = coords.Trim();
			if (coords.StartsWith("(") && coords.EndsWith(")"))
			{
				coords = coords.Substring(1, coords.Length - 2);
			}

			var uniqueNames = TalmeVio.Data.Mdx.MdxParser.ParseUniqueNames(coords, ',');

			// Build report
			var rep = BuildEmptyReport(Conn);
			// Each unique name becomes a single-member filter on its hierarchy, which is the shape
			// GetDrillthroughProcess and the drillthrough readers read back.
			foreach (string unqName in uniqueNames)
			{
				var hierUnqName = GetMemberProp(Conn, unqName, "HIERARCHY_UNIQUE_NAME");
				var dim = rep.FindDimension(hierUnqName);
				dim.Move(Axes.Filters);
				var sel = new MemberSelection(InitMember(Conn, unqName));
				dim.MemberSelections.Add(sel);
			}

			// MaxRows is null here, so no row limit is passed on.
			ExecuteDrillthroughReader(rep, null, drillthrough, Handler);
		}

		public override void ExecuteDrillthroughReader(Report Report, int? MaxRows, RowsetReaderHandler Handler)
		{
			// The process is found from the report's single-member filter coordinates through the
			// cell actions, not from the cube name.
			var drillthrough = GetDrillthroughProcess(Report);
			if (drillthrough == null)
			{
				throw new InvalidOperationException("Could not find drillthrough process for " + Report.Connection.Cube.Value);
			}
			ExecuteDrillthroughReader(Report, MaxRows, drillthrough, Handler);
		}

		void ExecuteDrillthroughReader(Report Report, int? MaxRows, Dictionary<string, string> drillthroughProcess, RowsetReaderHandler Handler)
		{
			// The server's capabilities choose the path: ExecuteCubeDrillthrough takes process
			// parameters directly, while the fallback needs a cellset built from the report.
			if (GetCapabilities(Report.Connection).SupportsAction("ExecuteCubeDrillthrough"))
			{
				ExecuteDrillthroughReaderUsingExecuteCubeDrillthrough(Report, MaxRows, drillthroughProcess, Handler);
			}
			else
			{
				ExecuteDrillthroughReaderUsingCellset(Report, MaxRows, drillthroughProcess, Handler);
			}
		}

		void ExecuteDrillthroughReaderUsingCellset(Report Report, int? MaxRows, Dictionary<string, string> drillthroughProcess, RowsetReaderHandler Handler)
		{
			// The report is changed in place, so a dimension moved onto columns here stays there
			// after the call.
			if (Report.Axes[Axes.Columns].Dimensions.Count == 0)
			{
				// There are no columns in the report.
				// Move a dimension to the columns as you cant request an empty axis in the call to ExecuteMDX

				var dim = Report.MeasuresDimension;

				// TM1 does not support measures not on an axis - move another dimension to columns
				if (dim.Dimensions.Axis.ID == Axes.Unused)
				{
					// This needs at least one dimension on the filters axis when measures are
					// unused.
					dim = Report.Axes[Axes.Filters].Dimensions[0];
				}
				dim.Move(Axes.Columns);
			}

			// Execute the report to create the cube cell drillthrough
			var dummyHandler = new DummyQueryReaderHandler(false);
			// The cellset is kept on the server so that its cell can be drilled through; the rows
			// go to a separate handler, so the caller's handler sees only the drillthrough rows.
			var cellset = ExecuteQueryReaderAndGetCellset(Report, dummyHandler, false);

			try
			{
				// Now execute the drillthrough itself
				var processName = drillthroughProcess["SCRIPT_NAME"];

				// TM1 creates drillthrough process with extra prefix - remove it for when calling it
				if (processName.StartsWith(DrillthroughProcessPrefix))
				{
					// The script name is stored with DrillthroughProcessPrefix in front, but the
					// cell's script list is addressed by the short name, so the prefix is cut off.
					processName = processName.Substring(DrillthroughProcessPrefix.Length);
				}
				
				// Cell ordinal 0 is the first cell of the executed cellset.
				ExecuteDrillthroughReaderUsingCellset(Report.Connection, Handler, cellset.ID, 0, processName);
			}
			finally
			{
				// Delete the Cell Drillthrough
				DeleteCellset(Report.Connection, cellset.ID);
			}
		}

		void ExecuteDrillthroughReaderUsingCellset(Connection conn, RowsetReaderHandler Handler, string cellsetID, int cellOrdinal)
		{
			// Asks the cell whether it has drillthrough and which scripts it lists; only the first
			// listed script is run.
			var refPath = new CellsetCellReference(cellsetID, cellOrdinal).GetReferencePath();
			var url = refPath + "?$select=HasDrillthrough&$expand=DrillthroughScripts";
			var cell = JsonRequest<CellsetCellResponse>(conn, url, null);
			if (!cell.HasDrillthrough.GetValueOrDefault())
			{
				throw new Access.MetadataException("No drillthrough found for cell");
			}

			var process = cell.DrillthroughScripts[0].Name;

			ExecuteDrillthroughReaderUsingCellset(conn, Handler, cellsetID, cellOrdinal, process);
		}

		void ExecuteDrillthroughReaderUsingCellset(Connection conn, RowsetReaderHandler Handler, string cellsetID, int cellOrdinal, string script)
		{
			var capabilities = GetCapabilities(conn);

			// The script runs by posting to its tm1.Execute operation with an empty object body.
			// The convertor supplies the expansion string that selects the parts of the response
			// it needs, then turns those parts into rows for the handler.
			var refPath = new CellsetCellDrillthroughScriptsReference(cellsetID, cellOrdinal, script).GetReferencePath();
			var operation = "/tm1.Execute";
			var url = refPath + operation;

			//Create Rowset Convertor to handle converting the OData response
			var rowsetConv = new DrillthroughQueryToRowsetReaderConvertor(base.CurrentCulture, Handler, this, conn, null, null);

			var queryString = GetCellsetExpansionString(rowsetConv, conn);
			var data = new object();
			url = url + queryString;
			RequestCellsetQueryReader(conn, url, HttpMethod.Post, data, true, rowsetConv, null, -1);
		}

		void ExecuteDrillthroughReaderUsingExecuteCubeDrillthrough(Report Report, int? MaxRows, Dictionary<string, string> drillthroughProcess, RowsetReaderHandler Handler)
		{
			var conn = Report.Connection;
			// Each process parameter is matched by name against the cube's dimension names. It
			// gets a value only when that dimension sits on the filters with exactly one selected
			// member, and the value is that member's name.
			var dims = GetDimensions(conn);
			Axis axis = Report.Axes[Axes.Filters];
			var refPath = new ProcessReference(drillthroughProcess["SCRIPT_NAME"]).GetReferencePath();
			var process = JsonRequest<Process>(conn, refPath, null);

			string cubeName = null;
			var parameters = new List<ProcessParameter>();

			foreach (var param in process.Parameters)
			{
				string parameterValue = null;
				// The cubename parameter is never sent; its default value is kept so the convertor
				// knows which cube the rows belong to.
				if (param.Name == "cubename")
				{
					cubeName = ObjectToString(param.Value);
					continue;
				}

				var dim = dims.FirstOrDefault(d => d["DIMENSION_NAME"] == param.Name);
				if (dim != null)
				{
					var dimUN = dim["DIMENSION_UNIQUE_NAME"];
					var reportDim = axis.Dimensions.FirstOrDefault(d => d.DimensionUniqueName == dimUN);
					if (reportDim != null && reportDim.MemberSelections.Count == 1)
					{
						var memberUN = reportDim.MemberSelections[0].Item.UniqueName;
						parameterValue = GetMemberProps(conn, memberUN)["MEMBER_NAME"];
					}
				}

				// Parameters that could not be filled are left out. For example, with parameters
				// cubename, Region and Year, and a report filtering Region on one member North
				// while Year is on rows, only Region=North is sent.
				if (parameterValue != null)
				{
					parameters.Add(new ProcessParameter()
					{
						Name = param.Name,
						Value = parameterValue
					});
				}
			}

			var execCubeDrillthroughParameters = new ExecuteCubeDrillthroughParameters()
			{
				DrillthroughProcessReference = new ProcessReference(drillthroughProcess["SCRIPT_NAME"]),
				Parameters = parameters.ToArray()
			};

			var rowsetConv = new DrillthroughQueryToRowsetReaderConvertor(base.CurrentCulture, Handler, this, conn, null, cubeName);
			var queryString = GetCellsetExpansionString(rowsetConv, conn);
			var operation = "ExecuteCubeDrillthrough" + queryString;
			RequestCellsetQueryReader(conn, operation, HttpMethod.Post, execCubeDrillthroughParameters, true, rowsetConv, null, -1);
		}

		Dictionary<string, string> GetDrillthroughProcess(Report rep)
		{
			// This function will look for the first applicable drillthrough for a cube and return it
			var coords = StringExtensions.Join(rep.Axes[Axes.Filters].Dimensions
				.Where(d => (d.MemberSelections.Count == 1))

				.Select(d => d.MemberSelections[0].Item.UniqueName), ",", "(", ")");

			// Positional restrictions that RetrieveActions reads: the coordinates at index 5 and
			// the coordinate type at index 6.
			var restrict = new object[] { rep.Connection.Database.Value, null, rep.Connection.Cube.Value, null, null,
				coords, CellCoordinateType
				};

			var actions = RetrieveActions(rep.Connection, restrict);
			// Only type 256 actions are used, which is the type AddCellActions gives every action
			// it builds; int.Parse throws on a non-numeric type.
			var action256 = actions.FirstOrDefault(a => int.Parse(a["ACTION_TYPE"], System.Globalization.CultureInfo.InvariantCulture) == 256);
			if (action256 == null)
			{
				return null;
			}
			else
			{
				// ACTION_NAME holds the process's SCRIPT_NAME, so this lookup finds the same row
				// again.
				return GetProcess(rep.Connection, action256["ACTION_NAME"]);
			}
		}

		Dictionary<string, string> GetDrillthroughProcess(Connection conn, string cube)
		{
			// A null or empty cube name yields no process. The expected name is the prefix plus
			// the cube name with spaces removed, so cube "Sales Plan" looks for the prefix
			// followed by SalesPlan.
			if (cube.IsNullOrEmpty())
			{
				return null;
			}

			var processes = GetProcesses(conn);

			var requiredName = DrillthroughProcessPrefix + cube.Replace(" ", "");
			return processes.FirstOrDefault(p => p["SCRIPT_NAME"] == requiredName);
		}

		List<Dictionary<string, string>> GetProcesses(Connection conn)
		{
			// Reads the executable script rowset keyed by SCRIPT_NAME; GetProcess and
			// GetDrillthroughProcess filter this list.
			return GetOlapRowset(
				conn,
				Properties.ExecutableScript.SchemaGuid,
				"SCRIPT_NAME",
				Properties.ExecutableScript.NameFieldPosition);
		}

		Dictionary<string, string> GetProcess(Connection conn, string name)
		{
			var procs = GetProcesses(conn);

			// The name comparison is exact and case-sensitive; no match gives null.
			return procs.FirstOrDefault(p => p["SCRIPT_NAME"] == name);
		}

		private List<Dictionary<string, string>> RetrieveActions(Connection conn, object[] Restrictions)
		{
			GetCapabilities(conn);

			List<Dictionary<string, string>> actions = new List<Dictionary<string, string>>();

			string coords = (string)Restrictions[5];
			// Only cell coordinates produce actions; any other coordinate type returns an empty
			// list.
			if ((int)Restrictions[6] == CellCoordinateType)
			{
				AddCellActions(conn, coords, actions);
			}
			return actions;
		}

		void AddCellActions(Connection conn, string coords, List<Dictionary<string, string>> actions)
		{
			var rep = BuildEmptyReport(conn);
			// The coordinate tuple becomes the whole column axis, so one tuple gives one cell
			// whose drillthrough scripts can be read.
			rep.Axes[Axes.Columns].MdxOverride = new StringVariable("{" + coords + "}");

			var mdxParameters = new ExecuteMDXParameters() { MDX = GetCommandText(rep) };
			var config = MakeConfig(HttpMethod.Post, mdxParameters, true, true, false);

			_logger.Information("Running query {Query}", mdxParameters.MDX);
			CellsetResponse cellset;
			using (_logger.DebugTimer("Running query"))
			{
				// The expansion asks only for each cell's drillthrough flag and script list,
				// keeping the response small.
				cellset = JsonRequest<CellsetResponse>(conn, "ExecuteMDX?$expand=Cells($select=HasDrillthrough;$expand=DrillthroughScripts)", config);
			}

			// If the query does not return exactly one cell, no actions are added, but the cellset
			// is still deleted below.
			if (cellset.Cells.Length == 1)
			{
				if (cellset.Cells[0].HasDrillthrough.GetValueOrDefault(false))
				{
					foreach (var script in cellset.Cells[0].DrillthroughScripts)
					{
						var action = CreateMetadataDictionary();

						// The process may be registered with or without the drillthrough prefix
						var process = GetProcess(conn, script.Name);
						if (process == null)
						{
							process = GetProcess(conn, DrillthroughProcessPrefix + script.Name);
						}

						if (process != null)
						{
							// ACTION_NAME keeps the name as registered. CONTENT joins that name
							// and the coordinates with a tab, the format that
							// ExecuteDrillthroughReader(Connection, string, ...) splits.
							action["ACTION_NAME"] = process["SCRIPT_NAME"];
							action["ACTION_CAPTION"] = process["SCRIPT_CAPTION"];
							action["CONTENT"] = process["SCRIPT_NAME"] + "\t" + coords;
							action["DESCRIPTION"] = null;
							action["ACTION_TYPE"] = 256.ToString(System.Globalization.CultureInfo.InvariantCulture);

							// Only the caption loses the prefix; ACTION_NAME keeps it so the
							// process can be found again.
							if (action["ACTION_CAPTION"].StartsWith(DrillthroughProcessPrefix))
							{
								action["ACTION_CAPTION"] = action["ACTION_CAPTION"].Substring(DrillthroughProcessPrefix.Length);
							}

							actions.Add(action);
						}
					}
				}
			}

			// The cellset is removed once its scripts have been read.
			DeleteCellset(conn, cellset.ID);
		}

		public override List<Dictionary<string, string>> GetViews(Connection Conn)
		{
			return GetOlapRowset(Conn, Schemas.Views, "VIEW_NAME", 3);
		}

		public override Report BuildReport(Connection Conn, string view, bool LinkToView)
		{
			// TM1_VIEW_TYPE holds the view's type string; only native and MDX views are handled,
			// and any other type throws NotSupportedException.
			var rs = GetViewProps(Conn, view);

			var typ = rs["TM1_VIEW_TYPE"];

			Report rep;
			switch (typ)
			{
				// Native view type
				case "#ibm.tm1.api.v1.NativeView":
					_logger.Information("Building native view {View}", view);
					using (_logger.DebugTimer("Building native view"))
					{
						rep = BuildReportFromNativeView(Conn, rs, LinkToView);
					}
					break;

				// Mdx view type
				case "#ibm.tm1.api.v1.MDXView":
					_logger.Information("Building mdx view {View}", view);
					using (_logger.DebugTimer("Building mdx view"))
					{
						rep = BuildReportFromMDXView(Conn, rs, LinkToView);
					}
					break;
				default:
					throw new NotSupportedException("Invalid view type '" + typ + "'");
			}

			// Linking stores the view name on the report; otherwise any View the builders set is
			// cleared.
			if (LinkToView)
			{
				rep.View = new StringVariable(view);
			}
			else
			{
				rep.View = null;
			}

			return rep;
		}

		Report BuildReportFromMDXView(Connection Conn, Dictionary<string, string> view, bool linkedToView)
		{
			var name = view["VIEW_NAME"];
			var isPrivate = SchemaStringToBool(view["TM1_VIEW_ISPRIVATE"]);

			//Retrieve the view with its mdx
			var refPath = new ViewReference(Conn.Cube.Value, name, isPrivate).GetReferencePath() + "?$select=MDX";
			var vw = JsonRequest<View>(Conn, refPath, null);

			var rep = BuildEmptyReport(Conn);
			rep.MdxOverride = vw.MDX;

			return rep;
		}

		Report BuildReportFromNativeView(Connection Conn, Dictionary<string, string> view, bool linkedToView)
		{
			// No Titles, original approach with execution
			if(GetCapabilities(Conn).SupportsEntityProperty("View", "Titles"))
			{
				return BuildReportFromNativeViewDefinition(Conn, view, linkedToView);
			}

			//be backwards compatible with non ibm code 
			return  BuildReportFromNativeViewExecution(Conn, view, linkedToView);
		}

		Report BuildReportFromNativeViewDefinition(Connection Conn, Dictionary<string, string> view, bool linkedToView)
		{
			var name = view["VIEW_NAME"];
			var isPrivate = SchemaStringToBool(view["TM1_VIEW_ISPRIVATE"]);

			//Retrieve the view with the columns and rows axes populated with subsets and the titles populated with selections.
			var refPath = new ViewReference(Conn.Cube.Value, name, isPrivate).GetReferencePath();
			// A single request expands the titles with their subset hierarchy and selected
			// element, and the columns and rows with their subset hierarchy and elements. This
			// returns every unique name needed without further view calls.
			var expandedRefPath = 
				refPath + "?" + 
				"$expand=" + 
					"Titles/Subset" + 
					"($expand=Hierarchy($select=UniqueName))," + 
					"Titles/Selected" + 
					"($select=UniqueName)," + 

					"Columns/Subset" + 
					"($expand=Hierarchy($select=UniqueName)," + 
						"Elements" + 
						"($select=UniqueName))," + 

					"Rows/Subset" + 
					"($expand=Hierarchy($select=UniqueName)," + 
					  "Elements" + 
					  "($select=UniqueName))";

			var vw = JsonRequest<View>(Conn, expandedRefPath, null);

			var rep = BuildEmptyReport(Conn);
			rep.MdxOverride = null;
			rep.Axes[Axes.Columns].NonEmpty = vw.SuppressEmptyColumns;
			rep.Axes[Axes.Rows].NonEmpty = vw.SuppressEmptyRows;

			// Don't care about linking to view, only to build the named set
			ReportDefinition.Dimension dim = default;
			foreach (var title in vw.Titles)
			{
				// Titles whose hierarchy the report does not know are skipped; a title with no
				// selected element moves to the filters without a selection.
				if (rep.TryFindDimension(title.Subset.Hierarchy.UniqueName, out dim))
				{
					dim.Move(Axes.Filters);
					var selectedElement = title.Selected?.UniqueName;
					if (!String.IsNullOrEmpty(selectedElement))
					{
						var sel = new MemberSelection(InitMember(Conn, selectedElement));
						dim.MemberSelections.Add(sel);
					}
				}
			}

			// Columns are placed before rows, so a hierarchy listed on both ends up on rows.
			BuildReportViewAxis(rep, vw.Columns, Axes.Columns, linkedToView);
			BuildReportViewAxis(rep, vw.Rows, Axes.Rows, linkedToView);

			return rep;
		}

		void BuildReportViewAxis(Report rep, ViewAxisSelection[] axisSelections, Axes axis, bool linkedToView)
		{
			// Don't care about linking to view, only to build the named set
			ReportDefinition.Dimension dim = default;
			foreach (var axisSelection in axisSelections)
			{
				if (rep.TryFindDimension(axisSelection.Subset.Hierarchy.UniqueName, out dim))
				{
					dim.Move(axis);
					// A linked report only gets its dimensions placed on axes, with no member
					// selections.
					if (!linkedToView)
					{
						// A named subset is kept as a named set, while an unnamed subset is copied
						// element by element; a subset with neither leaves the dimension on the
						// axis without selections.
						if (!String.IsNullOrEmpty(axisSelection.Subset.UniqueName))
						{
							var ns = new NamedSet(axisSelection.Subset.UniqueName)
							{
								Caption = GetCaption(rep.Connection, axisSelection.Subset)
							};
							dim.MemberSelections.Add(new MemberSelection(ns));
						}
						else if (axisSelection.Subset.Elements != null)
						{
							foreach (var element in axisSelection.Subset.Elements)
							{
								ReportDefinition.Member m = InitMember(rep.Connection, element.UniqueName);
								dim.MemberSelections.Add(new MemberSelection(m));
							}
						}
					}
				}
			}
		}

		Report BuildReportFromNativeViewExecution(Connection conn, Dictionary<string, string> view, bool linkedToView)
		{
			var name = view["VIEW_NAME"];
			var isPrivate = SchemaStringToBool(view["TM1_VIEW_ISPRIVATE"]);

			//Retrieve the view with the columns and rows axes populated with subsets
			var refPath = new ViewReference(conn.Cube.Value, name, isPrivate).GetReferencePath();
			var vw = JsonRequest<View>(conn, refPath, null);

			// rep only carries the view name and suppression flags needed to run the view; the
			// returned report is tempReport, which the handler fills from the executed result.
			var rep = new Report()
			{
				Connection = conn,
				View = new StringVariable(view["VIEW_NAME"])
			};

			rep.Axes[Axes.Columns].NonEmpty = vw.SuppressEmptyColumns;
			rep.Axes[Axes.Rows].NonEmpty = vw.SuppressEmptyRows;

			var tempReport = BuildEmptyReport(conn);
			var handler = new ReportCreatingQueryReaderHandler(this, tempReport);

			// Executing the view drives the handler, which builds tempReport's axes and selections
			// from the result.
			ExecuteViewQueryReaderAndGetCellset(rep, handler, true);

			return tempReport;
		}

		Report BuildEmptyReport(Connection Conn)
		{
			// Every hierarchy starts unused, so callers move only the hierarchies they need onto
			// axes or filters.
			var rep = base.BuildReport(Conn);
			MoveAllHiersToUnused(rep);
			return rep;
		}

		public override string GetCommandText(Connection Conn, CustomInstruction Instruction)
		{
			// Spread instructions turn into their writeback value text; everything else gets the
			// base command text.
			if (Instruction is SpreadInstruction si)
			{
				return GetWritebackValue(si);
			}
			return base.GetCommandText(Conn, Instruction);
		}

		internal List<Dictionary<string, string>> GetAllHierarchiesForDatabase(Connection conn)
		{
			// Reads the all-hierarchies rowset through the cache rather than with a direct rowset
			// request.
			return GetOlapRowsetFromCache(conn, AllHierarchiesSchemaGuid);
		}
	}
}
