/*
 * Holds the colours as boxed Color items in an owner-drawn list box that paints each item as a
 * swatch. Add and Remove change only the list box. The list passed in is copied into it and never
 * altered. Colours builds a fresh list from the current items on each read, so a caller drops a
 * cancelled edit simply by not reading it.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.Forms
{
	/// <summary>
	/// Edits a list of colours (a custom palette): add a colour from the colour dialog, remove the selected one, OK / Cancel.
	/// The edited list is read from Colours.
	/// </summary>
	public class ColourListEditor : BaseForm
	{
		private readonly ListBox _list = new ListBox { Dock = DockStyle.Fill, DrawMode = DrawMode.OwnerDrawFixed };

		public ColourListEditor(WorkbookSet workbookSet, List<Color> colours)
		{
			Text = "Colours";
			ClientSize = new Size(240, 260);
			StartPosition = FormStartPosition.CenterParent;
			_list.Items.AddRange(colours.Cast<object>().ToArray());
			_list.DrawItem += (s, e) =>
			{
				e.DrawBackground();
				// Index is -1 when an empty list is repainted, so only real items get a swatch.
				// The swatch is inset 2 pixels left and right and 1 pixel top and bottom, e.g. a
				// 200×13 item gets a 196×11 fill.
				if (e.Index >= 0)
					using (var brush = new SolidBrush((Color)_list.Items[e.Index]))
						e.Graphics.FillRectangle(brush, e.Bounds.X + 2, e.Bounds.Y + 1, e.Bounds.Width - 4, e.Bounds.Height - 2);
				e.DrawFocusRectangle();
			};

			var add = new Button { Text = "Add..." };
			add.Click += (s, e) =>
			{
				using (var dlg = new ColorDialog())
					if (dlg.ShowDialog(this) == DialogResult.OK)
						_list.Items.Add(dlg.Color);
			};
			var remove = new Button { Text = "Remove" };
			// Without a selection, SelectedIndex is -1 and nothing is removed.
			remove.Click += (s, e) => { if (_list.SelectedIndex >= 0) _list.Items.RemoveAt(_list.SelectedIndex); };
			var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
			var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
			var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 32 };
			buttons.Controls.AddRange(new Control[] { cancel, ok, remove, add });
			AcceptButton = ok;
			CancelButton = cancel;
			Controls.Add(_list);
			Controls.Add(buttons);
		}

		public List<Color> Colours => _list.Items.Cast<Color>().ToList();
	}
}
