using System;
using System.Windows.Controls;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
    /// <summary>
    /// Interaction logic for DataEntryDatePicker.xaml
    /// </summary>
    public partial class DataEntryDatePicker : IDataEntryDatePicker
    {
        private readonly ApplicationContext _ctx;
        public DataEntryDatePicker(ApplicationContext ctx)
        {
            InitializeComponent();
            _ctx = ctx;
            InitialiseWindow();
        }

        public DataEntryDatePickerViewModel ViewModel
        {
            get
            {
                return this.DataContext as DataEntryDatePickerViewModel;
            }
        }

        /// <summary>
        /// Replaces the window's view model. Call this before reading SelectedDate, whose getter
        /// dereferences ViewModel with no null check.
        /// </summary>
        public void SetContext(DateTime currentValue, DateTime? minDate, DateTime? maxDate)
        {
            var viewModel = new DataEntryDatePickerViewModel(_ctx, currentValue, minDate, maxDate);
            this.InitialiseViewModel(viewModel);
        }

        public DateTime SelectedDate
        {
            get { return this.ViewModel.SelectedDate; }
        }
    }
}
