/*
 * Request for the label pages and data pages of one view. The three page lists start empty, every
 * serial number starts at -1, and viewDefinition gives the view's type, columns, rows and pages.
 * LabelPageRequest.All and DataPageRequest.All build requests that start at 0 with every count set
 * to -1.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace TalmeVio.Data.Dorrilia.Refresh
{
    public class ViewRequest
    {
        public string workspaceId;
        public string modelId;

        /// <summary>
        /// The lists are created up front, so callers can add pages without a null check.
        /// </summary>
        public List<LabelPageRequest> columnLabelPageRequests = new List<LabelPageRequest>();
        public List<LabelPageRequest> rowLabelPageRequests = new List<LabelPageRequest>();
        public List<DataPageRequest> dataPageRequests = new List<DataPageRequest>();

        public SerialNumbers serialNumbers = new SerialNumbers();

        public bool cellSelectorLabelsRequired = false;
        public bool pageSelectorLabelsRequired = false;
        public ViewDefinition viewDefinition;
    }

    public class LabelPageRequest
    {
        public int start;
        public int count;

        /// <summary>
        /// Builds a new instance on every read, so a caller may change the returned object without
        /// affecting later callers.
        /// </summary>
        public static LabelPageRequest All => new LabelPageRequest { start = 0, count = -1 };
    }

    public class DataPageRequest
    {
        public int startColumn;
        public int columnCount;
        public int startRow;
        public int rowCount;

        public static DataPageRequest All => new DataPageRequest { startColumn = 0, columnCount = -1, startRow = 0, rowCount = -1 };
    }

    public class SerialNumbers
    {
        public int breakbackHeldCellsSerialNumber = -1;
        public int columnAxisSerialNumber = -1;
        public int dataSerialNumber = -1;
        public int pageInfoSerialNumber = -1;
        public int rowAxisSerialNumber = -1;
        public int viewDefinitionSerialNumber = -1;
    }

    public class ViewDefinition
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string workspaceId;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string viewGuid;

        public string type;
        public string columns;
        public string rows;
        /// <summary>
        /// Starts as an empty array, so it serializes as [] rather than null.
        /// </summary>
        public object[] pages = new object[] { };

        public int viewIndex = -1;
    }
}
