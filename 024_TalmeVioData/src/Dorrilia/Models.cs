/*
 * Maps the service's JSON payloads onto plain classes, covering sign-in and token replies,
 * workspace, model, module, dimension, view, member and line item listings, and writeback and
 * query replies. Most listing replies reuse ApiPagedResponse<T>, which adds paging counts and an
 * items array to the shared code, meta and status. Member and the two line item classes implement
 * IMember<string> and ILineItem by mapping their fields onto the interface members.
 * HierarchyMembers turns a paged member reply or a line item array into roots, plus lookups by
 * key, name and caption.
 */
using System;
using System.Linq;

using TalmeVio.Data.MultidimensionalQuery;

// naming isn't great but those are the keys in the Dorrilia payload so leaving it like this

namespace TalmeVio.Data.Dorrilia
{
	public class AuthMeta
	{
		public string validationUrl;
	}

	public class AuthResponse
	{
		public AuthMeta meta;

		public string status;
		public string statusMessage;
	}

	internal class SsoConnectionsRequest
	{
		public string userEmail;
	}

	internal class SsoPreLoginRequest
	{
		public string email;
		public string query;
		public bool remember;
	}

	internal class SsoPreLoginResponse
	{
		public LoginProvider[] loginProviders { get; set; }
	}

	[System.Diagnostics.DebuggerDisplay("{name}")]
	internal class LoginProvider
	{
		public string name { get; set; }
		public string url { get; set; }
	}

	public class TokenInfoResponse : AuthResponse
	{
		public TokenInfo tokenInfo;
	}

	public class TokenInfo
	{
		/// <summary>
		/// expiresAt counts milliseconds since the Unix epoch. ExpiresAt converts it to a
		/// zero-offset DateTimeOffset on each read, and an unset 0 gives the epoch itself.
		/// </summary>
		public DateTimeOffset ExpiresAt => DateTimeOffset.FromUnixTimeMilliseconds(expiresAt);

		public long expiresAt;
		public string tokenId;
		public string tokenValue;
		public string refreshTokenId;
	}

	public class TokenValidateResponse : AuthResponse
	{
		public UserInfo userInfo;
		public TokenInfo tokenInfo;
		public ConnectionInfo connectionInfo;
	}

	public class UserInfo
	{
		public string userGuid;
		public string userId;
		public string customerGuid;
	}

	public class ConnectionInfo
	{
		public string ssoServerGuid;
		public string connectionMethod;
	}

	public class Paging
	{
		public int currentPageSize;
		public int totalSize;
		public int offset;
	}

	public class ApiMeta
	{
		public string schema;
		public Paging paging;
	}

	public class ApiStatus
	{
		public int code;
		public string message;
	}

	public class ApiResponse
	{
		/// <summary>
		/// Every class deriving from ApiResponse carries these three parts: a QueryCode, meta with
		/// schema and paging, and a status holding its own numeric code and message.
		/// </summary>
		public QueryCode code;
		public ApiMeta meta;
		public ApiStatus status;
	}

	/// <summary>
	/// Adds the limit, offset, total and more fields and the items array, so each typed listing
	/// reply only names its item type.
	/// </summary>
	public class ApiPagedResponse<T> : ApiResponse
	{
		public int limit;
		public int offset;
		public int total;
		public bool more;

		public T[] items;
	}

	[System.Diagnostics.DebuggerDisplay("{name} - {id}")]
	internal class Workspace
	{
		public string id;
		public string name;
		public bool active;
		public long sizeAllowance;
		public long currentSize;
	}

	internal class WorkspacesResponse : ApiResponse
	{
		public Workspace[] workspaces;
	}

	[System.Diagnostics.DebuggerDisplay("{name} - {id}")]
	public class WorkspaceDetail
	{
		public string id;
		public string name;
		public string resourceType;
		public Customer customer;
		public DataCenterInfo dataCenterInfo;
	}

	[System.Diagnostics.DebuggerDisplay("{name} - {id}")]
	public class Customer
	{
		public string id;
		public string name;
	}

	[System.Diagnostics.DebuggerDisplay("{name} - ({serviceBaseUrl})")]
	public class DataCenterInfo
	{
		public string name;
		public string serviceBaseUrl;
	}

