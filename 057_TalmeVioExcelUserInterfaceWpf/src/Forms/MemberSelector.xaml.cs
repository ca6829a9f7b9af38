/*
 * Lets a member of a hierarchy be chosen; Connection and Hierarchy pass through to the
 * MemberSelectorViewModel kept in _vm, the same instance WindowBase binds to the window.
 */
using System.Windows;
using TalmeVio.Data;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
	public partial class MemberSelector : Window, IMemberSelector
	{
		public MemberSelector(ApplicationContext ctx)
		{
			InitializeComponent();
			_vm = new MemberSelectorViewModel(ctx);

			WindowBase.InitialiseWindow(this, _vm);
		}

		public Connection Connection { get { return _vm.Connection; } set { _vm.Connection = value; } }

		public string Hierarchy { get { return _vm.Hierarchy; } set { _vm.Hierarchy = value; } }

		private MemberSelectorViewModel _vm;
	}
}
