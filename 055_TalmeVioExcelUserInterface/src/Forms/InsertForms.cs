using System.Text.RegularExpressions;
using System.Windows.Forms;
using TalmeVio.Resources;
using TalmeVio.ViewModel.Forms;
using Range = TalmeVio.Excel.Model.Range;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.Forms
{
	/// <summary>Inserts a member navigation formula (IInsertMemberNavigate) at the cell the form chooses.</summary>
	public class InsertMemberNavigate : VueFormHost<IInsertMemberNavigate>
	{
		private WorkbookSet _workbookSet;

		public void InitInsertMemberNavigate(WorkbookSet workbookSet)
		{
			_workbookSet = workbookSet;
			Owner = workbookSet.Hwnd;
		}

		protected override void Configure(IInsertMemberNavigate form)
		{
			var book = _workbookSet.GetWorkbook();
			form.Init(book, book.Connections, _workbookSet.ActiveCell);
		}

		protected override void Accept(IInsertMemberNavigate form) => form.Destination.Formula = form.Formula;
	}

	/// <summary>Inserts a member property lookup formula (IInsertMemberProperty) at the cell the form chooses.</summary>
	public class InsertMemberProperty : VueFormHost<IInsertMemberProperty>
	{
		private WorkbookSet _workbookSet;

		private Range _existing;

		public void InitInsertMemberProperty(WorkbookSet workbookSet)
		{
			_workbookSet = workbookSet;
			Owner = workbookSet.Hwnd;
		}

		/// <summary>Edits the lookup formula of the cell given (the form starts from it and writes back to it).</summary>
		public void EditExisting(Range cell) => _existing = cell;

		protected override void Configure(IInsertMemberProperty form)
		{
			var book = _workbookSet.GetWorkbook();
			form.Init(book, book.Connections, _existing ?? _workbookSet.ActiveCell);
		}

		protected override void Accept(IInsertMemberProperty form) => form.Destination.Formula = form.GenerateFormula();
	}

	/// <summary>Inserts (or, given the cell, edits) the link of a cell through the link form (IInsertLink).</summary>
	public class InsertLinkForm : VueFormHost<IInsertLink>
	{
		private readonly Range _range;

		public InsertLinkForm(WorkbookSet workbookSet) : this(workbookSet, workbookSet.ActiveCell)
		{
		}

		public InsertLinkForm(WorkbookSet workbookSet, Range range)
		{
			_range = range;
			Owner = workbookSet.Hwnd;
		}

		protected override void Configure(IInsertLink form) => form.Init(_range);
	}

	/// <summary>
	/// Builds an XL3WebReportLink formula: the address of the web report, the text shown in the cell and whether the
	/// link logs off. Editing a cell starts from the quoted arguments of its formula. Read Formula after OK.
	/// </summary>
	public class InsertWebReportLink : BaseForm
	{
		private readonly TextBox _url = new TextBox { Dock = DockStyle.Fill };
		private readonly TextBox _caption = new TextBox { Dock = DockStyle.Fill };
		private readonly CheckBox _logoff = new CheckBox { Text = TextResources.GetString("Logoff"), Dock = DockStyle.Fill };

		public string Formula { get; private set; }

		public InsertWebReportLink(WorkbookSet workbookSet) : this(workbookSet, null)
		{
		}

		public InsertWebReportLink(WorkbookSet workbookSet, Range range)
		{
			Text = TextResources.GetString("InsertWebReportLink");
			var panel = new TableLayoutPanel { ColumnCount = 2, Dock = DockStyle.Fill };
			panel.Controls.Add(new Label { Text = TextResources.GetString("Url"), AutoSize = true }, 0, 0);
			panel.Controls.Add(_url, 1, 0);
			panel.Controls.Add(new Label { Text = TextResources.GetString("Caption"), AutoSize = true }, 0, 1);
			panel.Controls.Add(_caption, 1, 1);
			panel.Controls.Add(_logoff, 1, 2);
			var ok = new Button { Text = TextResources.GetString("OK"), DialogResult = DialogResult.OK };
			var cancel = new Button { Text = TextResources.GetString("Cancel"), DialogResult = DialogResult.Cancel };
			ok.Click += (s, e) =>
			{
				if (_url.Text.Trim().Length == 0)
				{
					DialogResult = DialogResult.None;
					return;
				}
				Formula = "=XL3WebReportLink(" + Quote(_url.Text.Trim()) + "," + Quote(_caption.Text) + "," + (_logoff.Checked ? "TRUE" : "FALSE") + ")";
			};
			var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 32 };
			buttons.Controls.AddRange(new Control[] { cancel, ok });
			AcceptButton = ok;
			CancelButton = cancel;
			Controls.Add(panel);
			Controls.Add(buttons);

			var existing = range?.Formula ?? "";
			if (existing.IndexOf("XL3WebReportLink(", System.StringComparison.OrdinalIgnoreCase) >= 0)
			{
				var args = Regex.Matches(existing, "\"((?:[^\"]|\"\")*)\"");
				if (args.Count > 0) _url.Text = args[0].Groups[1].Value.Replace("\"\"", "\"");
				if (args.Count > 1) _caption.Text = args[1].Groups[1].Value.Replace("\"\"", "\"");
				_logoff.Checked = existing.ToUpperInvariant().Contains(",TRUE");
			}
		}

		private static string Quote(string s) => "\"" + s.Replace("\"", "\"\"") + "\"";
	}
}