	public class WorkspaceDetailsResponse : ApiPagedResponse<WorkspaceDetail>
	{
		/// <summary>
		/// Both flags are recomputed on each read. Two workspaces of one customer give false here,
		/// while isMultiWorkspace gives true for the same reply.
		/// </summary>
		public bool isMultiTenant => items.Select(ws => ws.customer.id).Distinct().Count() > 1;
		public bool isMultiWorkspace => items.Length > 1;
	}

	[System.Diagnostics.DebuggerDisplay("{name} - {id}")]
	public class ModelDetail
	{
		public string id;
		public string name;
		public string resourceType;
	}

	public class ModelDetailsResponse : ApiPagedResponse<ModelDetail>
	{
	}

	[System.Diagnostics.DebuggerDisplay("{name} - {id}")]
	internal class Model
	{
		public string id;
		public string activeState;
		public string name;
		public string currentWorkspaceId;
		public string currentWorkspaceName;

		// '{coreUrl}' is Dorrilia's API version which it doesn't look like follows its semantic versioning convention and changes on its own from release to release
		public string modelUrl;  // part of '/2/0/workspaces/{workspaceId}/models/{modelId}/batch/views/{viewId}/query'
	}

	internal class ModelsResponse : ApiResponse
	{
		public Model[] models;
	}

	internal class ModelUrl
	{
		public string coreUrl;
	}

	[System.Diagnostics.DebuggerDisplay("{name} - {id}")]
	internal class Module
	{
		public string id;
		public string name;
	}

	internal class ModulesResponse : ApiResponse
	{
		public Module[] modules;
	}

	[System.Diagnostics.DebuggerDisplay("{name} - {id}")]
	internal class ModulePrivate
	{
		public string id;

		public string name;
		public long cellCount;
		public string resourceType;
		public string timeRange;
		public string timeScale;

		public ModuleDimensionPrivate[] dimensions;
		public ModuleViewPrivate[] views;
	}

	[System.Diagnostics.DebuggerDisplay("{name} - {id}")]
	internal class ModuleDimensionPrivate
	{
		public string id;
		public string name;
		public long memberCount;
	}

	[System.Diagnostics.DebuggerDisplay("{name} - {id}")]
	internal class ModuleViewPrivate
	{
		public string id;
		public string name;
	}

	internal class ModulesPrivateResponse : ApiPagedResponse<ModulePrivate>
	{
	}

	[System.Diagnostics.DebuggerDisplay("{name} - {id}")]
	internal class Dimension
	{
		public string id;
		public string name;
		public string version;
		public string resourceType;
		public string type;
		public int size;
	}

	internal class DimensionsRepsonse : ApiPagedResponse<Dimension>
	{
	}

	[System.Diagnostics.DebuggerDisplay("{name} - {id}")]
	internal class View
	{
		public string code;
		public string id;
		public string name;
	}

	internal class ViewsResponse : ApiPagedResponse<View>
	{
		// filtered to visibility only
		public View[] views;
	}

	[System.Diagnostics.DebuggerDisplay("{viewName} - {viewId}")]
	internal class ViewDefinition : ApiResponse
	{
		public string viewName;
		public string viewId;

		// definition
		public ViewDimensionDefinition[] columns;
		public ViewDimensionDefinition[] rows;
		public ViewDimensionDefinition[] pages;
	}

	[System.Diagnostics.DebuggerDisplay("{name} - {id}")]
	internal class ViewDimensionDefinition
	{
		public string name;
		public string id;
	}

	internal class ViewData : ApiResponse
	{
		// data
		public string[] pages;
		public string[][] columnCoordinates;
		public ViewDataRow[] rows;
	}

	internal class ViewDataRow
	{
		public string[] rowCoordinates;
	}

	[System.Diagnostics.DebuggerDisplay("{name} - {id}")]
	internal class ViewDefinitionPrivate : ApiResponse
	{
		public string id;
		public string name;
		public string version;
		public ViewAxesDefinitionPrivate axes;
	}

	internal class ViewAxesDefinitionPrivate
	{
		public ViewPageAxisDefinitionPrivate pages;
		public ViewAxisDefinitionPrivate columns;
		public ViewAxisDefinitionPrivate rows;
	}

	internal class ViewPageAxisDefinitionPrivate
	{
		public ViewPageDimensionDefinitionPrivate[] pageAxes;
		public string version;
	}

	internal class ViewPageDimensionDefinitionPrivate
	{
		public string dimension;
		public string selectedItem;
	}

