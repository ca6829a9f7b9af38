/*
 * Stands in for the connection logon form: only ShowDialog works, handing the window name and the
 * Connection set beforehand to the UI hook and returning the hook's answer.
 */
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
	internal class ConnectionLogon : IConnectionLogon
	{
		public object Connection { get; set; }

		public SerialisableObjectViewModelBase ViewModel => throw new System.NotImplementedException();

		#region IForm information to implement interfaces

		public event System.EventHandler Closed;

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
			// A hook result that is not a bool becomes null through the as cast.
			return DependencyInjection.OnUiHookEvent(this, "ConnectionLogon", Connection) as bool?;
		}

		#endregion
	}
}
