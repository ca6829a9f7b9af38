/*
 * Window for picking a tabular object over a connection. It creates its own view model when
 * constructed and passes the Connection through to that view model. It reports the tree's selected
 * item as the chosen object.
 */
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using TalmeVio.Data;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.Tabular;
using TalmeVio.Excel.UserInterface.Wpf.Forms;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
	public partial class TabularObjectPicker : Window, ITabularObjectPicker
	{
		public TabularObjectPicker()
		{
			this.InitializeComponent();
			WindowBase.InitialiseWindow(this, new TabularObjectPickerViewModel());
		}
		
		public TabularObjectPickerViewModel ViewModel { get { return DataContext as TabularObjectPickerViewModel; } }
		
		/// <summary>
		/// Connection has no field of its own: reading or writing it goes straight to the view
		/// model.
		/// </summary>
		public Connection Connection { get { return ViewModel.Connection; } set { ViewModel.Connection = value; } }
		
		public object SelectedObject { get { return tabularTree.SelectedItem; } }
	}
}
