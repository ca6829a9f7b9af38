/*
 * Shows an exception through an ExceptionViewModel bound as DataContext. The Exception setter and
 * SetMessageOverride both forward to that view model, so both rely on DataContext never being
 * replaced after construction.
 */
using System;
using System.IO;
using System.Windows;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
	public partial class ExceptionMessageBox : Window, IExceptionMessageBox
	{
		public ExceptionMessageBox(ApplicationContext ctx)
		{
			InitializeComponent();
			DataContext = new ExceptionViewModel(ctx);
		}

		/// <summary>
		/// Appends a timestamped message and stack trace to error.log under local application data,
		/// then recurses so each inner exception gets its own entry; any failure while writing is
		/// swallowed.
		/// </summary>
		private void LogException(Exception ex)
		{
			try
			{
				File.AppendAllText(
					Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\TalmeVio Ltd\TalmeVio Excel Edition\error.log",
					"*** " + DateTime.Now.ToString() + "\n" +
					ex.Message + "\n" +
					ex.StackTrace + "\n\n");
				if (ex.InnerException != null)
				{
					LogException(ex.InnerException);
				}
			}
			catch { }
		}

		public Exception Exception
		{
			set
			{
				(DataContext as ExceptionViewModel).SetException(value);
			}
		}

		public void SetMessageOverride(string messageOverride)
		{
			(DataContext as ExceptionViewModel).SetMessageOverride(messageOverride);
		}

		private void SetIgnoreUntilInteraction(object sender, RoutedEventArgs e)
		{
			FormExtensions.MessageBoxesDisabledUntilInteraction = true;
			Close();
		}
	}
}
