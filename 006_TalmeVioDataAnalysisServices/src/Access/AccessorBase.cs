using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using TalmeVio.Data.Alias;
using TalmeVio.Data.Cache;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Data.Access
{
	/// <summary>
	/// Base of the data accessors: the logger, the per-user metadata cache and the connection
	/// aliases they share, the handlers for report objects the server no longer knows, and the
	/// helpers for schema rowset values (booleans, unique names, hierarchy origins, display info).
	/// </summary>
	public abstract class AccessorBase
	{
		// HIERARCHY_ORIGIN values (OLE DB for OLAP / XMLA).
		private const int MD_USER_DEFINED = 1;
		private const int MD_SYSTEM_ENABLED = 2;

		// DISPLAY_INFO: the low 16 bits are the child count, then the flags.
		private const int MDDISPINFO_CHILD_COUNT = 0xFFFF;
		private const int MDDISPINFO_DRILLED_DOWN = 0x10000;
		private const int MDDISPINFO_PARENT_SAME_AS_PREV = 0x20000;

		protected ITalmeVioLogger _logger;
		protected IUserCache _UserCache;
		protected IConnectionAliasCollection _aliases;

		protected AccessorBase(ITalmeVioLogger logger = null, IUserCache cache = null, IConnectionAliasCollection aliases = null)
		{
			_logger = logger ?? ServiceProvider.Current.GetInstance<ITalmeVioLogger>();
			_UserCache = cache ?? new UserCache(CultureInfo.CurrentCulture);
			_aliases = aliases ?? new ConnectionAliasCollection();
			_UserCache.AllowUncheckedAccess = AllowUncheckedCacheAccess;
		}

		/// <summary>Default for new accessors: whether the cache may be read without checking the user's permission first.</summary>
		public static bool AllowUncheckedCacheAccess { get; set; }

		/// <summary>Default for new accessors: whether metadata unique names are compared case-sensitively.</summary>
		public static bool UseCaseSensitiveMetadataKeys { get; set; }

		/// <summary>Send timeout in seconds for requests through the data proxy, or null for the default.</summary>
		public static int? ProxySendTimeout { get; set; }

		/// <summary>Name of a <see cref="ConnectionType"/> that replaces the type of every connection, or null.</summary>
		public static string ConnectionOverrideType { get; set; }

		public virtual IConnectionAliasCollection Aliases => _aliases;

		public Action<ReportDefinition.Dimension> OnInvalidDimension { get; set; }
		public Action<ReportDefinition.Member> OnInvalidMember { get; set; }
		public Action<ReportDefinition.Level> OnInvalidLevel { get; set; }
		public Action<ReportDefinition.Kpi> OnInvalidKpi { get; set; }

		public event EventHandler<EventArgsWithReturnValue<QueryReaderHandler, QueryReaderHandler>> BeforeMultidimensionalQueryConvertedToRelational;
		public event EventHandler<EventArgs<List<List<MemberInfoList>>>> AfterMultidimensionalQueryConvertedToRelational;

		/// <summary>Lets a listener replace the handler of a query that is run relationally; returns the replacement or null.</summary>
		protected QueryReaderHandler OnBeforeMultidimensionalQueryConvertedToRelational(QueryReaderHandler handler)
		{
			var e = new EventArgsWithReturnValue<QueryReaderHandler, QueryReaderHandler>(handler);
			BeforeMultidimensionalQueryConvertedToRelational?.Invoke(this, e);
			return e.Value;
		}

		protected void OnAfterMultidimensionalQueryConvertedToRelational(List<List<MemberInfoList>> axes)
		{
			AfterMultidimensionalQueryConvertedToRelational?.Invoke(this, new EventArgs<List<List<MemberInfoList>>>(axes));
		}

		protected void LogMissingObject(string uniqueName, string objectType)
		{
			_logger.Warning("{ObjectType} {UniqueName} was not found", objectType, uniqueName);
		}

		protected abstract Dictionary<string, string> RetrieveOlapRow(Connection Conn, Guid Schema, string UniqueName, int UniqueNameRestrictionPosition);

		/// <summary>The relational connection behind <paramref name="conn"/>, or null when there is none.</summary>
		public virtual RelationalConnection GetRelationalConnection(Connection conn)
		{
			return null;
		}

		#region Cache

		protected virtual PolicyItem GetCachePolicy(Connection Conn, Guid Schema)
		{
			return ApplicationCache.GetCachePolicy(Conn, Schema);
		}

		/// <summary>Caches each row under the value of its <paramref name="UniqueNameField"/>; true when every row was cached.</summary>
		protected bool TryCacheOlapRowset(Connection Conn, Guid Schema, string UniqueNameField, List<Dictionary<string, string>> rowset)
		{
			var policy = GetCachePolicy(Conn, Schema);
			if (policy.PolicyType == PolicyTypes.Off || rowset == null)
				return false;

			bool all = true;
			foreach (var row in rowset)
			{
				if (!row.TryGetValue(UniqueNameField, out var key) || key == null || !_UserCache.TryAddValues(Conn, Schema, key, policy, row))
					all = false;
			}
			return all;
		}

		protected bool TryCacheOlapRowset(Connection Conn, Guid Schema, XmlDocument doc)
		{
			return _UserCache.TryAddValues(Conn, Schema, GetCachePolicy(Conn, Schema), doc);
		}

		protected bool TryCacheOlapRow(Connection Conn, Guid Schema, string UniqueNameField, Dictionary<string, string> row)
		{
			return row.TryGetValue(UniqueNameField, out var key) && key != null
				&& TryCacheOlapRow(Conn, Schema, key, GetCachePolicy(Conn, Schema), row);
		}

		protected bool TryCacheOlapRow(Connection Conn, Guid Schema, string UniqueName, PolicyItem Policy, Dictionary<string, string> row)
		{
			return _UserCache.TryAddValues(Conn, Schema, UniqueName, Policy, row);
		}

		protected bool TryGetCachedRow(Connection Conn, Guid Schema, string UniqueName, out Dictionary<string, string> row)
		{
			return _UserCache.TryGetValues(Conn, Schema, UniqueName, GetCachePolicy(Conn, Schema), out row);
		}

		protected bool TryGetCachedRow(Connection Conn, Guid Schema, Func<Dictionary<string, string>, bool> predicate, out Dictionary<string, string> row)
		{
			return _UserCache.TryGetValues(Conn, Schema, predicate, GetCachePolicy(Conn, Schema), out row);
		}

		protected bool TryCacheValue<T>(Connection Conn, PolicyItem Policy, Guid Schema, string key, T value)
		{
			return _UserCache.TryAddValue(Conn, Policy, Schema, key, value);
		}

		#endregion

		#region Schema value helpers

		public static string BoolToSchemaString(bool b)
		{
			return b ? "true" : "false";
		}

		/// <summary>"true" (any case), or a non-zero number, is true; anything else, null included, is false.</summary>
		public static bool SchemaStringToBool(string s)
		{
			if (string.IsNullOrEmpty(s))
				return false;
			if (bool.TryParse(s, out var b))
				return b;
			return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) && i != 0;
		}

		/// <summary>Brackets one part of a unique name, doubling any closing bracket in it.</summary>
		public static string FixUniqueNamePart(string name)
		{
			return "[" + (name ?? string.Empty).Replace("]", "]]") + "]";
		}

		public static string FixUniqueNameParts(params string[] parts)
		{
			return string.Join(".", parts.Select(FixUniqueNamePart));
		}

		public static int GetHierOrigin(bool isParentChild, bool isAttribute)
		{
			return isParentChild ? MD_USER_DEFINED | MD_SYSTEM_ENABLED : isAttribute ? MD_SYSTEM_ENABLED : MD_USER_DEFINED;
		}

		/// <summary>Reads HIERARCHY_ORIGIN: both low bits set is a parent-child hierarchy, the system bit alone an attribute hierarchy.</summary>
		public static void GetHierOriginProps(string origin, out bool isParentChild, out bool isAttribute)
		{
			int.TryParse(origin, NumberStyles.Integer, CultureInfo.InvariantCulture, out var o);
			isParentChild = (o & (MD_USER_DEFINED | MD_SYSTEM_ENABLED)) == (MD_USER_DEFINED | MD_SYSTEM_ENABLED);
			isAttribute = (o & (MD_USER_DEFINED | MD_SYSTEM_ENABLED)) == MD_SYSTEM_ENABLED;
		}

		/// <summary>Turns the server's DISPLAY_INFO into the flags the grid uses.</summary>
		public static MemberDisplayInfo GetMemberDisplayInfo(int displayInfo)
		{
			var info = MemberDisplayInfo.None;
			if (GetChildCount(displayInfo) > 0)
				info |= MemberDisplayInfo.HasChildren;
			if (IsDrilledDown(displayInfo))
				info |= MemberDisplayInfo.IsDrilled;
			if (ParentSameAsPrev(displayInfo))
				info |= MemberDisplayInfo.ParentSameAsPrev;
			return info;
		}

		public static int GetChildCount(int DisplayInfo)
		{
			return DisplayInfo & MDDISPINFO_CHILD_COUNT;
		}

		public static bool IsDrilledDown(int DisplayInfo)
		{
			return (DisplayInfo & MDDISPINFO_DRILLED_DOWN) != 0;
		}

		public static bool ParentSameAsPrev(int DisplayInfo)
		{
			return (DisplayInfo & MDDISPINFO_PARENT_SAME_AS_PREV) != 0;
		}

		/// <summary>Moves every hierarchy of the report onto the unused axis.</summary>
		public static void MoveAllHiersToUnused(Report report)
		{
			foreach (var axis in report.Axes.ToList())
			{
				if (axis.ID == Axes.Unused)
					continue;
				while (axis.Dimensions.Count > 0)
					axis.Dimensions[0].Move(Axes.Unused);
			}
		}

		#endregion
	}
}
