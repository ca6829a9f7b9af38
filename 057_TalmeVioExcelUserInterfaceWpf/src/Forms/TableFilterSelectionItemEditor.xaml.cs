using TalmeVio.ViewModel;
using TalmeVio.Data.ReportDefinition;

using TalmeVio.ViewModel.ViewModels.AdvancedMemberSelections;
using TalmeVio.ViewModel.Forms;
using TalmeVio.Controller;

#if EXCELCUBED
	using TalmeVio.Excel.UserInterface.Wpf.ExcelViewModel;
#else
using System.Windows.Controls;
using System.Windows;
#endif

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
	/// <summary>
	/// Interaction logic for TableFilterSelectionItemEditor.xaml
	/// </summary>
	public partial class TableFilterSelectionItemEditor : System.Windows.Window, ITableFilterSelectionItemEditor
	{
		private ApplicationContext _ctx;

		public TableFilterSelectionItemEditor (ApplicationContext ctx)
		{
			_ctx = ctx;

			InitializeComponent();

			WindowBase.InitialiseWindow(this, null);
		}

		internal TableFilterViewModel ViewModel
		{
			get => DataContext as TableFilterViewModel;
			set => WindowBase.InitialiseViewModel(this, value);
		}

		public TableFilterSelectionItem TableFilter
		{
			get => ViewModel?.TableFilter;
			set => ViewModel = new TableFilterViewModel(this._ctx, value);
		}
	}
}
