/*
 * Shapes that Json.NET fills from the Power BI REST replies. Property names match the JSON keys,
 * and each list reply wraps its items in a value array. Keys without a matching property are
 * ignored under Json.NET's default settings.
 */
using Newtonsoft.Json;
using TalmeVio.Model.PowerBI;

namespace TalmeVio.ViewModel.PowerBI
{
    /**
     * Used by Newtonsoft JSON Conversion
     * class shorter names for 1:1 compatability*/
    class PBIDashboards
    {
        /// <summary>
        /// Each element of value becomes one dashboard in DashboardsViewModel.
        /// </summary>
        public PBIDashboard[] value { get; set; }
    }

    class PBIDashboard
    {
        public string id { get; set; }
        public string displayName { get; set; }
        public bool isReadOnly { get; set; }
        public string embedUrl { get; set; }
    }

    class PBITiles
    {
        public PBITile[] value { get; set; }
    }

    class PBITile
    {
        public string id { get; set; }
        public string title { get; set; }
        public string embedUrl { get; set; }
        /// <summary>
        /// rowSpan and colSpan are copied unchanged into Tile.RowSpan and Tile.ColSpan.
        /// </summary>
        public int rowSpan { get; set; }
        public int colSpan { get; set; }
        public string reportId { get; set; }
        public string datasetId { get; set; }
    }

    class PBIReports
    {
        public PBIReport[] value { get; set; }
    }

    class PBIReport
    {
        public string id { get; set; }
        /// <summary>
        /// Copied into Report.ModelID.
        /// </summary>
        public int modelId { get; set; }
        public string name { get; set; }
        public string webUrl { get; set; }
        public string embedUrl { get; set; }
        public bool isOwnedByMe { get; set; }
        public bool isOriginalPbixReport { get; set; }
        public string datasetId { get; set; }
    }
}
