namespace SolreNix.WebForm.Scheduling
{
    public partial class ScheduleOverview
    {
        protected global::SolreNix.UserControl.SchedulePicker SchedPick;
    }
}
