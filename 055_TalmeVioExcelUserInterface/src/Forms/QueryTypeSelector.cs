/*
 * Offers the three data source kinds in a list and preselects the first, so DataSourceType has a
 * value to read even if the user just presses OK. A double-click or OK closes the dialog with OK,
 * and Cancel or Escape closes it with Cancel.
 */
using System.Windows.Forms;
using TalmeVio.Model;
using TalmeVio.Resources;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.Forms
{
	/// <summary>Chooses where a new workbook slicer takes its data from: a cube, a table query or a range. Read DataSourceType after OK.</summary>
	public class QueryTypeSelector : BaseForm
	{
		private readonly ListBox _types = new ListBox { Dock = DockStyle.Fill };

		/// <summary>
		/// Casts the selected item back to the enum, which works because the list holds only the
		/// three enum values added in the constructor.
		/// </summary>
		public DataSourceTypes DataSourceType => (DataSourceTypes)_types.SelectedItem;

		public QueryTypeSelector(WorkbookSet workbookSet)
		{
			Text = TextResources.GetString("DataSource");
			_types.Items.AddRange(new object[] { DataSourceTypes.Cube, DataSourceTypes.TableQuery, DataSourceTypes.Range });
			_types.SelectedIndex = 0;
			// Setting DialogResult on a modal form closes it, so a double-click acts like OK for
			// the entry under the cursor.
			_types.DoubleClick += (s, e) => { DialogResult = DialogResult.OK; };
			var ok = new Button { Text = TextResources.GetString("OK"), DialogResult = DialogResult.OK };
			var cancel = new Button { Text = TextResources.GetString("Cancel"), DialogResult = DialogResult.Cancel };
			var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 32 };
			buttons.Controls.AddRange(new Control[] { cancel, ok });
			AcceptButton = ok;
			CancelButton = cancel;
			Controls.Add(_types);
			Controls.Add(buttons);
		}
	}
}
