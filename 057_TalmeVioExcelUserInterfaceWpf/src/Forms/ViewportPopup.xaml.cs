/*
 * Hosts a viewport in a reusable popup window that is also reachable through the static Instance.
 * SetViewport binds a new ViewportViewModel, Guid and RefreshView read it back, and cell clicks
 * from the inner view are re-raised as the window's own events.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows;
using TalmeVio.Excel.Model;
using TalmeVio.Model;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using ViewportWithTrigger = TalmeVio.Model.ViewportWithTrigger;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
	public partial class ViewportPopup : Window
	{
		public static ViewportPopup Instance { get; set; }

		public ViewportPopup()
		{
			InitializeComponent();
		}

		public void SetViewport(Excel.Model.Workbook workbook, ViewportWithTrigger vpt)
		{
			var vm = new ViewportViewModel(ServiceProvider.Current.GetInstance<ApplicationContext>(), vpt.Viewport);
			// Falls back to the add-in name when the trigger has no title or its value is null.
			Title = vpt.Title?.Value ?? TalmeVio.Resources.TextResources.AddinName;
			DataContext = vm;
		}

		private ViewportViewModel ViewModel
		{
			get
			{
				return DataContext as ViewportViewModel;
			}
		}

		public Guid Guid
		{
			get
			{
				// Guid.Empty means no viewport has been set.
				return this.ViewModel?.Viewport?.Guid ?? Guid.Empty;
			}
		}

		protected override void OnClosing(CancelEventArgs e)
		{
			// Closing is cancelled and the window is only hidden, so ShowIfHidden can bring the
			// same instance back.
			e.Cancel = true;
			Hide();
			base.OnClosing(e);
		}

		public void ShowIfHidden()
		{
			if (!IsVisible)
			{
				Show();
			}
			if (WindowState == WindowState.Minimized)
			{
				WindowState = WindowState.Normal;
			}
			Activate();
			// Toggling Topmost on and then off brings the window to the front without leaving it
			// always on top.
			Topmost = true;
			Topmost = false;
		}

		public event EventHandler<EventArgs<TalmeVio.Model.Range>> CellDoubleClick;
		public event EventHandler<EventArgs<Tuple<TalmeVio.Model.Range, Rectangle>>> CellClick;

		private void ViewportView_CellClick(object sender, EventArgs<Tuple<TalmeVio.Model.Range, Rectangle>> e)
		{
			CellClick?.Invoke(sender, e);
		}

		private void ViewportView_CellDoubleClick(object sender, EventArgs<TalmeVio.Model.Range> e)
		{
			CellDoubleClick?.Invoke(sender, e);
		}

		public void RefreshView()
		{
			ViewModel?.Refresh(true, true);
		}
	}
}
