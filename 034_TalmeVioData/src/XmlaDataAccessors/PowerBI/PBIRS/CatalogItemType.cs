using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace TalmeVio.Data.XmlaDataAccessors.PowerBI.PBIRS
{
    /// <summary>
    /// Type of catalog item
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum CatalogItemType
    {
        /// <summary>
        /// Unknown type
        /// </summary>
        Unknown = 1,

        /// <summary>
        /// Type represents a folder
        /// </summary>
        Folder = 2,

        /// <summary>
        /// Type represents a report (PBIX-based)
        /// </summary>
        Report = 3,

        /// <summary>
        /// Type represents a data source
        /// </summary>
        DataSource = 4,

        /// <summary>
        /// Type represents a data set
        /// </summary>
        DataSet = 5,

        /// <summary>
        /// Type represents a component
        /// </summary>
        Component = 6,

        /// <summary>
        /// Type represents a resource
        /// </summary>
        Resource = 7,

        /// <summary>
        /// Type represents a KPI
        /// </summary>
        Kpi = 8,

        /// <summary>
        /// Type represents a mobile report
        /// </summary>
        MobileReport = 9,

        /// <summary>
        /// Type represents a linked report
        /// </summary>
        LinkedReport = 10,

        /// <summary>
        /// Type represents a report model (PowerBIReport/Paginated)
        /// </summary>
        ReportModel = 11,

        /// <summary>
        /// Type represents a Power BI report
        /// </summary>
        PowerBIReport = 12,
    }
}