	internal class ViewAxisDefinitionPrivate
	{
		public string[] dimensions;
		/// <summary>
		/// A list per dimension, where each item corresponds to the dimension
		/// at the equivalent index in <see cref="dimensions"/>.
		/// For all but the last dimension, each item contains one string.
		/// For the last dimension, the string can contain two members, separated by a tab (\t), where
		/// the second member is a surrogate member.
		/// Both members come from the same dimension, so the surrogate has the same dimension ID as
		/// the corresponding item in <see cref="dimensions"/>.
		/// </summary>
		public string[][] items;
		public string version;
	}

	/// <summary>
	/// IMember&lt;string&gt; is implemented explicitly, so Key, Caption, Parent and the rest are
	/// seen only through the interface, while the payload fields stay public.
	/// </summary>
	[System.Diagnostics.DebuggerDisplay("{name} - {id}")]
	internal class Member : IMember<string>
	{
		public string id;
		public string name;
		public string label;
		public string parent;
		public string memberClassId;
		public int depth;
		public int ordinal;

		string IMember<string>.Key => id;
		string IMember<string>.Name => name;
		/// <summary>
		/// Caption falls back to name when the payload has no label.
		/// </summary>
		string IMember<string>.Caption => label ?? name;

		public Member parentMember;
		/// <summary>
		/// FromMembers links parentMember and children after reading each member; until then Parent
		/// is null.
		/// </summary>
		IMember<string> IMember<string>.Parent => parentMember;

		public System.Collections.Generic.List<Member> children;
		/// <summary>
		/// Children is null rather than empty for a member with no children, because the list is
		/// created only when a first child is added.
		/// </summary>
		System.Collections.Generic.IReadOnlyList<IMember<string>> IMember<string>.Children => children?.AsReadOnly();

		/// <summary>
		/// depth is one-based here, so a member with depth 1 has LevelNumber 0; FromMembers applies
		/// the same depth - 1 when tracking maxDepth.
		/// </summary>
		int IMember<string>.LevelNumber => depth - 1;

		public System.Collections.Generic.Dictionary<string,object> MemberProperties { get; set; }
		System.Collections.Generic.Dictionary<string, object> IMember<string>.Properties => MemberProperties;

		int IMember<string>.HierarchizeOrder { get; set; }
		int IMember<string>.HierarchizePostOrder { get; set; }

		public override string ToString()
		{
			return id + " (" + label + ")";
		}
	}

	internal class MemberWithProperties : Member
	{
		public MemberPropertyValue[] propertiesValues;
	}

	internal class MemberPropertyValue
	{
		public string memberPropertyId;
		public string itemId;
		public string itemValue;
	}

	internal class LineItemMember : Member
	{
		public NumberFormat formatMetadata;
		public string style;
		public bool breakbackEnabled;
		public string[] dimensions;
	}

