/*
 * Shows one of the grid's offline writes at a time in a read-only text box, and Previous and Next
 * move the position. All navigation goes through Show, which rereads the grid's write list on
 * every call and clamps the requested position.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using TalmeVio.Resources;
using Grid = TalmeVio.Model.Grid;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.Forms
{
	/// <summary>
	/// The details of one offline write held against a grid (cell, tuple, old and new value, allocation), with
	/// Previous / Next to step through the grid's writes; opened at the write picked in the list.
	/// </summary>
	public class OfflineWritebackDetailsForm : BaseForm
	{
		private readonly Grid _grid;
		private readonly TextBox _details = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false };
		private readonly Button _previous = new Button { Text = "<" };
		private readonly Button _next = new Button { Text = ">" };
		private int _index;

		public OfflineWritebackDetailsForm(WorkbookSet workbookSet, Grid grid, int index)
		{
			_grid = grid;
			Text = TextResources.GetString("OfflineWriteback");
			ClientSize = new Size(420, 260);
			var close = new Button { Text = TextResources.GetString("Close"), DialogResult = DialogResult.Cancel };
			var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 32 };
			// Right-to-left flow places the first control added at the right, so from left to
			// right the buttons read <, >, Close.
			buttons.Controls.AddRange(new Control[] { close, _next, _previous });
			CancelButton = close;
			_previous.Click += (s, e) => Show(_index - 1);
			_next.Click += (s, e) => Show(_index + 1);
			Controls.Add(_details);
			Controls.Add(buttons);
			Show(index);
		}

		private void Show(int index)
		{
			var writes = _grid.OfflineWrites;
			// Clamps the position into range. With 3 writes, 5 becomes 2 and -1 becomes 0. With no
			// writes it is 0, and both arrows end up disabled.
			_index = writes.Count == 0 ? 0 : System.Math.Max(0, System.Math.Min(index, writes.Count - 1));
			_previous.Enabled = _index > 0;
			_next.Enabled = _index < writes.Count - 1;
			if (writes.Count == 0)
			{
				_details.Text = string.Empty;
				return;
			}
			var write = writes[_index];
			// Null lines, such as a missing cell address or allocation method, are dropped, so the
			// later lines move up.
			_details.Lines = new[]
			{
				string.Format("{0} / {1}", _index + 1, writes.Count),
				write.CellAddress,
				string.Join(", ", write.Tuple ?? new string[0]),
				string.Format("{0} -> {1}", write.InitialValue, write.NewValue),
				write.AllocationMethod,
			}.Where(l => l != null).ToArray();
		}
	}
}
