/*
 * Builds nodes for OLAP and Tabular metadata browsers, and the trees that place them at the top
 * level. Root folder nodes for named sets and slicers flag themselves for lazy loading only when
 * they hold items, and they build their children in AddChildNodes. Named sets can be grouped by
 * display folder through DisplayFolderManager. Tabular member nodes drill from one hierarchy level
 * to the next, and each step builds DAX filters from the chain of ancestor values. Each tree's
 * InsertTopLevelNodes reads the DataEngine and Connection that its SetOlapContext stores.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Resources;
using TabularDefinition = TalmeVio.Data.TabularDefinition;

namespace TalmeVio.View {
	/// <summary>
	/// This node stands for a display folder of named sets and supplies the node types that
	/// FolderNode creates for the folder's sets and subfolders.
	/// </summary>
	public class NamedSetFolderNode : FolderNode<NamedSetMetadata> {
		public NamedSetFolderNode(DataEngine dataEngine, Connection connection, OlapNode parentNode, string parentFolderPath, string folderName, DisplayFolderManager<NamedSetMetadata> manager, OlapNodeOptions options) : base(dataEngine, connection, parentNode, parentFolderPath, folderName, manager, options) {
		}

		protected override OlapNode CreateLeafNode(NamedSetMetadata metadata) {
			// The set node gets a null parent from its own constructor, so this folder is not
			// recorded as its Parent.
			return new NamedSetNode(DataEngine, Connection, metadata, Options);
		}

		protected override OlapNode CreateFolderNode(string parentFolderPath, string folderName, DisplayFolderManager<NamedSetMetadata> manager) {
			// A subfolder gets this node as its parent and the folder path handed in, so nesting
			// follows the folder paths.
			return new NamedSetFolderNode(DataEngine, Connection, this, parentFolderPath, folderName, manager, Options);
		}
	}

	public class NamedSetRootNode : OlapNode {
		private List<NamedSetMetadata> _setsMetadata;

		public NamedSetRootNode(DataEngine dataEngine, Connection connection, List<NamedSetMetadata> setsMetadata, OlapNodeOptions options)
			: base(dataEngine, connection, options, parent: null) {
			UniqueName = null;
			// The caption is localised by the options' language ID, and a null UniqueName marks
			// this node as a grouping node rather than a cube object.
			Caption = TextResources.GetString("NamedSetPluralCaption", options.LangID);
			_setsMetadata = setsMetadata;
			// An empty set list never gets the lazy-loading flag; children are added only by
			// AddChildNodes.
			if (_setsMetadata.Count > 0) {
				FlagForLazyLoading();
			}
		}

		public override OlapObjectType Type => OlapObjectType.DisplayFolder;
		public override OlapObjectImageType Image => OlapObjectImageType.DisplayFolder;

		protected override void AddChildNodes() {
			if (Options.ShowSetsInFolders) {
				// Sets with an empty or null display folder go directly under the root, ahead of
				// the folder nodes.
				Nodes.AddRange(from m in _setsMetadata where m.DisplayFolder.IsNullOrEmpty() select new NamedSetNode(DataEngine, Connection, m, Options));

				// Backslash and semicolon are the separator characters given to the folder manager
				// for splitting display-folder strings.
				var manager = new DisplayFolderManager<NamedSetMetadata>('\\', ';');
				manager.AddRange(_setsMetadata);
				Nodes.AddRange(from pair in manager.GetFolders() select new NamedSetFolderNode(DataEngine, Connection, this, parentFolderPath: null, pair.Key, pair.Value, Options));
			}
			else {
				// Without folders, the sets are listed flat in the order the metadata list gives
				// them.
				Nodes.AddRange(from m in _setsMetadata select new NamedSetNode(DataEngine, Connection, m, Options));
			}
		}

		/// <summary>
		/// Only the individual sets can be dragged, not the grouping node.
		/// </summary>
		public override bool AllowDrag => false;
	}

	public class NamedSetNode : OlapNode {
		private string _dimensions;

		public NamedSetNode(DataEngine dataEngine, Connection connection, NamedSetMetadata metadata, OlapNodeOptions options)
			: base(dataEngine, connection, options, parent: null) {
			UniqueName = metadata.UniqueName;
			// A set with no caption shows its unique name instead.
			Caption = string.IsNullOrEmpty(metadata.Caption) ? metadata.UniqueName : metadata.Caption;
			_dimensions = metadata.Dimensions;
		}

		public override OlapObjectType Type => OlapObjectType.NamedSet;
		public override OlapObjectImageType Image => OlapObjectImageType.NamedSet;

		protected override void AddChildNodes() {
		}

		public override bool AllowDrag => true;

		public override string ToString() {
			return Caption;
		}

		public string[] GetDimensions() {
			// This is a plain comma split: "a,b" gives two entries, and an empty string gives one
			// empty entry.
			return _dimensions.Split(',');
		}
	}

	public class SlicerNode : OlapNode {
		public Model.Workbook Workbook { get; private set; }

		public Model.DimensionSlicer Slicer { get; private set; }

		public SlicerNode(DataEngine dataEngine, Model.Workbook workbook, Connection connection, Model.DimensionSlicer slicer, OlapNodeOptions options)
			: base(dataEngine, connection, options, parent: null) {
			Workbook = workbook;
			Slicer = slicer;
			// Without a caption, the slicer is named by the address that GetAddress(true, true,
			// true) returns for the cell at its Left and Top on the worksheet named "Sheet1".
			Caption = string.IsNullOrEmpty(slicer.Caption) ? workbook.Worksheets["Sheet1"].GetCellAt(slicer.Left, slicer.Top).GetAddress(true, true, true) : slicer.Caption;
			// The unique name is the slicer's Guid text, so it identifies the slicer object rather
			// than any cube member.
			UniqueName = slicer.Guid.ToString();
		}

		public override OlapObjectType Type => OlapObjectType.Slicer;
		public override OlapObjectImageType Image => OlapObjectImageType.Slicer;

		protected override void AddChildNodes() {
		}

		public override bool AllowDrag => true;

		public override string ToString() {
			return Caption;
		}
	}

	public class SlicerRootNode : OlapNode {
		private Model.Workbook _workbook;
		private List<Model.DimensionSlicer> _slicers;

		public SlicerRootNode(DataEngine dataEngine, Model.Workbook workbook, Connection connection, List<Model.DimensionSlicer> slicers, OlapNodeOptions options)
			: base(dataEngine, connection, options, parent: null) {
			UniqueName = null;
			Caption = TextResources.GetString("SlicerPluralCaption", options.LangID);
			_workbook = workbook;
			_slicers = slicers;
			if (_slicers.Count > 0) {
				FlagForLazyLoading();
			}
		}

		public override OlapObjectType Type => OlapObjectType.DisplayFolder;
		public override OlapObjectImageType Image => OlapObjectImageType.DisplayFolder;

		protected override void AddChildNodes() {
			// One slicer node is created per slicer, in list order, each with a null parent.
			Nodes.AddRange(from s in _slicers select new SlicerNode(DataEngine, _workbook, Connection, s, Options));
		}

		public override bool AllowDrag => false;
	}

	/// <summary>
	/// Stands for one member value at one drill level of a Tabular hierarchy. A top member carries
	/// the hierarchy column itself. Its children are built on demand and find the column through
	/// their ancestors.
	/// </summary>
	public class TabularMemberNode : OlapNode {
		private TabularDefinition.HierarchyColumn _column;
		private TabularObjectTree.MemberNode _node;
		private int _levelIndex;

		protected TabularMemberNode TabularParent => Parent as TabularMemberNode;

		public TabularDefinition.HierarchyColumn Column {
			get {
				var n = this;
				// Only a node built with the public constructor holds _column. A child built with
				// the internal constructor walks up TabularParent until it reaches a node that has
				// one.
				while ((n._column == null) && (n.TabularParent != null)) {
					n = n.TabularParent;
				}
				return n?._column;
			}
		}

		/// <summary>
		/// This is the position in Column.DrillLevels, with 0 for the first entry. It is not the
		/// LevelColumn.LevelNumber that the child queries use.
		/// </summary>
		public int LevelNumber => _levelIndex;

		public TabularMemberNode(DataEngine dataEngine, Connection connection, OlapNodeOptions options, TabularDefinition.HierarchyColumn column, object value, int levelIndex = 0)
			: base(dataEngine, connection, options, parent: null) {
			_column = column;
			_levelIndex = levelIndex;
			// The column must be non-null and levelIndex must lie within its DrillLevels, because
			// the level name is read from that entry.
			var lvl = (TabularDefinition.LevelColumn)Column.DrillLevels[_levelIndex].Column;
			_node = new TabularObjectTree.MemberNode(Column.TableName, Column.HierarchyName, lvl.LevelName, value, true);
			Init();
		}

		internal TabularMemberNode(DataEngine dataEngine, Connection connection, OlapNodeOptions options, TabularMemberNode parent, int levelIndex, TabularObjectTree.MemberNode node)
			: base(dataEngine, connection, options, parent) {
			_levelIndex = levelIndex;
			_node = node;
			// Init needs Column, which for a child comes from its parents, so the base constructor
			// must already have set Parent.
			Init();
		}

		private void Init() {
			Caption = Tabular.TabularCaptionHelper.GetCaption(DataEngine.CurrentCulture, _node.Value);

			var tbl = DataEngine.GetTableProp(Connection, _node.Table, "XL3_TABLE_QUERY_NAME");
			var flt = DataEngine.GenerateDaxFilter(Connection, _node.Table, GetParents());
			// The unique name is a DAX filter on the table's query name, built from this node's
			// value and every ancestor's value, so it encodes the member's whole path.
			UniqueName = DataEngine.CreateDaxColonFilter(Connection, tbl, flt);

			var childrenInfo = GetChildrenInfo();
			// The node flags itself for lazy loading only when the children query reports, in
			// Item2, that there are children; Item1 is not used here.
			if ((childrenInfo != null) && childrenInfo.Item2) {
				FlagForLazyLoading();
			}
		}

		private Tuple<string, bool> GetChildrenInfo() {
			// The range runs from this node's own level number to the last drill level's number,
			// while AddChildNodes starts one drill level further down.
			var fromLvl = ((TabularDefinition.LevelColumn)Column.DrillLevels[_levelIndex].Column).LevelNumber;
			var toLvl = ((TabularDefinition.LevelColumn)Column.DrillLevels[Column.DrillLevels.Count - 1].Column).LevelNumber;
			return _node.GetChildrenInfo(DataEngine, Connection, fromLvl, toLvl);
		}

		public override OlapObjectType Type => OlapObjectType.Member;
		public override OlapObjectImageType Image => OlapObjectImageType.Member;
		public override bool AllowDrag => false;

		private Dictionary<string, object> GetParents() {
			var lvls = new Dictionary<string, object>();
			// The walk starts at this node itself, so the result includes its own value as well as
			// its parents'. For a month "Jan" under year 2020 it is {year column: 2020, month
			// column: Jan}. If two levels map to the same column, the ancestor's value is written
			// last and wins.
			for (var n = this; n != null; n = n.TabularParent) {
				var col = DataEngine.GetTableHierarchyLevelProp(Connection, n._node.Table, n._node.Hierarchy, n._node.Level, "XL3_TABLEHIERLVL_COLUMN");
				lvls[col] = n._node.Value;
			}
			return lvls;
		}

		protected override void AddChildNodes() {
			// A node at the last drill level gets no children. With three drill levels, only
			// indexes 0 and 1 can expand.
			if (_levelIndex < (Column.DrillLevels.Count - 1)) {
				var fromLvl = ((TabularDefinition.LevelColumn)Column.DrillLevels[_levelIndex + 1].Column).LevelNumber;
				var toLvl = ((TabularDefinition.LevelColumn)Column.DrillLevels[Column.DrillLevels.Count - 1].Column).LevelNumber;

				var children = _node.GetChildren(DataEngine, Connection, GetParents(), fromLvl, toLvl);
				// Each child is one drill level deeper and has this node as its parent, so its
				// Column and filters come from this chain.
				Nodes.AddRange(children.Select(n => new TabularMemberNode(DataEngine, Connection, Options, parent: this, levelIndex: _levelIndex + 1, node: n)));
			}
		}

		public override string ToString() {
			return Caption;
		}
	}

	public class TupleSetNode : OlapNode {
		private Data.ReportDefinition.TupleSet _tupleset;

		public TupleSetNode(DataEngine dataEngine, Connection connection, Data.ReportDefinition.TupleSet tupleset, OlapNodeOptions options)
			: base(dataEngine, connection, options, parent: null) {
			_tupleset = tupleset;
			UniqueName = _tupleset.UniqueName;
			Caption = _tupleset.Caption;
		}

		public override OlapObjectType Type => OlapObjectType.TupleSet;
		/// <summary>
		/// A tuple set reports its own object type but shares the named-set image.
		/// </summary>
		public override OlapObjectImageType Image => OlapObjectImageType.NamedSet;

		protected override void AddChildNodes() {
		}

		public override bool AllowDrag => true;

		public override string ToString() {
			return Caption;
		}

		public string[] GetDimensions() {
			// The tuple set's own Dimensionality array is returned as it is.
			return _tupleset.Dimensionality;
		}
	}

	public class CubeLevelTree : OlapTree {
		private IEnumerable<Connection> _connections;
		private string[] _includedHierarchies;
		private string[] _excludedHierarchies;
		private bool _includeConnectionLevel;

		public CubeLevelTree(int langID, string[] includedHierarchies, string[] excludedHierarchies) : base(langID) {
			_includedHierarchies = includedHierarchies;
			_excludedHierarchies = excludedHierarchies;
			// Hierarchies show their levels, but levels do not list members, so the tree stops at
			// level depth.
			Options.LevelsShowMembers = false;
			Options.HierarchiesShowLevels = true;
		}

		public CubeLevelTree(int langID) : this(langID, null, null) {
		}

		public void SetExcludedHierarchies(string[] excludedHierarchies) {
			_excludedHierarchies = excludedHierarchies;
		}

		public void SetVisibleMeasureGroups(string[] visibleMeasureGroups) {
			Options.VisibleMeasureGroups = visibleMeasureGroups;
		}

		public void SetOlapContext(DataEngine dataEngine, Connection connection) {
			DataEngine = dataEngine;
			Connection = connection;
			// With one connection, the cube's contents form the top level and no connection node
			// is shown; a null connection leaves _connections null.
			_includeConnectionLevel = false;
			_connections = (connection == null) ? null : new[] { connection };
		}

		public void SetOlapContext(DataEngine dataEngine, IEnumerable<Connection> connections) {
			DataEngine = dataEngine;
			// Connection takes the first element before nulls are filtered out, so it can be null
			// even when later connections exist.
			Connection = connections.FirstOrDefault();
			_includeConnectionLevel = true;
			// The filter is a deferred LINQ query, so it is evaluated each time the tree
			// enumerates the connections.
			_connections = connections.Where(c => c != null);
		}

		protected override void InsertTopLevelNodes() {
			IEnumerable<OlapNode> children;
			if (_includeConnectionLevel) {
				// This branch shows one CubeNode per connection at the top level, and the
				// hierarchy filters are passed down to each cube node.
				children = GetCubeNodes(DataEngine, _connections, _includedHierarchies, _excludedHierarchies, Options);
			} else {
				children = CubeTree.GetTopLevelNodes(DataEngine, Connection, null, Options, _includedHierarchies, _excludedHierarchies);
			}

			Nodes.AddRange(children);
		}

		internal static IEnumerable<CubeNode> GetCubeNodes(DataEngine dataEngine, IEnumerable<Connection> connections, string[] includedHierarchies, string[] excludedHierarchies, OlapNodeOptions options) {
			// A missing engine, connection list or options gives null instead of an empty
			// sequence.
			if (dataEngine == null || connections == null || options == null) return null;
			// The Select is deferred, so every enumeration builds new CubeNode objects.
			return connections.Select(conn => new CubeNode(dataEngine, conn, includedHierarchies, excludedHierarchies, options));
		}
	}

	public class DisplayFolderTree : OlapTree {
		public DisplayFolderTree(int langID) : base(langID) {
			// Folder nodes here do not expand into their contents, so the tree shows folders only.
			Options.DisplayFoldersShowChildren = false;
		}

		public bool ShowAllNode { get; set; }

		public void SetOlapContext(DataEngine dataEngine, Connection connection) {
			DataEngine = dataEngine;
			Connection = connection;
		}

		protected override void InsertTopLevelNodes() {
			// Collect all display folders, preferring Measure metadata
			// then NamedSets, then Dimensions, then Hierarchies

			IEqualityComparer<IDisplayFolderedMetadata> comparer = new DisplayFolderComparer();

			IOrderedEnumerable<IDisplayFolderedMetadata> ordered =
				from a in
					DataEngineExtensions.GetMeasuresMetadata(DataEngine, Connection).Cast<IDisplayFolderedMetadata>().Concat(
					DataEngineExtensions.GetNamedSetsMetadata(DataEngine, Connection).Concat<IDisplayFolderedMetadata>(
					DataEngineExtensions.GetDimensionsMetadata(DataEngine, Connection, null, null).Concat<IDisplayFolderedMetadata>(
					DataEngineExtensions.GetHierarchiesMetadata(DataEngine, Connection)))).Distinct(comparer)
				orderby a.DisplayFolder
				select a;

			var manager = new DisplayFolderManager<IDisplayFolderedMetadata>('\\', ';');
			manager.AddRange(ordered);
			// Each top-level folder becomes a plain FolderNode with no parent.
			Nodes.AddRange(from pair in manager.GetFolders() select new FolderNode(DataEngine, Connection, parent: null, parentFolderPath: null, pair.Key, pair.Value, Options));
		}

		private class DisplayFolderComparer : IEqualityComparer<IDisplayFolderedMetadata> {
			public bool Equals(IDisplayFolderedMetadata x, IDisplayFolderedMetadata y) {
				// Two nulls count as equal; a null and a non-null item never do.
				if ((x == null) != (y == null)) return false;
				if (x == null) return true;
				return x.DisplayFolder == y.DisplayFolder;
			}

			public int GetHashCode(IDisplayFolderedMetadata obj) {
				return obj.DisplayFolder.GetHashCode();
			}
		}
	}

	public class MeasureDisplayFolderTree : OlapTree {
		public MeasureDisplayFolderTree(int langID) : base(langID) {
			Options.DisplayFoldersShowChildren = false;
		}

		public bool ShowAllNode { get; set; }

		public void SetOlapContext(DataEngine dataEngine, Connection connection) {
			DataEngine = dataEngine;
			Connection = connection;
		}

		protected override void InsertTopLevelNodes() {
			IEqualityComparer<MeasureMetadata> comparer = new MeasureDisplayFolderComparer();

			// Only measures are read, one per distinct display folder, and they are sorted by
			// folder string before grouping.
			IOrderedEnumerable<MeasureMetadata> ordered = from a in DataEngineExtensions.GetMeasuresMetadata(DataEngine, Connection).Distinct(comparer)
			                                              orderby a.DisplayFolder
			                                              select a;

			var manager = new DisplayFolderManager<IMeasureBaseMetadata>('\\', ';');
			manager.AddRange(ordered);
			// The top-level folders are measure folder nodes, so what they hold comes from measure
			// metadata alone.
			Nodes.AddRange(from pair in manager.GetFolders() select new MeasureFolderNode(DataEngine, Connection, parentNode: null, parentFolderPath: null, pair.Key, pair.Value, Options));
		}

		private class MeasureDisplayFolderComparer : IEqualityComparer<MeasureMetadata> {
			public bool Equals(MeasureMetadata x, MeasureMetadata y) {
				if ((x == null) != (y == null)) return false;
				if (x == null) return true;
				return x.DisplayFolder == y.DisplayFolder;
			}

			public int GetHashCode(MeasureMetadata obj) {
				return obj.DisplayFolder.GetHashCode();
			}
		}
	}

	public class MeasureGroupTree : OlapTree {
		public MeasureGroupTree(int langID) : base(langID) {
		}

		public bool ShowAllNode { get; set; }

		public void SetOlapContext(DataEngine dataEngine, Connection connection, bool showAllNode) {
			DataEngine = dataEngine;
			Connection = connection;
			// Each call turns off measure-group children, so the filter in InsertTopLevelNodes
			// applies unless the option is changed after this call.
			Options.MeasureGroupsShowChildren = false;
			ShowAllNode = showAllNode;
		}
		protected override void InsertTopLevelNodes() {
			if(ShowAllNode) {
				// The All node is added first, ahead of the measure groups.
				Nodes.Add(new AllNode(DataEngine, Connection, Options));
			}

			IEnumerable<OlapNode> pChildren = MeasuresDimensionNode.GetChildNodes(DataEngine, Connection, null, Options);

			if (!Options.MeasureGroupsShowChildren) {
				// With children off, only MeasureGroupNode items from the measures dimension are
				// kept, and every other kind of node is dropped.
				pChildren = pChildren.OfType<MeasureGroupNode>();
			}

			Nodes.AddRange(pChildren);
		}
	}
}
