namespace TalmeVio.Excel.UserInterface
{
	using System;
	using System.Windows.Forms;

	/// <summary>
	/// A text column whose editing control has a small "..." button at its right; the button raises
	/// TextBoxWithButtonEditingControl.ButtonClicked so the grid's owner can open a picker for the cell.
	/// </summary>
	public class TextBoxWithButtonColumn : DataGridViewColumn
	{
		public TextBoxWithButtonColumn()
			: base(new TextBoxWithButtonCell())
		{
		}
	}

	/// <summary>
	/// A text cell edited with a TextBoxWithButtonEditingControl.
	/// </summary>
	public class TextBoxWithButtonCell : DataGridViewTextBoxCell
	{
		public override Type EditType => typeof(TextBoxWithButtonEditingControl);
	}

	/// <summary>
	/// The grid's text editing control with a button docked at the right. The sender of ButtonClicked is the
	/// editing control itself.
	/// </summary>
	public class TextBoxWithButtonEditingControl : DataGridViewTextBoxEditingControl
	{
		private readonly Button _button;

		public event EventHandler ButtonClicked;

		public TextBoxWithButtonEditingControl()
		{
			_button = new Button { Text = "...", Dock = DockStyle.Right, Width = 20, Cursor = Cursors.Default, TabStop = false };
			_button.Click += (s, e) => ButtonClicked?.Invoke(this, EventArgs.Empty);
			Controls.Add(_button);
		}
	}
}
