using TalmeVio.Data.ReportDefinition;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model
{
    /// <summary>	Interface for range driven report. </summary>
    public interface IRangeDrivenReport : IRangeDrivenObject 
    {
        /// <summary>
        /// The report that is refreshed when its driving ranges change.
        /// </summary>
        Report Report { get; }
        
    }
}
