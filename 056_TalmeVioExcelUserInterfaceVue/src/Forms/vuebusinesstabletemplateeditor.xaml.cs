/*
 * Hosts a business table template editor in a Vue control shown as a window rather than a task
 * pane. SetContext hands the table to the control and adopts the control's view model as the
 * window's own.
 */
namespace TalmeVio.Excel.UserInterface.Vue.Forms
{
	using TalmeVio.Excel.UserInterface.Vue.Controls;
	using TalmeVio.Excel.UserInterface.Wpf;
	using TalmeVio.Model;
	using TalmeVio.Resources;
	using TalmeVio.ViewModel;
	using TalmeVio.ViewModel.Forms;
	using TalmeVio.ViewModel.Interfaces;

	/// <summary>
	/// Interaction logic for VueBusinessTableTemplateEditor.xaml
	/// </summary>
	public partial class VueBusinessTableTemplateEditor : VueWindow, IVueBusinessTableTemplateEditor
	{
		private ApplicationContext _ctx;
		public VueBusinessTableTemplateEditor(ApplicationContext ctx) : base()
		{
			_ctx = ctx;
			InitializeComponent();
			WindowBase.InitialiseWindow(this, null);
			// This is set after InitializeComponent, which creates the _vuecontrol field from the
			// XAML.
			_vuecontrol.IsTaskpane = false;
		}

		public BusinessTableTemplateViewModel ViewModel => DataContext as BusinessTableTemplateViewModel;



		public void SetContext(Table table)
		{
			_vuecontrol.SetContext(table);

			WindowBase.InitialiseViewModel(this, _vuecontrol.ViewModel);
		}



	}
}
