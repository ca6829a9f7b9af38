using TalmeVio.ViewModel;
using TalmeVio.Model;
using TalmeVio.ViewModel.Forms;
using System.Windows;

#if EXCELCUBED
	using TalmeVio.Excel.UserInterface.Wpf.ExcelViewModel;
#endif

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
	/// <summary>
	/// Interaction logic for TableChartEditor.xaml
	/// </summary>
	public partial class TableChartEditor : System.Windows.Window, ITableChartEditor
	{
		private ApplicationContext _ctx;

		public TableChartEditor (ApplicationContext ctx)
		{
			_ctx = ctx;

			InitializeComponent();

			WindowBase.InitialiseWindow(this, null);
		}

		private TableChartViewModel ViewModel => 
			DataContext as TableChartViewModel;

		public TableChart Chart
		{
			get => ViewModel?.Chart;
			set => WindowBase.InitialiseViewModel(this, new TableChartViewModel(_ctx, value));
		}

	}
}
