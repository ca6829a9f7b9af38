using System.Collections.Generic;
using TalmeVio.Core.Security;
using System.Linq;
using TalmeVio.Plugins;
using TalmeVio.Data.Application;
using static TalmeVio.Data.Application.Login;

namespace TalmeVio.Data.Lordanor
{
    /// <summary>
    /// An error message
    /// </summary>
    public class ErrorMessage
    {
        #pragma warning disable CS0649
        /// <summary>
        /// The Error
        /// </summary>
        public string error;
        #pragma warning restore CS0649
    }

    /// <summary>
    /// Details about an error
    /// </summary>
    public class ErrorInfo
    {
        #pragma warning disable CS0649
        /// <summary>
        /// A tracking number for the error
        /// </summary>
        public string trackingNumber;
        /// <summary>
        /// The message
        /// </summary>
        public string deepMessage;
        /// <summary>
        /// The message
        /// </summary>
        public string message;
        /// <summary>
        /// The exception details
        /// </summary>
        public ExceptionInfo error;
        #pragma warning restore CS0649
    }

    /// <summary>
    /// A server exception
    /// </summary>
    public class ExceptionInfo
    {
        #pragma warning disable CS0649
        /// <summary>
        /// The Exception code
        /// </summary>
        public string code;
        /// <summary>
        /// The Exception message
        /// </summary>
        public string message;
        /// <summary>
        /// The Exception inner error
        /// </summary>
        public ExceptionInfo innerError;
        #pragma warning restore CS0649
    }

    /// <summary>
    /// Auth config settings
    /// </summary>
    public class AuthConfig
    {
        #pragma warning disable CS0649
        /// <summary>
        /// The Auth audience
        /// </summary>
        public string Audience;
        /// <summary>
        /// The Auth clientId
        /// </summary>
        public string ClientId;
        /// <summary>
        /// The Auth domain
        /// </summary>
        public string Domain;
        #pragma warning restore CS0649
    }

    /// <summary>
    /// Lordanor Token settings
    /// </summary>
    public class LordanorToken
    {
        #pragma warning disable CS0649
        /// <summary>
        /// Success of Get Token
        /// </summary>
        public bool Success;
        /// <summary>
        /// Username get from Open Id Token
        /// </summary>
        public string Username;
        /// <summary>
        /// Tenant Id
        /// </summary>
        public string Tenant;
        /// <summary>
        /// Access Token
        /// </summary>
        public string Token;
        /// <summary>
        /// Get Access Token PopUp Message
        /// </summary>
        public string Message;
        #pragma warning restore CS0649
    }

    /// <summary>
    /// User information.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{name} ({userName}) ({obfuscatedId})")]
    internal class UserData
    {
        /// <summary>
        /// Display name of the user
        /// </summary>
        public string name;
        /// <summary>
        /// Name of the user, explicitly.  Name is usually userName, but could be displayName
        /// </summary>
        public string userName;
        /// <summary>
        /// The ID of the user in the log
        /// </summary>
        public string logId;
        /// <summary>
        /// A hash of the username which can be safely sent
        /// </summary>
        public string obfuscatedId;
    }

    /// <summary>
    ///Tenant information.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{name}")]
    internal class TenantInfo
    {
        /// <summary>
        /// Your tenant name.
        /// </summary>
        public string name;

        /// <summary>
        /// The Web URL used to call APIs or launch the web application.
        /// </summary>
        public string webApiUrl;

        /// <summary>
        /// Your tenant's license details.
        /// </summary>
        public string license;

        /// <summary>
        /// The cloud environment that your tenant runs on.
        /// </summary>
        public string environment;

        /// <summary>
        /// The background colour of the UI.
        /// </summary>
        public string bgColor;

        /// <summary>
        /// Tenant's Analysis Services connection string.
        /// </summary>
        public string analysisServicesCS;

        /// <summary>
        /// Whether the tenant is an FCR challenger tenant.
        /// </summary>
        public bool isFCRChallenger;

        /// <summary>
        /// Whether the tenant is an AXL challenger tenant.
        /// </summary>
        public bool isAXLChallenger;
    }

