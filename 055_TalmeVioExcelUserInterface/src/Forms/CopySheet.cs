/*
 * Lists the open workbooks plus a "new book" entry, and for the chosen book its worksheets plus an
 * "end" entry. Both extra entries are plain strings, so the as-casts in Workbook and Worksheet
 * return null for them, which is what IsNewBook and IsSheetEnd test. Each change of book refills
 * the sheet list and reselects the end entry.
 */
using System.Linq;
using System.Windows.Forms;
using TalmeVio.Resources;
using Workbook = TalmeVio.Excel.Model.Workbook;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;
using Worksheet = TalmeVio.Excel.Model.Worksheet;

namespace TalmeVio.Excel.UserInterface.Forms
{
	/// <summary>
	/// Chooses where the selected sheets are copied: an open workbook or a new one (IsNewBook), before which sheet or at
	/// the end (IsSheetEnd), and whether their ranges keep pointing at the source (LeaveRanges).
	/// </summary>
	public class CopySheet : BaseForm
	{
		private readonly ComboBox _books = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Top };
		private readonly ListBox _sheets = new ListBox { Dock = DockStyle.Fill };
		private readonly CheckBox _leaveRanges = new CheckBox { Text = TextResources.GetString("LeaveRanges"), Dock = DockStyle.Bottom };
		private readonly string _newBook = TextResources.GetString("NewBook");
		private readonly string _end = TextResources.GetString("MoveToEnd");

		public CopySheet(WorkbookSet workbookSet)
		{
			Text = TextResources.GetString("CopySheet");
			_books.Items.AddRange(workbookSet.Cast<object>().ToArray());
			_books.Items.Add(_newBook);
			_books.DisplayMember = "Name";
			// Attached before the initial SelectedItem is set below, so that selection already
			// fills the sheet list. For the new-book entry the list holds only the end entry.
			_books.SelectedIndexChanged += (s, e) =>
			{
				_sheets.Items.Clear();
				if (Workbook != null)
					_sheets.Items.AddRange(Workbook.Worksheets.Cast<object>().ToArray());
				_sheets.Items.Add(_end);
				_sheets.SelectedItem = _end;
			};
			_sheets.DisplayMember = "Name";
			_books.SelectedItem = workbookSet.GetWorkbook();
			var ok = new Button { Text = TextResources.GetString("OK"), DialogResult = DialogResult.OK };
			var cancel = new Button { Text = TextResources.GetString("Cancel"), DialogResult = DialogResult.Cancel };
			var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 32 };
			buttons.Controls.AddRange(new Control[] { cancel, ok });
			AcceptButton = ok;
			CancelButton = cancel;
			Controls.Add(_sheets);
			Controls.Add(_books);
			Controls.Add(_leaveRanges);
			Controls.Add(buttons);
		}

		/// <summary>
		/// Also true when no book is selected at all, since SelectedItem is then null.
		/// </summary>
		public bool IsNewBook => Workbook == null;

		public Workbook Workbook => _books.SelectedItem as Workbook;

		/// <summary>
		/// Likewise true when no sheet is selected.
		/// </summary>
		public bool IsSheetEnd => Worksheet == null;

		public Worksheet Worksheet => _sheets.SelectedItem as Worksheet;

		public bool LeaveRanges => _leaveRanges.Checked;
	}
}
