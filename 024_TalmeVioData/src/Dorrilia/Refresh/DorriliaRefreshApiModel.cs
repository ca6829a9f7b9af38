/*
 * Newtonsoft data shapes for the refresh endpoint's request and response JSON. A RefreshRequest
 * carries optional submissions of cell changes, view requests and system actions, and each of
 * these lists is left out of the JSON when it is null. A view request names the label and data
 * pages it wants plus a set of serial numbers. The reply, ViewRequestSetResponse, wraps a result
 * holding error info, model serial numbers, one result per view with its label and data pages, and
 * system action results of a type the caller picks. Progress and status classes carry a task id, a
 * progress number and a current step.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Newtonsoft.Json;

namespace TalmeVio.Data.Dorrilia.Refresh
{
    public class RefreshRequest
    {
        /// <summary>
        /// Starts as true and, with no Ignore setting, is written on every request unless a caller
        /// clears it.
        /// </summary>
        public bool includeDetailsInErrorInfo = true;
        public string requestType;
        public string workspaceId;
        public string modelId;
        /// <summary>
        /// Null by default, and Ignore leaves it out of the JSON until a caller sets a number.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public long? modelDefinitionSerialNumber;
        /// <summary>
        /// A plain bool, so it is always written, as false unless set.
        /// </summary>
        public bool fetchAllModelSummaries;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<Submission> submissions;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<ViewRequest> viewRequests;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<SystemAction> systemActions;
        /// <summary>
        /// Left out of the JSON while null, as are the three lists above.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string taskId;
    }

    public class Submission
    {
        public string operation;
        public string workspaceId;
        public CellChange[] cellChanges;
        public ModelChange[] modelChanges;
    }

    public class CellChange
    {
        /// <summary>
        /// The current and new value pairs come as text or as a number; those marked Ignore are
        /// left out when null, so a change can send only newText or only newValue.
        /// </summary>
        public bool asText;

        public string modelId;
        public bool noCurrentValue;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string currentDisplayText;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string currentText;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public double? currentValue;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string newText;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public double? newValue;
        public long[] entityLongIds;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public long viewIndex;
    }

    public class ModelChange
    {
    }

    public class SystemAction
    {
        public string actionId;
        /// <summary>
        /// The JSON name is params; the whole object is left out while the dictionary is null.
        /// </summary>
        [JsonProperty("params", NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<string, object> parameters;
    }

    public class ViewRequest
    {
        public string workspaceId;
        public string modelId;

        public bool cellSelectorLabelsRequired;
        public bool pageSelectorLabelsRequired;

        /// <summary>
        /// The three page lists start empty, so callers can Add pages at once and an untouched list
        /// is written as an empty array, not null.
        /// </summary>
        public List<LabelPageRequest> columnLabelPageRequests = new List<LabelPageRequest>();
        public List<LabelPageRequest> rowLabelPageRequests = new List<LabelPageRequest>();
        public List<DataPageRequest> dataPageRequests = new List<DataPageRequest>();

        public ViewDefinition viewDefinition;
        /// <summary>
        /// Every view request gets its own SerialNumbers, with each number starting at -1.
        /// </summary>
        public SerialNumbers serialNumbers = new SerialNumbers();
    }

    public class LabelPageRequest
    {
        public int start;
        public int count;

        /// <summary>
        /// Builds a new instance on each read, so a caller that changes the result does not alter
        /// the next one; start is 0 and count is -1.
        /// </summary>
        public static LabelPageRequest All => new LabelPageRequest
        {
            start = 0,
            count = -1
        };
    }

    public class DataPageRequest
    {
        public int startColumn;
        public int columnCount;
        public int startRow;
        public int rowCount;

        /// <summary>
        /// Like LabelPageRequest.All, a fresh instance each time, with both starts 0 and both
        /// counts -1.
        /// </summary>
        public static DataPageRequest All => new DataPageRequest
        {
            startColumn = 0,
            columnCount = -1,
            startRow = 0,
            rowCount = -1
        };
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
        /// <summary>
        /// Defaults to -1, and pages starts as an empty array, so an unset view definition writes
        /// [] for pages rather than null.
        /// </summary>
        public int viewIndex = -1;
        public string type;
        public string columns;
        public string rows;
        public object[] pages = Array.Empty<object>();
    }

    /// <summary>
    /// TSystemAction is the element type of systemActionResults, so a caller chooses how each
    /// action result is read, for example SystemActionResult or FormulaDrilldownActionResult.
    /// </summary>
    public class ViewRequestSetResponse<TSystemAction>
    {
        public ViewRequestSetResult<TSystemAction> result;
    }

    /// <summary>
    /// Non-generic form that reads system action results as plain objects.
    /// </summary>
    public class ViewRequestSetResponse : ViewRequestSetResponse<object>{}

    public class ViewRequestSetResult<TSystemAction>
    {
        public ErrorInfo errorInfo;
        public long modelSerialNumber;
        public long modelDefinitionSerialNumber;
        public ViewRequestResult[] viewRequestResults;
        public TSystemAction[] systemActionResults;
        public ModelInfo modelInfo;
    }

    public class ErrorInfo
    {
        public ErrorDetails details;
        public string errorMessage;
        public bool isKnownError;
    }

    public class ErrorDetails
    {
        public string description;
        public string context;
        public string type;
    }

    public class ViewRequestResult
    {
        public int columnCount;
        public int fixedColumnCount;
        public int columnNesting;

        public int rowCount;
        public int fixedRowCount;
        public int rowNesting;

        public long viewIndex;

        public LabelPageResponse[] columnLabelPages;
        public LabelPageResponse[] rowLabelPages;
        public LabelPageResponse[] selectorLabelPages;

        public DataPage[] dataPages;
    }

    public class LabelPageResponse
    {
        public int start;
        public int count;
        public int nestingCount;
        public string[][] entityIDs;
        public long[][] entityLongIDs;
        public string[][] labels;
    }

    public class DataPage
    {
        public int startColumn;
        public int columnCount;
        public int startRow;
        public int rowCount;
        /// <summary>
        /// Typed as object so each cell keeps the JSON type it came with; Newtonsoft gives .NET
        /// primitives for scalar values and JToken for nested ones.
        /// </summary>
        public object[] cellValues;
    }

    public class ModelInfo
    {
    }

    public class SystemActionResult
    {
        public string actionId;
        public string useDetailedResults;
        public string successful;
        public string taskId;
        public string auditLog;
    }

    public class FormulaDrilldownActionResult
    {
        public string drillDownId;
        public string infoMessages;
        public int drillDownLevel;
        public string[] drillDownTitleLines;
        public FormulaDrilldownDashboard drillDownDashboard;
    }

    public class FormulaDrilldownDashboard
    {
        public FormulaDrilldownDashboardElement[] dashboardElements;
    }

    public class FormulaDrilldownDashboardElement
    {
        /// <summary>
        /// The EnumMember values hold the upper-case wire text for each member, for serializers
        /// that map enums through EnumMember; member order sets the integers, Grid being 0.
        /// </summary>
        public enum DashboardElementTypes
        {
            [System.Runtime.Serialization.EnumMember(Value = "GRID")] Grid,
            [System.Runtime.Serialization.EnumMember(Value = "CHART")] Chart,
            [System.Runtime.Serialization.EnumMember(Value = "TEXT")] Text,
            [System.Runtime.Serialization.EnumMember(Value = "CELL")] Cell,
            [System.Runtime.Serialization.EnumMember(Value = "PAGE_SELECTOR")] PageSelector,
            [System.Runtime.Serialization.EnumMember(Value = "BUTTON")] Button,
            [System.Runtime.Serialization.EnumMember(Value = "STATIC_TEXT")] StaticText,
            [System.Runtime.Serialization.EnumMember(Value = "IMAGE")] Image,
        }

        public DashboardElementTypes dashboardElementType;
        public bool displayTooltipIco;
        public string layoutPosition;
        public string value;

        public FormulaDrilldownViewDefinition viewDefinition;
    }

    public class FormulaDrilldownViewDefinition
    {
        public FormulaDrilldownAxisSpecification columnAxisSpecification;
        public FormulaDrilldownAxisSpecification rowAxisSpecification;
        public FormulaDrilldownAxisSpecification[] pageAxisSpecifications;
        public string[] staticContextIdentifiers;
    }

    /// <summary>
    /// The nested classes mirror the JSON nesting: an axis definition has a selection definition,
    /// that has selection rules, and each rule has one element axis with dimension and item
    /// identifiers.
    /// </summary>
    public class FormulaDrilldownAxisSpecification
    {
        public class AxisDefinition
        {
            public string type;
            public SelectionDefinition selectionDefinition;
        }

        public class SelectionDefinition
        {
            public SelectionRule[] selectionRules;
        }

        public class SelectionRule
        {
            public string modifier;
            public ElementAxis elementAxis;
        }

        public class ElementAxis
        {
            public string type;
            public string[] dimensionIdentifiers;
            public string[][] itemIdentifiers;
        }

        public AxisDefinition axisDefinition;
    }

    public class ProgressResponse
    {
        public ProgressResult result;
    }

    public class ProgressResult
    {
        public double progress;
    }

    public class ProgressTaskResult
    {
        public bool successful;
    }

    public class RequestStatusResponse
    {
        public string taskId;
        public double progress;
        public string currentStep;
    }

    public class SystemStatusResponse
    {
        public string statusMessage;
    }

    [DebuggerDisplay("{requestStatus.currentStep}")]
    public class StatusResponse
    {
        public StatusResponseInfo requestStatus;
    }

    [DebuggerDisplay("{currentStep}")]
    public class StatusResponseInfo
    {
        public string tooltip { get; set; }
        public string currentStep { get; set; }
        public double progress { get; set; }
        public string taskId { get; set; }
    }
}