    /// <summary>
    /// Model information
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{modelName}")]
    internal class ModelInfo
    {
        /// <summary>
        /// The name of the model.
        /// </summary>
        public string modelName;
        /// <summary>
        /// Whether this model is a Managed model.
        /// </summary>
        public bool managedModel;
        /// <summary>
        /// Whether this model is a Direct Query model.
        /// </summary>
        public bool directQueryMode;
        /// <summary>
        /// Whether this model is the default consolidation model for the tenant.
        /// </summary>
        public bool defaultConsolidationModel;
        /// <summary>
        /// The names of the dimensions the model has.
        /// </summary>
        public string[] dimensions;
        /// <summary>
        /// Full dimension information for each dimension name in the dimensions property.
        /// </summary>
        public ModelDimensionInfo[] dimensionInfo;
        /// <summary>
        /// The Views defined for the model.
        /// </summary>
        public ModelViewInfo[] modelViews;
        /// <summary>
        /// An object containing information about the processing status of the model.
        /// </summary>
        public ProcessingStatus processingStatus;
    }

    /// <summary>
    /// Model dimension information.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{dimensionName}")]
    internal class ModelDimensionInfo
    {
        /// <summary>
        /// The name of the dimension.
        /// </summary>
        public string dimensionName;
        /// <summary>
        /// The type of the dimension.
        /// </summary>
        public DimensionType dimensionType;
        /// <summary>
        /// An object containing information about the processing status of the dimension.
        /// </summary>
        public ProcessingStatus processingStatus;
        /// <summary>
        /// The name of the role of the dimension.
        /// </summary>
        public string role;
    }

    /// <summary>
    /// Model view information.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{viewName}")]
    internal class ModelViewInfo
    {
        /// <summary>
        /// The name of the text of a view.
        /// </summary>
        public string viewName;
        /// <summary>
        /// An array containing the dimensionality of a view.
        /// </summary>
        public ModelViewDimensionInfo[] modelViewDimensions;
    }

    /// <summary>
    /// Model view dimension information.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{dimensionName}-{hierarchyName} ({axis} {order})")]
    internal class ModelViewDimensionInfo
    {
        /// <summary>
        /// The name of the dimension.
        /// </summary>
        public string dimensionName;
        /// <summary>
        /// The name of the hierarchy, for dimensions that have multiple hierarchies.
        /// </summary>
        public string hierarchyName;
        /// <summary>
        /// The axis on which a dimension hierarchy is displayed.
        /// </summary>
        public ViewAxis axis;
        /// <summary>
        /// The position within an axis, where the first dimension is zero.
        /// </summary>
        public int order;
        /// <summary>
        /// The default member set for the dimension
        /// </summary>
        public QuerySpec querySpec;
    }

    /// <summary>
    /// Spec for querying members
    /// </summary>
    internal class QuerySpec
    {
        /// <summary>
        /// The operation
        /// </summary>
        public string operation;
        /// <summary>
        /// The member key to use
        /// </summary>
        public string memberKey;
        /// <summary>
        /// The member name to use
        /// </summary>
        public string memberName;
        /// <summary>
        /// The member tag
        /// </summary>
        public string memberTag;
        /// <summary>
        /// The member relationship
        /// </summary>
        public string memberRelationship;
        /// <summary>
        /// The leaf flag
        /// </summary>
        public bool isLeaf;
        /// <summary>
        /// The filter property
        /// </summary>
        public string filterProperty;
        /// <summary>
        /// The filter relationship
        /// </summary>
        public string filterRelationship;
        /// <summary>
        /// The filter value
        /// </summary>
        public string filterValue;
        /// <summary>
        /// The subset name
        /// </summary>
        public string subsetName;
        /// <summary>
        /// The level number to use
        /// </summary>
        public string levelNumber;
        /// <summary>
        /// The from level
        /// </summary>
        public string fromLevel;
        /// <summary>
        /// The remove duplicates flag
        /// </summary>
        public bool? removeDuplicates;
        /// <summary>
        /// The to level
        /// </summary>
        public string toLevel;
        /// <summary>
        /// The distance to go
        /// </summary>
        public string count;
        /// <summary>
        /// The child member sets
        /// </summary>
        public QuerySpec[] children;
    }

