using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Excel.UserInterface.Controls.SetFunctions
{
	/// <summary>
	/// The custom measures (a chart's calculated members) that ranking and filter set functions can
	/// be measured by. A custom measure is a pair of its name and unique name; a slice uses one
	/// through a list selection holding the name on the measures hierarchy.
	/// </summary>
	internal static class SetFunctionCommon
	{
		/// <summary>
		/// Lists the custom measures in the combo and selects the one the slice uses, if any;
		/// currentCustomMeasureApplied tells whether the slice uses one.
		/// </summary>
		internal static void SetupCustomMeasures(ComboBox combo, List<KeyValuePair<string, string>> customMeasures, IEnumerable<Dimension> slice, out bool currentCustomMeasureApplied)
		{
			combo.Items.Clear();
			foreach (var measure in customMeasures)
				combo.Items.Add(DropDownWrapperItemHelper.Create(measure, measure.Key));

			var used = slice.SelectMany(d => d.MemberSelections).Select(s => s.Item).OfType<ListSelectionItem>()
				.Select(l => l.GetMembers()).Where(m => m?.Count == 1).Select(m => m[0]).ToList();
			int index = customMeasures.FindIndex(m => used.Contains(m.Key));
			currentCustomMeasureApplied = index >= 0;
			if (combo.Items.Count > 0)
				combo.SelectedIndex = index >= 0 ? index : 0;
		}

		/// <summary>The slice that measures by the custom measure selected in the combo: the measures hierarchy holding that measure alone.</summary>
		internal static IEnumerable<Dimension> GetCustomSlice(DataEngine dataEngine, Connection connection, string measuresHierarchy, ComboBox combo)
		{
			if (combo.SelectedItem == null)
				return Enumerable.Empty<Dimension>();
			var measure = DropDownWrapperItemHelper.GetSelectedValue<KeyValuePair<string, string>>(combo);
			Dimension dimension = dataEngine.InitDimension(connection, measuresHierarchy);
			var item = new ListSelectionItem();
			item.Items.Add(measure.Key);
			dimension.MemberSelections.Add(new MemberSelection(item));
			return new[] { dimension };
		}
	}
}
