/*
 * Shows a modal checklist of a query's numeric columns and returns the ones the user ticks.
 * Columns already in the current selection start ticked. The static ShowDialog builds and shows
 * the form, and it reads CheckedItems only after OK. On cancel it hands back the caller's list, or
 * an empty list when that list was null.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Resources;

namespace TalmeVio.Excel.UserInterface.Forms
{
	/// <summary>
	/// Picks the measure columns of a table-based chart: the numeric columns of the query, ticked when already chosen.
	/// </summary>
	public class TableMeasureSelectionForm : BaseForm
	{
		/// <summary>
		/// Each RowsetColumn item is listed by its Caption property, and a single click toggles its
		/// tick.
		/// </summary>
		private readonly CheckedListBox _columns = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, DisplayMember = "Caption" };

		private TableMeasureSelectionForm(List<RowsetColumn> columns, List<RowsetColumn> selected)
		{
			Text = TextResources.GetString("Measures");
			ClientSize = new Size(280, 320);
			// Non-numeric columns get no row, so a non-numeric column in the old selection is left
			// out of the result after OK.
			foreach (var column in columns.Where(c => c.DataType == DataTypes.Numeric))
				_columns.Items.Add(column, selected != null && selected.Contains(column));
			var ok = new Button { Text = TextResources.GetString("OK"), DialogResult = DialogResult.OK };
			var cancel = new Button { Text = TextResources.GetString("Cancel"), DialogResult = DialogResult.Cancel };
			var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 32 };
			buttons.Controls.AddRange(new Control[] { cancel, ok });
			AcceptButton = ok;
			CancelButton = cancel;
			Controls.Add(_columns);
			Controls.Add(buttons);
		}

		/// <summary>The measure columns ticked by the user; the current selection when cancelled.</summary>
		public static List<RowsetColumn> ShowDialog(List<RowsetColumn> columns, List<RowsetColumn> selected)
		{
			using (var form = new TableMeasureSelectionForm(columns, selected))
			{
				if (form.ShowDialog() != DialogResult.OK)
					return selected ?? new List<RowsetColumn>();
				// Each item is a RowsetColumn, so the cast holds. The result follows the query's
				// column order, not the order of the old selection.
				return form._columns.CheckedItems.Cast<RowsetColumn>().ToList();
			}
		}
	}
}
