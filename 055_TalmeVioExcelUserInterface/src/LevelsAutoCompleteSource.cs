using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data;

namespace TalmeVio.Excel.UserInterface
{
	/// <summary>
	/// Auto-complete source of the levels of one hierarchy: level caption to level unique name.
	/// </summary>
	public class LevelsAutoCompleteSource : OlapAutoCompleteSource
	{
		private readonly string _hierarchyUniqueName;

		public LevelsAutoCompleteSource(DataEngine dataEngine, Connection connection, string hierarchyUniqueName)
		{
			_hierarchyUniqueName = hierarchyUniqueName;
			Initialise(dataEngine, connection);
		}

		protected override IEnumerable<KeyValuePair<string, string>> GetBackwardsLookupItems(DataEngine dataEngine, Connection connection)
		{
			return dataEngine.GetLevels(connection)
				.Where(l => l["HIERARCHY_UNIQUE_NAME"] == _hierarchyUniqueName)
				.Select(l => new KeyValuePair<string, string>(l["LEVEL_CAPTION"], l["LEVEL_UNIQUE_NAME"]));
		}
	}

	/// <summary>
	/// Auto-complete source of the cube's measures: measure caption to measure unique name.
	/// </summary>
	public class MeasuresAutoCompleteSource : OlapAutoCompleteSource
	{
		public MeasuresAutoCompleteSource(DataEngine dataEngine, Connection connection)
		{
			Initialise(dataEngine, connection);
		}

		protected override IEnumerable<KeyValuePair<string, string>> GetBackwardsLookupItems(DataEngine dataEngine, Connection connection)
		{
			return dataEngine.GetMeasures(connection)
				.Select(m => new KeyValuePair<string, string>(m["MEASURE_CAPTION"], m["MEASURE_UNIQUE_NAME"]));
		}
	}

	/// <summary>
	/// Auto-complete source of the nodes a tree view has loaded: caption to unique name.
	/// </summary>
	public class TreeViewAutoCompleteSource : OlapAutoCompleteSource
	{
		private readonly OlapTreeView _treeView;

		public TreeViewAutoCompleteSource(OlapTreeView treeView)
		{
			_treeView = treeView;
			Initialise(null, null);
		}

		protected override IEnumerable<KeyValuePair<string, string>> GetBackwardsLookupItems(DataEngine dataEngine, Connection connection)
		{
			return AllNodes(_treeView.Nodes).Select(n => new KeyValuePair<string, string>(n.Caption, n.UniqueName));
		}

		private static IEnumerable<OlapTreeNode> AllNodes(IEnumerable<OlapTreeNode> nodes)
		{
			return nodes.SelectMany(n => new[] { n }.Concat(AllNodes(n.Nodes)));
		}
	}
}
