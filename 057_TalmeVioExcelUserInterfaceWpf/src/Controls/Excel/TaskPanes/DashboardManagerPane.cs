using System;
using System.Windows.Controls;
using TalmeVio.Model;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Interfaces;

namespace TalmeVio.Excel.UserInterface.Wpf.Controls.Excel.TaskPanes
{
    /// <summary>
    /// The dashboard task pane of the new (WPF) interface (the add-in's NewDashboardPane): shows the dashboard of the
    /// active dashboard sheet in a DashboardView bound to the sheet's view model.
    /// </summary>
    public class DashboardManagerPane : UserControl, INewDashboardManager
    {
        readonly ApplicationContext _ctx;
        DashboardView _view;

        public DashboardManagerPane(ApplicationContext ctx)
        {
            _ctx = ctx;
        }

        public void SetViewModel(DashboardViewModel vm)
        {
            if (_view == null)
                Content = _view = new DashboardView(_ctx);
            _view.DataContext = vm;
        }

        public bool IsHorizontal { internal get; set; }

        public void Refresh(Workbook book)
        {
            _view?.RedrawDashboard();
        }

        // The sheet's own dashboard holds the data containers; the pane's copy is not searched.
        public T FindChildControl<T>(Predicate<T> match) where T : IDataContainer => default;

        public void Clear()
        {
        }

        public void Dispose()
        {
            _view?.Dispose();
        }
    }
}
