/*
 * Exposes the Report and Connection a conversion uses, and lets callers cancel it.
 */
namespace TalmeVio.Data.MultidimensionalQuery
{
    using TalmeVio.Data.ReportDefinition;

    public interface IReportToTupleQueryConvertor
    {
        Report Report { get; }
        Connection Connection { get; }

        void Cancel();
    }
}
