using System.Drawing;
using System.Windows;
using System.Windows.Controls;

using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using TalmeVio.Model;

#if EXCELCUBED
	using TalmeVio.Excel.UserInterface.Wpf.ExcelViewModel;
#endif

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
	/// <summary>
	/// Interaction logic for RepeaterEditor.xaml
	/// </summary>
	public partial class RepeaterEditor : System.Windows.Window, IRepeaterEditor
	{
		private ApplicationContext _ctx;

		public RepeaterEditor (ApplicationContext ctx, TalmeVio.Excel.Model.WorkbookSet wbs, TalmeVio.Excel.Model.Workbook wb)
		{
			_ctx = ctx;
			_wbs = wbs;
			_wb   = wb;
			InitializeComponent();

			WindowBase.InitialiseWindow(this, null);

			txtQuery.SetFont(ServiceProvider.Current.GetInstance<Font>("FixedWidthFont"));
		}

		public RepeaterViewModel ViewModel => 
			DataContext as RepeaterViewModel;

		public TalmeVio.Model.Repeater Repeater
		{
			get => ViewModel?.Repeater;
			set
			{
				if (Repeater != value)
				{
					var vm = new RepeaterViewModel(_ctx);
					vm.Repeater = value;
					WindowBase.InitialiseViewModel(this, vm);
				}
			}
		}

		private void MoveQueryUp(object sender, RoutedEventArgs e) => MoveQuery(sender, e, true);
		private void MoveQueryDown(object sender, RoutedEventArgs e) => MoveQuery(sender, e, false);

		private void MoveQuery(object sender, RoutedEventArgs e, bool moveUp)
		{
			var btn = sender as Button;
			var query = btn?.DataContext as RepeaterDataSourceViewModel;
			if (query != null)
				ViewModel.MoveQuery(query, moveUp);
		}

		private void DeleteQuery(object sender, RoutedEventArgs e)
		{
			var btn = sender as Button;
			var query = btn?.DataContext as RepeaterDataSourceViewModel;
			if (query != null)
				ViewModel.DeleteQuery(query);
		}

	}
}
