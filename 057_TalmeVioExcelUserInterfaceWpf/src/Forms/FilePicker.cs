/*
 * Shows a save or open file dialog, chosen by ForWriting, seeded with Filename and with a filter
 * built from FileExtensions.
 */
using System;
using Microsoft.Win32;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
	internal class FilePicker : IFilePicker
	{
		public string[] FileExtensions { get; set; }

		public string Filename { get; set; }

		public bool ForWriting { get; set; }

		#region IForm information to implement interfaces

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

		public bool? ShowDialog()
		{
			FileDialog dialog;
			if (ForWriting)
			{
				dialog = new SaveFileDialog();
			}
			else
			{
				dialog = new OpenFileDialog();
			}

			dialog.FileName = Filename;
			// Entries are joined with "|", so each entry must already be a description|pattern
			// pair; for example {"Excel|*.xlsx", "All|*.*"} gives "Excel|*.xlsx|All|*.*".
			dialog.Filter = (FileExtensions == null ? "(*.*) All Files|*.*" : string.Join("|", FileExtensions));

			// Filename changes only when the user confirms; a cancelled dialog returns false,
			// never null.
			if (dialog.ShowDialog() == true)
			{
				Filename = dialog.FileName;
				return true;
			}

			return false;
		}

		#endregion
	}
}
