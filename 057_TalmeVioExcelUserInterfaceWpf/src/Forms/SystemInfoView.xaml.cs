using TalmeVio.ViewModel.Forms;

#if EXCELCUBED
	using TalmeVio.Excel.UserInterface.Wpf.ExcelViewModel;
#endif

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
	/// <summary>
	/// Interaction logic for SystemInfoView.xaml
	/// </summary>
	public partial class SystemInfoView : System.Windows.Window, ISystemInfo
	{
		public SystemInfoView()
		{
			InitializeComponent();

			WindowBase.InitialiseWindow(this, null);
		}

		public void SetContext (TalmeVio.Model.WorkbookSet wbs, bool LicenseValid, bool LicenseEval, System.Collections.Generic.Dictionary<string, string> licenseDetails, System.Collections.Generic.List<System.Tuple<string, string>> excelDetails)
		{
			this.DataContext = new ViewModel.SystemInfoViewModel (wbs, LicenseValid, LicenseEval, licenseDetails, excelDetails);
		}

		public ViewModel.SystemInfoViewModel ViewModel => DataContext as ViewModel.SystemInfoViewModel;
	}
}