    /// <summary>
    /// All information about a Lordanor dimension.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{dimensionName}")]
    internal class DimensionInfo
    {
        /// <summary>
        /// The dimension name.
        /// </summary>
        public string dimensionName;
        /// <summary>
        /// The dimension type.
        /// </summary>
        public DimensionType dimensionType;
        /// <summary>
        /// Flag to indicate whether the dimension can have data members that are not leaves of hierarchies.
        /// </summary>
        public bool nonLeafDataMembers;
        /// <summary>
        /// Flag to indicate whether the dimension is time based.
        /// </summary>
        public bool timeBasedHierarchies;
        /// <summary>
        /// The table name for the dimension's translations.
        /// </summary>
        public string translations;
        /// <summary>
        /// The default display member for the dimension.
        /// </summary>
        public string defaultMember;
        /// <summary>
        /// The maximum depth of the members in the default display hierarchy.
        /// </summary>
        public int defaultHierarchyMaxDepth;
        /// <summary>
        /// The name of another dimension related to this dimension by sharing the same primary key.
        /// </summary>
        public string relatedDimension;
        /// <summary>
        /// List of all defined hierarchies on the dimension.
        /// </summary>
        public HierarchyInfo[] hierarchies;
        /// <summary>
        /// List of all custom member properties on the dimension.
        /// </summary>
        public PropertyInfo[] properties;
        /// <summary>
        /// An object containing information about the processing status of the dimension.
        /// </summary>
        public ProcessingStatus processingStatus;
    }

    /// <summary>
    /// All information about a Lordanor dimension hierarchy.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{dimensionName} - {hierarchyName}")]
    internal class HierarchyInfo
    {
        /// <summary>
        /// The name of the dimension the hierarchy exists on
        /// </summary>
        public string dimensionName;
        /// <summary>
        /// The hierarchy name.
        /// </summary>
        public string hierarchyName;
        /// <summary>
        /// The hierarchy's maximum level depth.
        /// </summary>
        public int maxDepth;
        /// <summary>
        /// The name of the default security profile for the hierarchy.
        /// </summary>
        public string defaultSecurityProfile;
        /// <summary>
        /// The member key of the default reporting member for the hierarchy.
        /// </summary>
        public int? defaultReportingMemberKey;
        /// <summary>
        /// The member key of the default input member for the hierarchy.
        /// </summary>
        public int? defaultInputMemberKey;
        /// <summary>
        /// An object containing information about the processing status of the hierarchy.
        /// </summary>
        public ProcessingStatus processingStatus;
        /// <summary>
        /// Flag to indicate whether the hierarchy is the default hierarchy for its dimension.
        /// </summary>
        public bool isDefaultHierarchy;
    }

    /// <summary>
    /// All information about a Lordanor dimension property.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{propertyName}")]
    internal class PropertyInfo
    {
        /// <summary>
        /// The property name.
        /// </summary>
        public string propertyName;
        /// <summary>
        /// The property type.
        /// </summary>
        public string propertyType;
        /// <summary>
        /// Flag to indicate whether the property is standard or custom.
        /// </summary>
        public bool standardProperty;
        /// <summary>
        /// Flag to indicate whether the property is reporting or custom.
        /// </summary>
        public bool reportingProperty;
        /// <summary>
        /// Flag to indicate whether the property is read only or writable.
        /// </summary>
        public bool readonlyProperty;
        /// <summary>
        /// An object containing information about the processing status of the property.
        /// </summary>
        public ProcessingStatus processingStatus;
    }

    /// <summary>
    /// A set of Hierarchy Members
    /// </summary>
    internal class HierarchyMembers : TalmeVio.Data.MultidimensionalQuery.HierarchyMembers<MemberInfo, int>
    { 

        /// <summary>
        /// int.MinValue is kept for the All member, so a real member key must never take this
        /// value.
        /// </summary>
        public override bool IsAllKey(int key) { return key == int.MinValue; }
    }
}
