namespace SolreNix.UserControl.Dialogs
{
    public partial class SchedulePickerDialog
    {
        protected SchedulePicker schedpicker;
    }
}
