/*
 * Records one saved connection: its identifiers, names, version strings, last refresh time, and
 * the row, column and page layouts. Every property is opted in with JsonProperty. The grouping,
 * tuple and page-group shapes are handled by the converters that JsonSettings_V1_0 registers. The
 * defaults mark values that have not been set: ModuleId is -1, LastRefreshed is DateTime.MinValue,
 * the names are empty strings, and each new instance gets a fresh Id.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Model.Dorrilia.Excel44Addin.Persistence;
using static TalmeVio.Model.Dorrilia.Excel44Addin.Persistence.GroupingConverter;
using static TalmeVio.Model.Dorrilia.Excel44Addin.Persistence.TupleConverter;

namespace TalmeVio.Model.Dorrilia.Excel44Addin
{
    public class DorriliaConnectionData_V1_0
    {
        public DorriliaConnectionData_V1_0() { }
        //old stuff
        [JsonProperty]
        [Obsolete]
        public string CDAHash { get; set; } = "unknown";
        [JsonProperty]
        public DateTime LastRefreshed { get; set; } = DateTime.MinValue;
        [JsonProperty]
        public string WorkSpaceName { get; set; } = string.Empty;
        [JsonProperty]
        public string ModelName { get; set; } = string.Empty;
        [JsonProperty]
        public long ModuleId { get; set; } = -1;
        [JsonProperty]
        public string ModuleName { get; set; } = string.Empty;
        [JsonProperty]
        public string ViewVersion { get; set; }
        [JsonProperty]
        public string ColumnVersion { get; set; }
        [JsonProperty]
        public string RowVersion { get; set; }
        [JsonProperty]
        public string PageVersion { get; set; }
        [JsonProperty]
        public bool JustRemapped { get; set; } = false;
        [JsonProperty]
        public Guid WorkspaceId { get; set; }
        [JsonProperty]
        public Guid ModelId { get; set; }
        [JsonProperty]
        public long ViewId { get; set; }
        [JsonProperty]
        public string ViewName { get; set; }
        [JsonProperty]
        public string Version { get; set; }
        /// <summary>
        /// Each group is keyed by a long and holds named tuples. Tuple element names do not exist
        /// at runtime, so the JSON shape of these lists comes from GroupingConverter and
        /// TupleConverter.
        /// </summary>
        [JsonProperty]
        public IEnumerable<IGrouping<long, (long lineItemId, bool effectiveValueType, int? axisMappingId, long? orderId)>> PersistentRowData { get; set; }
        [JsonProperty]
        public IEnumerable<IGrouping<long, (long lineItemId, bool effectiveValueType, int? axisMappingId, long? orderId)>> PersistentColumnData { get; set; }
        [JsonProperty]
        public IEnumerable<PageConnectionGroup> PersistentPageData { get; set; }
        /// <summary>
        /// A flag paired with an optional date and a second flag; the type does not name these
        /// parts, so every reader and writer must agree on their order.
        /// </summary>
        [JsonProperty]
        public KeyValuePair<bool, KeyValuePair<DateTime?, bool>> ConvertedFromLegacy { get; set; }
        //v2 stuff
        [JsonProperty]
        public virtual bool IsWritable { get; set; } = false;
        [JsonProperty]
        public virtual Guid? GroupId { get; set; } = null;
        [JsonProperty]
        public bool IsMultiSheet { get; set; } = false;
        [JsonProperty]
        public bool IsGroupSynchronized { get; set; } = false; //If false the connection has synchronization disabled.
        /// <summary>
        /// A new Guid is created when the object is constructed; Json.NET then replaces it with the
        /// stored value when the JSON contains an Id.
        /// </summary>
        [JsonProperty]
        public virtual Guid Id { get; set; } = Guid.NewGuid();
    }
}
