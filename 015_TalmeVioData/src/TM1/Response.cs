using Newtonsoft.Json;
using System;

namespace TalmeVio.Data.TM1
{
    /// <summary>
    /// Translates a query's axis layout into a report definition without reading cell values. Each
    /// callback moves or fills a dimension found in the report, so the report must already hold a
    /// dimension for every unique name the query returns.
    /// </summary>
    public class ReportCreatingQueryReaderHandler : TalmeVio.Data.Access.QueryReaderHandler
    {
        private TalmeVio.Data.AnalysisServices.DataAccessorBase _de;
        private TalmeVio.Data.ReportDefinition.Report _rep;
        public ReportCreatingQueryReaderHandler(TalmeVio.Data.AnalysisServices.DataAccessorBase de, TalmeVio.Data.ReportDefinition.Report rep)
            : base()
        {
            _de = de;
            _rep = rep;
        }

        /// <summary>
        /// Axis metadata, filters and axis members are all needed to rebuild the layout, and cell
        /// data is not, so only the cell callbacks are switched off.
        /// </summary>
        public override bool ReadAxesInfo => true;

        public override bool ReadAxesFilters => true;

        public override bool ReadAxes => true;

        public override bool ReadCellData => false;

        public override void OnAxesInfo(int Axis, string UniqueName, System.Collections.Generic.List<string> Properties)
        {
            // The numeric axis index is mapped to the report's axis enumeration before the
            // dimension is moved onto it.
            TalmeVio.Data.ReportDefinition.Axes axe = TalmeVio.Data.ReportDefinition.Axis.GetAxisEnum(Axis);

            // FindDimension's result is used without a null check, so a unique name the report
            // does not know will fail on the next line.
            TalmeVio.Data.ReportDefinition.Dimension dim = _rep.FindDimension(UniqueName);
            dim.Move(axe);
        }

        public override void OnFilterAxes(int DimensionIndex, string UniqueName)
        {
            // The filter member is resolved first because only its HIERARCHY_UNIQUE_NAME property
            // identifies which report dimension it belongs to.
            TalmeVio.Data.ReportDefinition.Member mem = _de.InitMember(_rep.Connection, UniqueName);

            string HierUniqueName = _de.GetMemberProp(_rep.Connection, mem.UniqueName, "HIERARCHY_UNIQUE_NAME");

            TalmeVio.Data.ReportDefinition.Dimension dim = _rep.FindDimension(HierUniqueName);
            // The member is added as a selection before the dimension is moved to the filter axis,
            // so the selection travels with the dimension.
            dim.MemberSelections.Add(new TalmeVio.Data.ReportDefinition.MemberSelection(mem, TalmeVio.Data.ReportDefinition.MemberSelectionType.None));
            dim.Move(TalmeVio.Data.ReportDefinition.Axes.Filters);
        }

        public override void OnAxes(int Axis, int DimensionIndex, string UniqueName, string Caption,
            string LevelName, int LevelNumber, TalmeVio.Data.Access.MemberDisplayInfo DisplayInfo, TalmeVio.Data.Access.PropertyCollection Properties)
        {
            TalmeVio.Data.ReportDefinition.Axes axe = TalmeVio.Data.ReportDefinition.Axis.GetAxisEnum(Axis);
            TalmeVio.Data.ReportDefinition.Member mem = _de.InitMember(_rep.Connection, UniqueName);
            // Indexes the report's existing axis layout by position. This relies on OnAxesInfo
            // having already placed the dimensions in the same order the query reports them,
            // otherwise DimensionIndex can point at the wrong dimension or fall out of range.
            _rep.Axes[axe].Dimensions[DimensionIndex].MemberSelections.Add(new TalmeVio.Data.ReportDefinition.MemberSelection(mem, TalmeVio.Data.ReportDefinition.MemberSelectionType.None));
        }
    }

    /// <summary>
    /// Represents the version and capabilities of the connected server.
    /// Compensates for the properties only added in later versions.
    /// </summary>
    internal class ServerCapabilities
    {
        private System.Version _version;

        private ServerCapabilities(System.Version version)
        {
            _version = version;
        }

        /// <summary>
        /// A version string that does not parse becomes 0.0, so only features listed as always
        /// supported are reported as available. For example "11.5.0" enables Hierarchy
        /// SessionSubsets, but "abc" does not.
        /// </summary>
        public static ServerCapabilities GetCapabilities(string version)
        {
            System.Version v;
            if (!System.Version.TryParse(version, out v))
            {
                v = new System.Version();
            }
            return new ServerCapabilities(v);
        }

        #region Entity Properties
        public string GetEntityProperties(string entity, params string[] properties)
        {
            return GetEntityProperties(entity, (System.Collections.Generic.IEnumerable<string>)properties);
        }

