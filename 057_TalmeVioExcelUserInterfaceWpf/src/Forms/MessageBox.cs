/*
 * Adapts the WPF message box to a form whose ShowDialog returns a three-state answer.
 */
using System;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
	public class MessageBox : IMessageBox
	{
		public event EventHandler Closed;

		public void Close()
		{
			throw new System.NotImplementedException();
		}

		public void Hide()
		{
			throw new System.NotImplementedException();
		}

		public void Show()
		{
			throw new System.NotImplementedException();
		}

		public string Caption { get; set; }

		public string Text { get; set; }

		public System.Windows.MessageBoxButton Button { get; set; }

		public System.Windows.MessageBoxImage Icon { get; set; }

		public bool? ShowDialog()
		{
			var result = System.Windows.MessageBox.Show(Text, Caption, Button, Icon);
			// OK and Yes map to true and No to false. Cancel gives null only with YesNoCancel, so
			// Cancel under OKCancel gives false. Any other result gives null.
			switch (result)
			{
				case System.Windows.MessageBoxResult.OK:
				case System.Windows.MessageBoxResult.Yes:
					return true;

				case System.Windows.MessageBoxResult.Cancel:
					if (Button == System.Windows.MessageBoxButton.YesNoCancel)
						return null;
					return false;

				case System.Windows.MessageBoxResult.No:
					return false;

				default:
					return null;
			}
		}
	}
}
