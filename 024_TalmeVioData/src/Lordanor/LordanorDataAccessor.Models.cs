/*
 * Plain data models that the Lordanor accessor reads from and writes to JSON: tenant, user, token
 * and error payloads, model/dimension/hierarchy/property metadata, view query specs, hierarchy
 * members, subsets, file-manager entries and notification shapes. Most are field-only classes
 * whose field names must match the JSON keys. MemberInfo is the exception: it plugs into the
 * generic multidimensional layer through IMember<int>, and its parent/children links are excluded
 * from serialization so they can be built after loading.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using Serilog;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GraphQL;
using GraphQL.Client.Http;
using GraphQL.Client.Serializer.Newtonsoft;
using TalmeVio.Core;
using TalmeVio.Data.Access;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.MultidimensionalQuery;
using TalmeVio.Resources;


namespace TalmeVio.Data.Lordanor
{
	// Implementation for REST cube
    public partial class LordanorDataAccessor : HttpJsonDataAccessorBase, IMdqDataAccessor<MemberInfo, int>, IRelationalAccessor
	{
		/// <summary>
		/// Nested in the partial accessor and marked internal const, so the value is compiled into
		/// each place that reads it.
		/// </summary>
		static class FeatureFlags
		{
			internal const string CellUpdateable = "RAD-680-AXL_UpdatableCell";
		}
    }


    // ErrorMessage for resposes
    public class ErrorMessage
    {
        public string error;
    }

    public class ErrorInfo
    {
        public string trackingNumber;
        public string deepMessage;
        public string message;
        /// <summary>
        /// Error detail can nest: an ExceptionInfo may carry an innerError, forming a chain that
        /// ends at the first null.
        /// </summary>
        public ExceptionInfo error;
    }


    public class ExceptionInfo
    {
        public string code;
        public string message;
        public ExceptionInfo innerError;
    }


    public class AuthConfig
    {
        public string Audience;
        public string ClientId;
        public string Domain;
    }

    public class LordanorToken
    {
        /// <summary>
        /// Success reports whether the token request worked; Message can hold the reason when it
        /// did not.
        /// </summary>
        public bool Success;
        public string Username;
        public string Tenant;
        public string Token;
        public string Message;
    }


    [System.Diagnostics.DebuggerDisplay("{name} ({userName}) ({obfuscatedId})")]
    class UserData
    {
        public string name;
        public string userName;
        public string logId;
        public string obfuscatedId;
    }


    [System.Diagnostics.DebuggerDisplay("{name}")]
    class TenantInfo
    {
        public string name;
        public string webApiUrl;
        public string license;
        public string environment;
        public string bgColor;
        public string analysisServicesCS;
        public bool isFCRChallenger;
        public bool isAXLChallenger;
    }

    [System.Diagnostics.DebuggerDisplay("{modelName}")]
    class ModelInfo
    {
        public string modelName;
        public bool managedModel;
        public bool directQueryMode;
        public bool defaultConsolidationModel;
        public string[] dimensions;
        public ModelDimensionInfo[] dimensionInfo;
        public ModelViewInfo[] modelViews;
        public ProcessingStatus processingStatus;
    }


    [System.Diagnostics.DebuggerDisplay("{dimensionName}")]
    class ModelDimensionInfo
    {
        public string dimensionName;
        public DimensionType dimensionType;
        public ProcessingStatus processingStatus;
        public string role;
    }


    [System.Diagnostics.DebuggerDisplay("{viewName}")]
    class ModelViewInfo
    {
        public string viewName;
        public ModelViewDimensionInfo[] modelViewDimensions;
    }


    [System.Diagnostics.DebuggerDisplay("{dimensionName}-{hierarchyName} ({axis} {order})")]
    class ModelViewDimensionInfo
    {
        public string dimensionName;
        public string hierarchyName;
        public ViewAxis axis;
        public int order;
        /// <summary>
        /// Each view dimension carries one QuerySpec tree; its children array nests further specs
        /// recursively.
        /// </summary>
        public QuerySpec querySpec;
    }

    class QuerySpec
    {
        public string operation;
        public string memberKey;
        public string memberName;
        public string memberTag;
        public string memberRelationship;
        public bool isLeaf;
        public string filterProperty;
        public string filterRelationship;
        public string filterValue;
        public string subsetName;
        /// <summary>
        /// Level and count values arrive as strings here rather than ints, so any numeric use needs
        /// parsing by the reader.
        /// </summary>
        public string levelNumber;
        public string fromLevel;
        /// <summary>
        /// Nullable so an absent key stays null and can be told apart from an explicit false.
        /// </summary>
        public bool? removeDuplicates;
        public string toLevel;
        public string count;
        public QuerySpec[] children;
    }


    [System.Diagnostics.DebuggerDisplay("{dimensionName}")]
    class DimensionInfo
    {
        public string dimensionName;
        public DimensionType dimensionType;
        public bool nonLeafDataMembers;
        public bool timeBasedHierarchies;
        public string translations;
        public string defaultMember;
        public int defaultHierarchyMaxDepth;
        public string relatedDimension;
        public HierarchyInfo[] hierarchies;
        public TalmeVio.Data.Lordanor.PropertyInfo[] properties;
        public ProcessingStatus processingStatus;
    }


    [System.Diagnostics.DebuggerDisplay("{dimensionName} - {hierarchyName}")]
    class HierarchyInfo
    {
        public string dimensionName;
        public string hierarchyName;
        public int maxDepth;
        public string defaultSecurityProfile;
        /// <summary>
        /// Nullable because a hierarchy may have no default reporting or input member.
        /// </summary>
        public int? defaultReportingMemberKey;
        public int? defaultInputMemberKey;
        public ProcessingStatus processingStatus;
        public bool isDefaultHierarchy;
    }


    [System.Diagnostics.DebuggerDisplay("{propertyName}")]
    class PropertyInfo
    {
        public string propertyName;
        public string propertyType;
        public bool standardProperty;
        public bool reportingProperty;
        public bool readonlyProperty;
        public ProcessingStatus processingStatus;
    }


    class HierarchyMembers : HierarchyMembers<MemberInfo, int>
	{
		/// <summary>
		/// int.MinValue is the sentinel key for the "All" member, so no real member key may take
		/// that value.
		/// </summary>
		public override bool IsAllKey(int key) { return key == int.MinValue; }
	}


    [System.Diagnostics.DebuggerDisplay("{Key} - {Name} ({Caption})")]
    class MemberInfo : IMember<int>
	{
		/// <summary>
		/// Converts the one-based Level from JSON to a zero-based number, e.g. Level 1 gives 0 and
		/// Level 3 gives 2. JsonIgnore keeps this derived value out of serialization.
		/// </summary>
		[JsonIgnore]
		public int LevelNumber { get { return Level - 1; } }


		/// <summary>
		/// Explicit interface members expose the public fields to the generic layer. Parent and
		/// Children read the ignored link fields, so they stay null until those links are filled in
		/// after loading.
		/// </summary>
		int IMember<int>.Key { get { return Key; } }
		string IMember<int>.Name { get { return Name; } }
		string IMember<int>.Caption { get { return Caption; } }
		IMember<int> IMember<int>.Parent { get { return parent; } }
		/// <summary>
		/// A List&lt;MemberInfo&gt; is returned directly, which works because
		/// IReadOnlyList&lt;T&gt; is covariant and MemberInfo implements IMember&lt;int&gt;.
		/// </summary>
		IReadOnlyList<IMember<int>> IMember<int>.Children { get { return children; } }
		int IMember<int>.LevelNumber { get { return LevelNumber; } }
		Dictionary<string, object> IMember<int>.Properties { get { return properties; } }
		/// <summary>
		/// These order values have storage only behind the interface, so they can be read or set
		/// only through an IMember&lt;int&gt; reference.
		/// </summary>
		int IMember<int>.HierarchizeOrder { get; set; }
		int IMember<int>.HierarchizePostOrder { get; set; }


		/// <summary>
		/// Key 42 with Caption "Sales" prints as "42 (Sales)".
		/// </summary>
		public override string ToString() { return Key.ToString() + " (" + Caption + ")"; }


		public int Key;
		public string Name;
		public string Caption;
		public int Level;
		/// <summary>
		/// ParentKey is the serialized link to the parent; the ignored parent field is the object
		/// form of the same relation.
		/// </summary>
		public int? ParentKey;
		public bool IsLeaf;
		public int? Operator;
		public DateTime? StartDate;
		public DateTime? EndDate;
		public bool CanSelect;
		public int? BaseKey;

		/// <summary>
		/// Excluded from JSON, so it is never filled from a response and must be set in code.
		/// </summary>
		[JsonIgnore]
		public string OriginalName;

		[JsonIgnore]
		public MemberInfo parent;

		[JsonIgnore]
		public List<MemberInfo> children;

		/// <summary>
		/// Not ignored, unlike the link fields, so it round-trips with JSON and is null when the
		/// payload omits it.
		/// </summary>
		public Dictionary<string, object> properties;
	}


	[System.Diagnostics.DebuggerDisplay("{subsetName}")]
	class SubsetInfo
	{
		public string dimensionName;
		public string hierarchyName;
		public string subsetName;
		public string[] members;
    }


    // File Manager types
    [System.Diagnostics.DebuggerDisplay("{name} - {fullPath}")]
    class FileSystemObject
    {
        /// <summary>
        /// Folders nest: each entry may hold child entries of the same type in folderContent.
        /// </summary>
        public FileSystemObject[] folderContent;
        public int textContentSize;
        public int binaryContentSize;
        public int id;
        public bool isGlobal;
        public string name;
        public string path;
        public bool isRoot;
        public int parentId;
        public string lastModified;
        public int objectRights;
        public int folderRights;
        public string fullPath;
        public FileSystemType objectType;
    }


    // Scipt Calc Types
    public class CalcScriptResult
    {
        /// <summary>
        /// BatchId identifies the batch started by a calc script run.
        /// </summary>
        public string BatchId;
    }

    // class to hold SignalR connection details
    public class SignalRConnfig
    {
        public string url;
        public string token;
    }

    public class ToastNotification
    {
        public string Message { get; set; }
        public ToastType Type { get; set; }
        /// <summary>
        /// OperationId can tie a toast back to the operation it reports on.
        /// </summary>
        public string OperationId { get; set; }
    }
}