        /// <summary>
        /// Builds a comma separated property list from only the properties this server version has.
        /// For example, Visible and SessionSubsets against 11.2 gives "Visible".
        /// </summary>
        public string GetEntityProperties(string entity, System.Collections.Generic.IEnumerable<string> properties)
        {
            var builder = new System.Text.StringBuilder();
            string separator = "";

            foreach (var property in properties)
            {
                if (SupportsEntityProperty(entity, property))
                {
                    builder.Append(separator + property);
                    separator = ",";
                }
            }
            // If none of the requested properties are supported, the result is "*" rather than an
            // empty list, so the request still returns every property the server has.
            if (separator == "")
                return "*"; // Select all properties supported by the server

            return builder.ToString();
        }
        public bool SupportsEntityProperty(string entity, string property)
        {
            // Comparison uses System.Version ordering, so 11.10 counts as later than 11.5.
            return _version >= EntityPropertyAddedInVersion(entity, property);
        }
        /// <summary>
        /// Returns the first version that has the property. Any entity or property not listed here
        /// maps to 0.0, so unknown names are always treated as supported.
        /// </summary>
        private static System.Version EntityPropertyAddedInVersion(string entity, string property)
        {
            switch (entity)
            {
                case "Hierarchy":
                    switch (property)
                    {
                        case "Visible":
                            return new System.Version(11, 0);
                        case "SessionSubsets":
                            return new System.Version(11, 5);
                    }
                    break;

                case "TupleMember":
                    switch (property)
                    {
                        case "DisplayInfo":
                            return new System.Version(11, 2);
                    }
                    break;

                case "View":
                    switch (property)
                    {
                        case "Titles":
                            return new System.Version(11, 5);
                    }
                    break;

                case "Processes":
                    switch (property)
                    {
                        case "Attributes":
                            return new System.Version(11, 5);
                    }
                    break;
            }
            return new System.Version(); // Always supported
        }
        #endregion Entity Properties

        #region Actions
        public bool SupportsAction(string action)
        {
            // A null entity selects the server-wide actions that are not bound to a cube or
            // cellset.
            return SupportsAction(null, action);
        }
        public bool SupportsAction(string entity, string action)
        {
            return _version >= ActionAddedInVersion(entity, action);
        }
        /// <summary>
        /// Unlisted entity and action pairs fall through to 0.0 and are treated as supported on
        /// every server.
        /// </summary>
        private System.Version ActionAddedInVersion(string entity, string action)
        {
            switch (entity)
            {
                case "Cube":
                    switch (action)
                    {
                        case "UpdateCells":
                            return new System.Version(11, 0);
                    }
                    break;

                case "Cellset":
                    switch (action)
                    {
                        case "UpdateCells":
                            return new System.Version(11, 0);
                    }
                    break;

                case null:
                    switch (action)
                    {
                        case "ExecuteMDXSetExpression":
                            return new System.Version(11, 1);
                        case "ExecuteCubeDrillthrough":
                            return new System.Version(11, 2);
                    }
                    break;
            }

            return new System.Version(); // Always supported
        }
        #endregion Actions

        #region MDX Options
        /// <summary>
        /// The option name is matched exactly, spelling included. Any other name falls through to
        /// always supported.
        /// </summary>
        public bool MdxOption(string option)
        {
            System.Version v;

            switch (option)
            {
                case "MemberPropertiesUseHierachyUniqueName":
                    v = new System.Version(11, 5);
                    break;

                default:
                    v = new System.Version(); // Always supported
                    break;
            }

            return _version >= v;
        }
        #endregion MDX Options
    }

    /// <summary>
    /// Error response.
    /// </summary>
    internal class ErrorResponse
    {
        /// <summary>
        /// Gets or sets the error code.
        /// </summary>
        [JsonProperty("code", NullValueHandling = NullValueHandling.Ignore)]
        public string Code { get; set; }

        /// <summary>
        /// Gets or sets the error message.
        /// </summary>
        [JsonProperty("message", NullValueHandling = NullValueHandling.Ignore)]
        public string Message { get; set; }

        /// <summary>
        /// Gets or sets the additional error details.
        /// </summary>
        [JsonProperty("details", NullValueHandling = NullValueHandling.Ignore)]
        public ErrorDetails Details { get; set; }

        /// <summary>
        /// Gets or sets the error information that is more specific to the problem.
        /// </summary>
        [JsonProperty("innererror", NullValueHandling = NullValueHandling.Ignore)]
        public ErrorResponse InnerError { get; set; }

        /// <summary>
        /// An error object with neither code nor message counts as having no error information,
        /// even when details or an inner error are present.
        /// </summary>
        public bool HasErrorInfo => !string.IsNullOrEmpty(Code) || !string.IsNullOrEmpty(Message);
    }

    /// <summary>
    /// Additional error details.
    /// </summary>
    internal class ErrorDetails
    {
        /// <summary>
        /// Gets or sets the process error message. This property is set if the error was returned from the TM1 process engine.
        /// The format of the message is: "E&gt;0:process;line;message".
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string ProcessError { get; set; }
    }

    /// <summary>
    /// Contains a result of a web request.
    /// </summary>
    internal class Response : IResponse
    {
        /// <summary>
        /// Gets or sets the error returned by the web request.
        /// The request didn't produce a valid response. Assume it failed for unknown reasons.
        /// </summary>
        [JsonProperty("error", NullValueHandling = NullValueHandling.Ignore)]
        public ErrorResponse Error { get; set; }
    }

    /// <summary>
    /// Response containing a list of cubes.
    /// GET /api/v1/Cubes
    /// </summary>
    internal class CubesResponse : Response
    {
        /// <summary>
        /// Gets or sets the cubes on the server.
        /// </summary>
        [JsonProperty("value")]
        public Cube[] Cubes { get; set; }
    }

    /// <summary>
    /// Response containing a list of dimensions.
    /// GET /api/v1/Dimensions
    /// </summary>
    internal class DimensionsResponse : Response
    {
        /// <summary>
        /// Gets or sets the dimensions on the server.
        /// </summary>
        [JsonProperty("value")]
        public Dimension[] Dimensions { get; set; }
    }

    /// <summary>
    /// Response containging a list of views.
    /// GET /api/v1/Views
    /// </summary>
    internal class ViewsResponse : Response
    {
        /// <summary>
        /// Gets or sets the views on the server.
        /// </summary>
        [JsonProperty("value")]
        public View[] Views { get; set; }
    }
}
