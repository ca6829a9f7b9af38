/*
 * Declares a Power BI data container that gets and sets a Report.
 */
using TalmeVio.Model.PowerBI;
using TalmeVio.View.DataView;

namespace TalmeVio.ViewModel.Interfaces
{
    public interface IPowerBIReport : IPowerBIDataContainer
    {
        TalmeVio.Model.PowerBI.Report Report { get; set; }
    }
}
