/*
 * Hosts a member selection view and exposes its DataContext as a typed view model.
 */
using System.Windows;
using System.Windows.Controls;
using TalmeVio.ViewModel.ViewModels;

namespace TalmeVio.Excel.UserInterface.Wpf.Controls
{
	/// <summary>
	/// Interaction logic for MemberSelectionControl.xaml
	/// </summary>
	public partial class MemberSelectionControl : UserControl
	{
		public MemberSelectionControl()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Throws if DataContext holds another type; yields null when none is set.
		/// </summary>
		public MemberSelectionControlViewModel ViewModel => (MemberSelectionControlViewModel)DataContext;
	}
}
