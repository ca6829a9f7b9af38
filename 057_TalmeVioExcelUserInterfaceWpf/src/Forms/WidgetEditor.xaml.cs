/*
 * Edits a widget container. The window starts with no view model, and SetContext must be called to
 * bind a WidgetEditorViewModel built from the stored context and the container.
 */
using System.Windows;
using TalmeVio.Model.Widgets;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
	public partial class WidgetEditor : Window, IWidgetEditor
	{
		public WidgetEditor(ApplicationContext ctx)
		{
			InitializeComponent();
			WindowBase.InitialiseWindow(this, null);
			_ctx = ctx;
		}

		public void SetContext(WidgetContainer container)
		{
			WindowBase.InitialiseViewModel(this, new WidgetEditorViewModel(_ctx, container));
		}

		private readonly ApplicationContext _ctx;
	}
}
