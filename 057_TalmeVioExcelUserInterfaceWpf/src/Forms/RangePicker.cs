/*
 * Range picker that has no window of its own. ShowDialog asks a UI hook for a range, then brings
 * the workbook and the previously active WPF window back to the front. Close, Hide and Show do
 * nothing.
 */
using System;
using System.Linq;
using System.Windows;
using TalmeVio.Excel.Model;
using TalmeVio.Model;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
    public class RangePicker : IRangePicker
    {
        public event EventHandler Closed;
        public bool SingleSelect { get; set; }
        public TalmeVio.Model.Range Selection { get; set; }
        public bool AutoPickAllData { get; set; }

        public void Close()
        {
        }

        public void Hide()
        {
        }

        public void Show()
        {
        }

        public bool? ShowDialog()
        {
            // The active WPF window is captured before the hook runs, so it can be reactivated
            // after the workbook.
            var activeWindow = System.Windows.Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive);
            var workbook = ServiceProvider.Current.GetInstance<TalmeVio.Excel.Model.Workbook>();

            Selection = DependencyInjection.OnUiHookEvent(this, "RangePickerHideForms", SingleSelect, Selection, AutoPickAllData) as TalmeVio.Model.Range;

            if (workbook != null)
                workbook.ExcelWorkbook.Activate();

            activeWindow?.Activate();

            // True only when the hook returned a range.
            return Selection != null;
        }
    }
}
