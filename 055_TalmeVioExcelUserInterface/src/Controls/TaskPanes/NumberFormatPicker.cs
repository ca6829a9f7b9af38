using System;
using System.Windows.Forms;

namespace TalmeVio.Excel.UserInterface.Controls.TaskPanes
{
	/// <summary>
	/// A small button that drops a menu of common number formats; picking one sets
	/// NumberFormat.
	/// </summary>
	public class NumberFormatPicker : Button
	{
		private static readonly string[] Formats = { "General", "#,##0", "#,##0.00", "0%", "0.00%", "0.00E+00", "dd/mm/yyyy" };
		private readonly ContextMenuStrip _menu = new ContextMenuStrip();

		public NumberFormatPicker()
		{
			Text = "#";
			UseVisualStyleBackColor = true;
			foreach (string format in Formats)
			{
				var item = new ToolStripMenuItem(format);
				item.Click += (s, e) => NumberFormat = ((ToolStripMenuItem)s).Text;
				_menu.Items.Add(item);
			}
		}

		/// <summary>The format last picked; null until one is.</summary>
		public string NumberFormat { get; set; }

		protected override void OnClick(EventArgs e)
		{
			base.OnClick(e);
			_menu.Show(this, 0, Height);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				_menu.Dispose();
			base.Dispose(disposing);
		}
	}
}
