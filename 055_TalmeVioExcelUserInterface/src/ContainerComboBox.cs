using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace TalmeVio.Excel.UserInterface
{
	/// <summary>
	/// A ComboBox whose drop-down part is a control made by the derived class (a tree, a list, a
	/// panel of buttons) instead of the usual item list.
	/// </summary>
	public abstract class ContainerComboBox : ComboBox
	{
		private readonly ToolStripDropDown _dropDown;
		private readonly ToolStripControlHost _host;

		protected ContainerComboBox()
		{
			// The contained control is made here, so derived constructors can already use it.
			ContainedControl = CreateContainedControl();
			_host = new ToolStripControlHost(ContainedControl) { AutoSize = false, Margin = Padding.Empty, Padding = Padding.Empty };
			_dropDown = new ToolStripDropDown { Padding = Padding.Empty, AutoClose = true };
			_dropDown.Items.Add(_host);
			_dropDown.Opened += (s, e) => ContainerDropDownOpened?.Invoke(this, EventArgs.Empty);
			_dropDown.Closed += (s, e) => ContainerDropDownClosed?.Invoke(this, EventArgs.Empty);
			_dropDown.Closing += (s, e) => { if (!CloseOnFirstClick && e.CloseReason == ToolStripDropDownCloseReason.AppClicked) e.Cancel = true; };
			AllowTyping = GetDefaultAllowTyping();
			DropDownHeight = GetDefaultDropDownHeight();
			DropDownWidth = GetDefaultDropDownWidth();
		}

		protected abstract Control CreateContainedControl();

		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		protected Control ContainedControl { get; private set; }

		/// <summary>Whether text may be typed into the edit part; when false any click opens the drop-down.</summary>
		public bool AllowTyping { get; set; }

		/// <summary>Whether the first click outside the open drop-down closes it.</summary>
		[DefaultValue(true)]
		public bool CloseOnFirstClick { get; set; } = true;

		/// <summary>Set by derived classes once they have checked the typed text.</summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public bool IsValid { get; set; } = true;

		public event EventHandler ContainerDropDownOpened;
		public event EventHandler ContainerDropDownClosed;

		protected virtual bool GetDefaultAllowTyping() => true;
		protected virtual int GetDefaultDropDownHeight() => 106;
		protected virtual int GetDefaultDropDownWidth() => Width;

		public void ShowDropDown()
		{
			if (_dropDown.Visible)
				return;
			_host.Size = new System.Drawing.Size(Math.Max(DropDownWidth, Width), DropDownHeight);
			_dropDown.Show(this, 0, Height);
			ContainedControl.Focus();
		}

		public void HideDropDown()
		{
			if (_dropDown.Visible)
				_dropDown.Close(ToolStripDropDownCloseReason.CloseCalled);
		}

		private const int WM_LBUTTONDOWN = 0x201, WM_LBUTTONDBLCLK = 0x203;

		protected override void WndProc(ref Message m)
		{
			// Clicks on the drop-down button (or anywhere, when typing is off) open our drop-down
			// instead of the ComboBox's own list.
			if (m.Msg == WM_LBUTTONDOWN || m.Msg == WM_LBUTTONDBLCLK)
			{
				int x = unchecked((short)(long)m.LParam);
				if (!AllowTyping || x >= Width - SystemInformation.VerticalScrollBarWidth - 2)
				{
					Focus();
					if (_dropDown.Visible) HideDropDown(); else ShowDropDown();
					return;
				}
			}
			base.WndProc(ref m);
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			if (e.KeyCode == Keys.F4 || (e.Alt && e.KeyCode == Keys.Down))
			{
				ShowDropDown();
				e.Handled = true;
				return;
			}
			base.OnKeyDown(e);
		}

		protected override void OnKeyPress(KeyPressEventArgs e)
		{
			if (!AllowTyping)
				e.Handled = true;
			base.OnKeyPress(e);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				_dropDown.Dispose();
			base.Dispose(disposing);
		}
	}
}