	internal class HierarchyMembers : HierarchyMembers<Member, string>
	{
		/// <summary>
		/// Builds the tree in one pass over items, so each parent must come before its children; a
		/// parent id not yet seen throws InvalidOperationException. Ids must be unique because
		/// Dictionary.Add throws on a repeat, while a repeated name or caption keeps the first
		/// member that had it.
		/// </summary>
		internal static HierarchyMembers FromMembers<TMember>(
			System.StringComparer culture,
			ApiPagedResponse<TMember> members,
			Func<TMember, System.Collections.Generic.Dictionary<string, object>> getProperties
		) where TMember : Member
		{
			// The key table uses the default ordinal comparison, so ids must match exactly, while
			// the name and caption tables use the passed comparer.
			var hierarchyMembers = new HierarchyMembers
			{
				memberLookupByKey = new System.Collections.Generic.Dictionary<string, Member>(members.items.Length),
				// In .NET Framework, the StringComparer used for these lookup tables determines behaviour when looking up
				// items by name or caption, but the culture is biased against the invariant culture, so lookup by an
				// invariant name or caption won't work.
				// But the invariant culture still sorts and compares the same as other other cultures, so use it instead.
				memberLookupByName = new System.Collections.Generic.Dictionary<string, Member>(members.items.Length, culture),
				memberLookupByCaption = new System.Collections.Generic.Dictionary<string, Member>(members.items.Length, culture),
			};
			var roots = new System.Collections.Generic.List<Member>();
			var maxDepth = 0;

			foreach (var member in members.items) {
				// maxDepth ends as the largest depth - 1 seen: depths 1, 2 and 3 give 2, and an
				// empty items array leaves it at 0.
				maxDepth = Math.Max(maxDepth, member.depth - 1);

				// getProperties runs before this member is linked to its parent, so it cannot rely
				// on parentMember or children.
				member.MemberProperties = getProperties(member);
				hierarchyMembers.memberLookupByKey.Add(member.id, member);
				if (!hierarchyMembers.memberLookupByName.ContainsKey(member.name)) {
					hierarchyMembers.memberLookupByName.Add(member.name, member);
				}
				// The caption table takes the name first and then the label, so a member can be
				// found by either. If another member already used that string, the earlier entry
				// wins, and a label equal to the name is not added twice.
				if (!hierarchyMembers.memberLookupByCaption.ContainsKey(member.name)) {
					hierarchyMembers.memberLookupByCaption.Add(member.name, member);
				}
				if (member.label != null && !hierarchyMembers.memberLookupByCaption.ContainsKey(member.label)) {
					hierarchyMembers.memberLookupByCaption.Add(member.label, member);
				}

				// A null parent makes a root. Only roots go into members; all others are reached
				// through children.
				if (member.parent == null) {
					roots.Add(member);
				} else {
					if (!hierarchyMembers.memberLookupByKey.TryGetValue(member.parent, out var parent)) {
						throw new InvalidOperationException(
							"Could not find parent " + member.parent + " for " + member.id + "."
						);
					}
					member.parentMember = parent;
					if (parent.children == null) {
						parent.children = new System.Collections.Generic.List<Member>();
					}
					parent.children.Add(member);
				}
			}

			// The hierarchize order is computed only after the last member is linked, so it is
			// worked out over the whole tree.
			hierarchyMembers.members = roots.AsReadOnly();
			hierarchyMembers.maxDepth = maxDepth;
			hierarchyMembers.members.CalculateHierarchizeOrder<string>();
			return hierarchyMembers;
		}

		/// <summary>
		/// Builds a flat list, not a tree. Each line item becomes a LineItemMember at depth 1, so
		/// LevelNumber is 0, and ordinal follows array order, so the third line item gets ordinal
		/// 2. Ids must be unique as in FromMembers, and since line items carry no label, the
		/// caption table holds names only.
		/// </summary>
		internal static HierarchyMembers FromLineItems(System.StringComparer culture, ILineItem[] lineItems)
		{
			var hierarchyMembers = new HierarchyMembers
			{
				memberLookupByKey = new System.Collections.Generic.Dictionary<string, Member>(lineItems.Length),
				// In .NET Framework, the StringComparer used for these lookup tables determines behaviour when looking up
				// items by name or caption, but the culture is biased against the invariant culture, so lookup by an
				// invariant name or caption won't work.
				// But the invariant culture still sorts and compares the same as other other cultures, so use it instead.
				memberLookupByName = new System.Collections.Generic.Dictionary<string, Member>(lineItems.Length, culture),
				memberLookupByCaption = new System.Collections.Generic.Dictionary<string, Member>(lineItems.Length, culture),
			};
			var members = new System.Collections.Generic.List<Member>();
			var ordinal = 0;

			// Held at 0 because no line item gets a parent here.
			const int maxDepth = 0;

			foreach (var lineItem in lineItems)
			{
				var member = new LineItemMember()
				{
					id = lineItem.Id,
					name = lineItem.Name,
					ordinal = ordinal,
					depth = maxDepth + 1,
					formatMetadata = lineItem.Format,
					style = lineItem.Style,
					breakbackEnabled = lineItem.breakbackEnabled,
					dimensions = lineItem.Dimensions,
				};

				hierarchyMembers.memberLookupByKey.Add(member.id, member);
				if (!hierarchyMembers.memberLookupByName.ContainsKey(member.name))
				{
					hierarchyMembers.memberLookupByName.Add(member.name, member);
				}
				if (!hierarchyMembers.memberLookupByCaption.ContainsKey(member.name))
				{
					hierarchyMembers.memberLookupByCaption.Add(member.name, member);
				}

				members.Add(member);
				ordinal++;
			}

			hierarchyMembers.members = members.AsReadOnly();
			hierarchyMembers.maxDepth = maxDepth;
			return hierarchyMembers;
		}
	}

