/*
 * Holds the date being chosen in the data-entry date picker. It starts at the date given to the
 * constructor and raises a change notification only when a different date is set.
 */
namespace TalmeVio.ViewModel
{
    using System;

    public class DataEntryDatePickerViewModel : ViewModelBase
    {
        private DateTime _selectedDate;

        public DataEntryDatePickerViewModel(ApplicationContext ctx,DateTime currentDate, DateTime? minDate, DateTime? maxDate) : base(ctx)
        {
            SelectedDate = currentDate;
        }

        public DateTime SelectedDate
        {
            get => _selectedDate;
            set
            {
                if(_selectedDate != value)
                {
                    _selectedDate = value;
                    OnPropertyChanged(nameof(SelectedDate));
                }
            }
        }
    }
}
