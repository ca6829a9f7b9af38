using System;
using System.Windows.Forms;
using TalmeVio.Data;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.View.Tabular;
using Workbook = TalmeVio.Excel.Model.Workbook;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.Controls.Tabular
{
	/// <summary>
	/// Picks the members a table column is filtered on: the column's values on the left, the
	/// chosen criteria on the right. A double-click or a drag moves a value across.
	/// </summary>
	public class TabularMemberPicker : UserControl
	{
		private readonly SplitContainer _split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Vertical };
		private readonly TabularMemberBrowser _browser = new TabularMemberBrowser { Dock = DockStyle.Fill, AllowDragMember = true };
		private readonly TabularMemberSelections _selections = new TabularMemberSelections
		{
			Dock = DockStyle.Fill, AllowDrop = true, AllowDropMember = true, AutoScroll = true,
			BackColor = System.Drawing.SystemColors.ControlLightLight, BorderStyle = BorderStyle.FixedSingle,
		};

		public TabularMemberPicker()
		{
			_split.Panel1.Controls.Add(_browser);
			_split.Panel2.Controls.Add(_selections);
			Controls.Add(_split);
			_browser.ItemDoubleClick += (s, e) => { if (e.Control is IMember member) _selections.AddItem(member); };
			_selections.Changed += (s, e) => Changed?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>Raised when the column's criteria change.</summary>
		public event EventHandler Changed;

		public void Init(WorkbookSet wbs, Workbook wb, Connection conn)
		{
			_browser.Init(wbs, conn);
			_selections.Init(wbs, wb, conn);
		}

		/// <summary>Lists the column's values and shows its criteria.</summary>
		public void SetColumn(MemberColumn col)
		{
			_browser.SetColumn(col.TableName, col.ColumnName);
			_selections.SetColumn(col);
		}

		public void Clear()
		{
			_browser.Clear();
			_selections.Clear();
		}
	}
}
