/*
 * Declares a date form that is set up with a current value and an optional minimum and maximum,
 * and returns SelectedDate.
 */
using System;

namespace TalmeVio.ViewModel.Forms
{
	public interface IDataEntryDatePicker : TalmeVio.ViewModel.Forms.IForm
	{
		DateTime SelectedDate { get; }

		void SetContext(DateTime currentValue, DateTime? minDate, DateTime? maxDate);
	}
}
