/*
 * Declares a form set up with a report path, a web server and initial selections, which exposes a
 * Selections string.
 */
namespace TalmeVio.ViewModel.Forms
{
    public interface IScheduleMultiSheet : IForm
    {
        void SetContext(string reportPath, string webServer, string initialSelections, bool useNewUI = false);
        string Selections { get; }
    }
}