	[System.Diagnostics.DebuggerDisplay("{name} - {id}")]
	internal class DimensionResponse : ApiResponse
	{
		public string id;
		public string name;
		public string version;
		public string resourceType;
		public string type;
		public long size;
		public MemberClass[] memberClasses;
	}

	[System.Diagnostics.DebuggerDisplay("{name} - {id}")]
	internal class MemberClass
	{
		public string id;
		public string name;
		public string version;
		public string resourceType;
		public MemberClassProperty[] properties;
	}

	[System.Diagnostics.DebuggerDisplay("{name} - {id}")]
	internal class MemberClassProperty
	{
		public string id;
		public string name;
		public string version;
		public string resourceType;
		public NumberFormat format;
	}

	internal class MembersResponse : ApiPagedResponse<Member>
	{
	}

	internal class MembersWithPropertiesResponse : ApiPagedResponse<MemberWithProperties>
	{
	}

	[System.Diagnostics.DebuggerDisplay("{name} - {id}")]
	internal class LineItem : ILineItem
	{
		public string id;
		public string name;
		public string formula;
		public string format;
		public NumberFormat formatMetadata;
		public string style;
		public bool breakback;
		public Dimension[] appliesTo;

		string ILineItem.Id => id;
		string ILineItem.Name => name;
		/// <summary>
		/// ILineItem.Format comes from formatMetadata; the plain format string is not exposed
		/// through the interface.
		/// </summary>
		NumberFormat ILineItem.Format => formatMetadata;
		string ILineItem.Style => style;
		bool ILineItem.breakbackEnabled => breakback;
		/// <summary>
		/// Reduces appliesTo to its dimension ids in the same order, and yields null when appliesTo
		/// is null.
		/// </summary>
		string[] ILineItem.Dimensions => appliesTo?.Select(d => d.id).ToArray();
	}

	internal class LineItemsResponse : ApiPagedResponse<LineItem>
	{
	}

	[System.Diagnostics.DebuggerDisplay("{name} - {id}")]
	internal class LineItemPrivate : ILineItem
	{
		public string id;
		public string name;
		public int ordinal;
		public NumberFormat format;  // NOTE: typically a presentation NumberFormat as defined in the Dorrilia API
		public string style;
		public int depth;
		public bool leaf;
		public string timeRange;
		public string timeScale;
		public bool breakbackEnabled;
		public ModuleDimensionPrivate[] dimensions;

		string ILineItem.Id => id;
		string ILineItem.Name => name;
		NumberFormat ILineItem.Format => format;
		string ILineItem.Style => style;
		bool ILineItem.breakbackEnabled => breakbackEnabled;
		/// <summary>
		/// Same id mapping as LineItem, read from the module dimension list; null when dimensions
		/// is null.
		/// </summary>
		string[] ILineItem.Dimensions => dimensions?.Select(d => d.id).ToArray();
	}

	internal class LineItemsPrivateResponse : ApiPagedResponse<LineItemPrivate>
	{
	}

	internal class NumberFormat
	{
		public string dataType;
		public int minimumSignificantDigits;
		public int decimalPlaces;
		public string negativeNumberNotation;
		public string unitsType;
		public string unitsDisplayType;
		public string zeroFormat;
		public string comparisonIncrease;
		public string groupingSeparator;
		public string decimalSeparator;
		public string periodType;
		public string currencyCode;

		public string dimensionAid;
		public bool selectiveAccessApplied;
		public bool showAll;

		public string textType;
	}

	internal class WritebackFailure
	{
		public int requestIndex;
		public string failureType;
		public string failureMessageDetails;
	}

	internal class WritebackResponse : ApiResponse
	{
		public int numberOfCellsChanged;
		public WritebackFailure[] failures;
	}

	// This corresponds to the actual CreateQueryResponse.
	// Terminology is used very loosely in the API.
	public class QueryResponse : ApiResponse
	{
		public string queryID;
	}

	internal class QueryStatusMetrics
	{
		public string qid;
		public string workspaceId;
		public string modelId;
		public string userId;
		public long moduleId;
		public int cellCount;
		public int cellValueCount;
		public int lineItemCount;
		public int dimensionCount;
		public int memberCount;
		public QueryStatusMetricsRequest request;
		public QueryStatusMetricsCore core;
		public int statusCode;
	}
}
