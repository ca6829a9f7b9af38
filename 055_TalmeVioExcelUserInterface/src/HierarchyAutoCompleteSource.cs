/*
 * Feeds autocomplete with hierarchy captions, each paired with its hierarchy unique name. When two
 * captions are the same, the dimension caption is added in parentheses, and hierarchies whose
 * unique name is on the exclusion list are marked inactive.
 */
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data;

namespace TalmeVio.Excel.UserInterface
{
	public class HierarchyAutoCompleteSource : OlapAutoCompleteSource
	{
		private string[] _excludedHierarchies;

		public void SetExcludedHierarchies(string[] excludedHierarchies)
		{
			// A null list becomes an empty array so that the Contains check in IsPairActive always
			// has a list, and UpdateItems then refreshes the items.
			_excludedHierarchies = excludedHierarchies ?? new string[0];
			UpdateItems();
		}

		public HierarchyAutoCompleteSource(DataEngine dataEngine, Connection connection, string[] excludedHierarchies)
		{
			_excludedHierarchies = excludedHierarchies ?? new string[0];
			Initialise(dataEngine, connection);
		}

		protected override IEnumerable<KeyValuePair<string, string>> GetBackwardsLookupItems(DataEngine dataEngine, Connection connection)
		{
			return dataEngine.GetHierarchies(connection).Select(m => new KeyValuePair<string, string>(m["HIERARCHY_CAPTION"], m["HIERARCHY_UNIQUE_NAME"]));
		}

		protected override string ResolveDuplicateCaption(DataEngine dataEngine, Connection connection, string caption, string uniqueName)
		{
			// The caption is followed by the caption of the hierarchy's dimension; for example,
			// caption "Year" in dimension "Date" becomes "Year (Date)".
			return caption + " (" + dataEngine.GetDimProp(connection, dataEngine.GetHierProp(connection, uniqueName, "DIMENSION_UNIQUE_NAME"), "DIMENSION_CAPTION") + ")";
		}

		protected override bool IsPairActive(KeyValuePair<string, string> backwardsLookupPair)
		{
			return !_excludedHierarchies.Contains(backwardsLookupPair.Value);
		}
	}
}
