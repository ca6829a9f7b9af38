using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using Serilog;
using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.Alias;
using TalmeVio.Data.Cache;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Extensions;
using ReportDef = TalmeVio.Data.ReportDefinition;
using Member = TalmeVio.Data.ReportDefinition.Member;
using TalmeVio.Data.ReportDefinition.CustomMembers;
using TalmeVio.Logging;
using System.Data;
using MetadataException = TalmeVio.Data.Access.MetadataException;
using System.Data.OleDb;
using static TalmeVio.Data.Connection;
using static TalmeVio.StringExtensions;
using static TalmeVio.Data.Access.AccessorBase;

namespace TalmeVio.Data.AnalysisServices
{
	public abstract partial class DataAccessorBase
	{
		/// <summary>
		/// Dispatches on the runtime type of the item. The first matching test decides, so a type
		/// that passes several checks is handled by the earliest one. Item kinds that need no
		/// server lookup return true, and an unrecognized kind returns false.
		/// </summary>
		protected bool TryRebuildSelectionItem(Connection Conn, SelectionItem item)
		{
			if (item is Level) return TryRebuildLevel((Level)item, Conn);
			if (item is Member) return TryRebuildMember((Member)item, Conn);
			if (item is CurrentMember) return true;
			if (item is DefaultMember) return true;
			if (item is Kpi) return TryRebuildKpi((Kpi)item, Conn);
			if (item is MicroChartMember) return TryRebuildMicrochartMember((MicroChartMember)item, Conn);
			if (item is RankCalculatedMember)
			    return TryRebuildTuple(Conn, ((RankCalculatedMember)item).RankBy);
			if (item is TabularAggregateMeasure)
			{
				var mem = (TabularAggregateMeasure)item;

                // A table/column pair is checked before a hierarchy name. A lookup that fails with
                // MetadataException counts as invalid rather than propagating.
                try
                {
                    if (!mem.TableName.IsNullOrEmpty() && !mem.ColumnName.IsNullOrEmpty())
                    {
                        var col_prop = GetTableColumnProp(Conn, mem.TableName, mem.ColumnName, "XL3_COLUMN_NAME");
                        return true;
                    }
                    else if (!mem.HierarchyUniqueName.IsNullOrEmpty())
                    {
                        var hier_prop = GetHierProp(Conn, mem.HierarchyUniqueName, "HIERARCHY_UNIQUE_NAME");
                        return true;
                    }
                    else
                    {
                        return false;
                    }
				}
				catch (MetadataException)
				{
					return false;
				}
			}
			if (item is CalculatedMember) return true;
			// Both endpoints are rebuilt even when the first fails, because each call runs before
			// the results are combined.
			if (item is BetweenSelectionItem)
			{
				var bits = (BetweenSelectionItem)item;
				var from = TryRebuildSelectionItem(Conn, bits.FromItem);
				var to = TryRebuildSelectionItem(Conn, bits.ToItem);
				return from && to;
			}
			if (item is ReportDef.MdxSelectionItem) return true;
			if (item is CustomSelectionItem) return true;

			if (item is HierarchyMembers) return true;

			// Tuples that fail are removed in place, and the set itself always reports true, even
			// when every tuple is dropped.
			if (item is TupleSet)
			{
				var mts = (TupleSet)item;
				// Iterating from the end keeps RemoveAt from shifting tuples that have not been
				// visited yet.
				for (int count = mts.Count-1; count >= 0; count--)
				{
					var tuple = mts[count];
					var validTuple = true;
					// A tuple is dropped as soon as any one of its selections fails. The remaining
					// selections are not rebuilt.
					foreach (SelectionItem ms in tuple.Selections)
					{
						if (!TryRebuildSelectionItem(Conn, ms))
						{
							validTuple = false;
							break;
						}
					}
					if(!validTuple)
						mts.RemoveAt(count);
				}
				return true;
			}
			if (item is TupleArray) return true;
			if (item is AggregateMember)
			{
				var ag = (AggregateMember)item;
				// This uses RebuildDimension rather than a Try variant, so any exception it throws
				// reaches the caller.
				if (ag.Dimension != null) RebuildDimension(Conn, ag.Dimension);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Each part's aggregate and value dimensions are rebuilt independently. A failure is
		/// recorded but does not stop the loop, so every dimension is still attempted before false
		/// is returned.
		/// </summary>
		protected bool TryRebuildMicrochartMember(ReportDef.MicroChartMember mc, Connection conn)
		{
			bool valid = true;
			foreach (MicroChartMemberPart mcp in mc.Parts)
			{
				if (mcp.Aggregate != null)
				{
					if (mcp.Aggregate.AggregateDimensionSelection != null)
					{
						try
						{ RebuildDimension(conn, mcp.Aggregate.AggregateDimensionSelection); }
						catch { valid = false; }
					}
					if (mcp.Aggregate.ValueDimensionSelection != null)
					{
						try
						{ RebuildDimension(conn, mcp.Aggregate.ValueDimensionSelection); }
						catch { valid = false; }
					}
				}
			}
			return valid;
		}

		/// <summary>
		/// Looks the hierarchy up by unique name at restriction position 5. When it is missing and
		/// OnInvalidDimension is set, the handler is called and the result is true, so callers
		/// cannot tell a handled dimension from a found one.
		/// </summary>
		protected bool TryRebuildDimension(Dimension dim, Connection Conn)
		{
			Dictionary<string, string> row;
			if (TryGetOlapRow(Conn, Schemas.Hierarchies, dim.UniqueName, 5, out row))
			{
				SetDimensionProps(Conn, dim, row, GetServerType(Conn));
				return true;
			}
			LogMissingObject(dim.UniqueName, "Hierarchy");
			if (OnInvalidDimension != null)
			{
				OnInvalidDimension(dim);
				return true;
			}
			else
			{
				return false;
			}
		}

		protected bool CheckMemberIsValid(string UniqueName, Connection Conn)
		{
			Dictionary<string, string> row;
			return TryGetOlapRow(Conn, Schemas.Members, UniqueName, 8, out row);
		}

		/// <summary>
		/// On success the member's name and caption come from the server row and IsValid is set.
		/// When an OnInvalidMember handler is present, IsValid is left as it was and true is
		/// returned.
		/// </summary>
		protected bool TryRebuildMember(ReportDef.Member mem, Connection Conn)
		{
			Dictionary<string, string> row;

			if (TryGetOlapRow(Conn, Schemas.Members, mem.UniqueName, 8, out row))
			{
				SetMemberProps(mem, row);
				mem.IsValid = true;
				return true;
			}
			LogMissingObject(mem.UniqueName, "Member");
			if (OnInvalidMember != null)
			{
				OnInvalidMember(mem);
				return true;
			}
			else
			{
				mem.IsValid = false;
				return false;
			}
		}

		protected bool TryRebuildLevel(Level lvl, Connection Conn)
		{
			Dictionary<string, string> row;
			if (TryGetOlapRow(Conn, Schemas.Levels, lvl.UniqueName, 6, out row))
			{
				SetLevelProps(lvl, row);
				return true;
			}
			LogMissingObject(lvl.UniqueName, "Level");
			if (OnInvalidLevel != null)
			{
				OnInvalidLevel(lvl);
				return true;
			}
			else
			{
				return false;
			}
		}

		protected bool TryRebuildKpi(Kpi kpi, Connection Conn)
		{
			Dictionary<string, string> row;
			if (TryGetOlapRow(Conn, Schemas.Kpis, kpi.UniqueName, 3, out row))
			{
				SetKpiProps(kpi, row);
				return true;
			}
			LogMissingObject(kpi.UniqueName, "Kpi");
			if (OnInvalidKpi != null)
			{
				OnInvalidKpi(kpi);
				return true;
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// Copies hierarchy rowset columns onto the dimension. Every listed key must be present in
		/// the row, otherwise the dictionary indexer throws.
		/// </summary>
		protected virtual void SetDimensionProps(Connection conn, Dimension dim, Dictionary<string, string> row, ServerTypes ServerType)
		{
			dim.UniqueName = row["HIERARCHY_UNIQUE_NAME"];
			dim.DimensionUniqueName = row["DIMENSION_UNIQUE_NAME"];
			dim.Caption = row["HIERARCHY_CAPTION"];
			dim.DefaultMember = row["DEFAULT_MEMBER"];
			dim.AllMember = row["ALL_MEMBER"];
			dim.DimensionType = DimensionTypeFromProvider(row["DIMENSION_TYPE"]);

			// HIERARCHY_ORIGIN is read only for server types that report it, so IsParentChild and
			// IsAttribute keep their previous values otherwise.
			if (ProviderSupportsRowsetProperty(ServerType, "HIERARCHY_ORIGIN"))
			{
				bool isParent; bool isAttr;
				GetHierOriginProps(row["HIERARCHY_ORIGIN"], out isParent, out isAttr);
				dim.IsParentChild = isParent;
				dim.IsAttribute = isAttr;
			}

			// A measures dimension never keeps AggregateFunction None. It is raised to Default,
			// while any explicit choice stays as it is.
			if (dim.DimensionType == DimensionTypes.Measures)
			{
				if (dim.AggregateFunction == AggregateTypes.None)
				{
					dim.AggregateFunction = AggregateTypes.Default;
				}
			}
		}

		protected void SetMemberProps(ReportDef.Member mem, Dictionary<string, string> row)
		{
			mem.UniqueName = row["MEMBER_UNIQUE_NAME"];
			mem.Caption = row["MEMBER_CAPTION"];
		}

		protected void SetLevelProps(Level lvl, Dictionary<string, string> row)
		{
			lvl.UniqueName = row["LEVEL_UNIQUE_NAME"];
			lvl.Caption = row["LEVEL_CAPTION"];
			// Convert.ToInt32 turns a null LEVEL_NUMBER into 0 and throws FormatException on
			// non-numeric text.
			lvl.Number = Convert.ToInt32(row["LEVEL_NUMBER"]);
		}

		protected void SetKpiProps(Kpi kpi, Dictionary<string, string> row)
		{
			kpi.UniqueName = row["KPI_NAME"];
			kpi.Caption = row["KPI_CAPTION"];
		}

		/// <summary>
		/// Hook for filtering or remapping the cached list of unique names before rows are rebuilt
		/// from the cache. The default returns the list unchanged.
		/// </summary>
		protected virtual IEnumerable<string> GetKnownObjectUniqueNames(Guid Schema, List<string> KnownObjects)
		{
			return KnownObjects;
		}

		/// <summary>
		/// When the whole rowset is marked cached, it is reassembled row by row from the per-object
		/// cache. Otherwise it is fetched from the server with database and cube restrictions, and
		/// whether every row could be cached is recorded for next time.
		/// </summary>
		protected internal List<Dictionary<string, string>> GetOlapRowset(Connection Conn, Guid Schema, string UniqueNameField, int UniqueNameRestrictionPosition)
		{
			List<Dictionary<string, string>> rowset = null;

			var cachePolicy = GetCachePolicy(Conn, Schema);
			if (_UserCache.GetEntireRowsetCached(Conn, Schema, cachePolicy, out var cachedKnownObjects))
			{
				cachedKnownObjects = GetKnownObjectUniqueNames(Schema, cachedKnownObjects).ToList();

				rowset = GetCachedOlapRowset(Conn, Schema, cachedKnownObjects, UniqueNameField, UniqueNameRestrictionPosition);

				// Fewer rebuilt rows than known names means some row was missing or two names
				// resolved to the same unique name. Either way the cached result is discarded and
				// the server is queried. For example, 10 known names yielding 9 rows triggers a
				// refetch.
				if (rowset.Count < cachedKnownObjects.Count)
				{
					_logger.Warning("Inconsistent cache for {Conn} {Schema}, fetching again.",  Conn, Schema);
					rowset = null;
				}
			}

			if (rowset == null)
			{
				// Index 0 holds the database, index 1 stays null and index 2 holds the cube.
				// FixRestrictions may then adjust the array in place.
				var restrictions = new object[] { Conn.Database.Value, null, Conn.Cube.Value };
				FixRestrictions(Conn, restrictions);
				rowset = GetOlapRowset(Conn, Schema, restrictions);

				bool cached = TryCacheOlapRowset(Conn, Schema, UniqueNameField, rowset);
				_UserCache.SetEntireRowsetCached(Conn, Schema, cachePolicy, cached);
			}

			return rowset;
		}

		/// <summary>
		/// Caches the individual rows of a restricted query but does not mark the entire rowset as
		/// cached, because a restricted result may be partial.
		/// </summary>
		protected List<Dictionary<string, string>> GetOlapRowset(Connection Conn, Guid Schema, object[] Restrictions, string UniqueNameField)
		{
			var rowset = GetOlapRowset(Conn, Schema, Restrictions);

			TryCacheOlapRowset(Conn, Schema, UniqueNameField, rowset);

			return rowset;
		}

		protected internal List<Dictionary<string, string>> GetOlapRowset(Connection Conn, Guid Schema)
		{
			return GetOlapRowset(Conn, Schema, null);
		}

		protected internal List<Dictionary<string, string>> GetOlapRowset(Connection Conn, Guid Schema, object[] Restrictions)
		{
			return RetrieveOlapRowset(Conn, Schema, Restrictions);
		}

		/// <summary>
		/// The cache is keyed by connection and schema only. A cached rowset is therefore returned
		/// whatever Restrictions are passed, and Restrictions are used only on a cache miss.
		/// </summary>
		protected List<Dictionary<string, string>> GetOlapRowsetFromCache(Connection Conn, Guid Schema, object[] Restrictions = null)
		{
			if (!_UserCache.TryGetRowset(Conn, Schema, out var rowset))
			{
				rowset = RetrieveOlapRowset(Conn, Schema, Restrictions);
				_UserCache.TryAddRowset(Conn, Schema, rowset);
			}

			return rowset;
		}

		/// <summary>
		/// Rows are gathered per known name through the cache-first lookup. A row whose
		/// UniqueNameField value was already seen, under the schema's comparer, is skipped.
		/// </summary>
		protected List<Dictionary<string, string>> GetCachedOlapRowset(Connection Conn, Guid Schema, List<string> KnownObjects, string UniqueNameField, int UniqueNameRestrictionPosition)
		{
			var seenUniqueNames = new HashSet<string>(ApplicationCache.GetUniqueNameComparer(Conn.Type, Schema));
			var rows = new List<Dictionary<string, string>>();

			foreach (string knownObject in KnownObjects)
			{
				if (TryGetOlapRow(Conn, Schema, knownObject, UniqueNameRestrictionPosition, true, out var row))
				{
					if (seenUniqueNames.Add(row[UniqueNameField]))
					{
						rows.Add(row);
					}
				}
			}
			return rows;
		}

		/// <summary>
		/// Metadata fixes run only on a non-null result, and inside the debug timer so that they
		/// count toward the logged time.
		/// </summary>
		public List<Dictionary<string, string>> RetrieveOlapRowset(Connection Conn, Guid Schema, object[] Restrictions)
		{
			List<Dictionary<string, string>> rowset;

			using (_logger.DebugTimer("RetrieveOlapRowset for {Schema} with restrictions {@Restrictions}", Schema, Restrictions).WithCallerName())
			{
				rowset = RetrieveOlapRowsetImpl(Conn, Schema, Restrictions);

				if (rowset != null)
				{
					FixMetadata(Conn, Schema, rowset);
				}
			}

			_logger.Verbose("RetrieveOlapRowset for {Schema} returned {@rowset}", Schema, rowset);
			return rowset;
		}

		public List<Dictionary<string, string>> RetrieveOlapRowset(Connection Conn, string Schema, params Tuple<string, object>[] Restrictions)
		{
			using (_logger.DebugTimer("RetrieveOlapRowset for {Schema} with restrictions {@Restrictions}", Schema, Restrictions).WithCallerName())
			{
				var rowset = RetrieveOlapRowsetImpl(Conn, Schema, Restrictions);

				_logger.Verbose("RetrieveOlapRowset returned {@rowset}", rowset);
				return rowset;
			}
		}

		private Dictionary<string, string> RetrieveOlapRowWithoutFixingMetadata(Connection Conn, Guid Schema, object[] Restrictions)
		{
			using (_logger.DebugTimer("RetrieveOlapRowWithoutFixingMetadata for {Schema} with restrictions {@Restrictions}", Schema, Restrictions).WithCallerName())
			{
				var row = RetrieveOlapRowImpl(Conn, Schema, Restrictions);
				_logger.Verbose("RetrieveOlapRowWithoutFixingMetadata returned {@rowset}", row);
				return row;
			}
		}

		public Dictionary<string, string> RetrieveOlapRow(Connection Conn, Guid Schema, object[] Restrictions)
		{
			using (_logger.DebugTimer("RetrieveOlapRow for {Schema} with restrictions {@Restrictions}", Schema, Restrictions).WithCallerName())
			{
				var row = RetrieveOlapRowImpl(Conn, Schema, Restrictions);

				if (row != null)
				{
					FixMetadata(Conn, Schema, row);
				}

				_logger.Verbose("RetrieveOlapRow returned {@row}", row);
				return row;
			}
		}

		protected override Dictionary<string, string> RetrieveOlapRow(Connection Conn, Guid Schema, string UniqueName, int UniqueNameRestrictionPosition)
		{
			return RetrieveOlapRow(Conn, Schema, UniqueName, UniqueNameRestrictionPosition, true);
		}

		/// <summary>
		/// Builds a restriction array sized to reach the unique-name slot. For position 8 the array
		/// has 9 entries: [0] database, [2] cube, [8] UniqueName. For a position of 1 or less only
		/// the database is set and UniqueName is not placed at all.
		/// </summary>
		private Dictionary<string, string> RetrieveOlapRow(Connection Conn, Guid Schema, string UniqueName, int UniqueNameRestrictionPosition, bool fixMetadata)
		{
			var Restrictions = new object[UniqueNameRestrictionPosition + 1];
			Restrictions[0] = Conn.Database.Value;
			if (UniqueNameRestrictionPosition > 1)
			{
				Restrictions[2] = Conn.Cube.Value;
				Restrictions[UniqueNameRestrictionPosition] = UniqueName;
			}

			FixRestrictions(Conn, Restrictions);

			if (fixMetadata)
			{
				return RetrieveOlapRow(Conn, Schema, Restrictions);
			}
			else
			{
				return RetrieveOlapRowWithoutFixingMetadata(Conn, Schema, Restrictions);
			}
		}

		/// <summary>
		/// Override hook for adjusting restriction values in place before a query is sent. The base
		/// implementation leaves them untouched.
		/// </summary>
		public virtual void FixRestrictions(Connection Conn, object[] Restrictions)
		{
		}

		/// <summary>
		/// Creates a new adapter on each call, but only when the connection property parses to 1.
		/// int.Parse throws if the property is present but not an integer.
		/// </summary>
		private MetadataAdapter GetMetatdataAdapter(Connection conn)
		{
			if (conn.Properties.TryGetValue("XL3_METADATA_ADAPTER", out string adapter) && int.Parse(adapter, CultureInfo.InvariantCulture) == 1)
			{
				return new LordanorMetadataAdapter(this, conn);
			}
			return null;
		}

		/// <summary>
		/// Applies schema-specific fixes to every row, then the adapter, then aliases. Measure
		/// groups receive their order index here, because that index depends on each row's position
		/// in the list.
		/// </summary>
		protected virtual void FixMetadata(Connection Conn, Guid Schema, List<Dictionary<string, string>> Rowset)
		{
			if (Schema == Schemas.Hierarchies)
			{
				FixMetadataList(Conn, Rowset, FixHierarchyMetadata);
			}
			else if (Schema == Schemas.Cubes)
			{
				FixMetadataList(Conn, Rowset, FixCubeMetadata);
			}
			else if (Schema == Schemas.MeasureGroups)
			{
				FixMeasureGroupsMetadata(Conn, Rowset);
			}
			else if (Schema == Schemas.Members)
			{
				if (UseTabularTranslation(Conn))
				{
					var tabTransSvc = new TabularTranslationResolver(this, Conn, Aliases);
					tabTransSvc.TranslateMembers(Rowset);
				}
			}

			GetMetatdataAdapter(Conn)?.Update(Schema, Rowset);

			//this must be done after all the other get/fix metadata as the values might have been translated and renamed by the SchemaAlias
			if (Aliases.TryGetAliases(Conn, Schema, out var schemaAlias) && schemaAlias.HasAliases)
			{
				schemaAlias.Resolve(Schema, Rowset);
			}
		}

		/// <summary>
		/// Single-row counterpart of the list version. Measure groups have no case here, so a
		/// single measure-group row gets no XL3_MEASUREGROUP_ORDER.
		/// </summary>
		protected virtual void FixMetadata(Connection Conn, Guid Schema, Dictionary<string, string> Row)
		{
			if (Schema == Schemas.Hierarchies)
			{
				FixHierarchyMetadata(Conn, Row);
			}
			else if (Schema == Schemas.Cubes)
			{
				FixCubeMetadata(Conn, Row);
			}
			else if (Schema == Schemas.Members)
			{
				if (UseTabularTranslation(Conn))
				{
					var tabTransSvc = new TabularTranslationResolver(this, Conn, Aliases);
					tabTransSvc.TranslateMember(Row);
				}
			}

			GetMetatdataAdapter(Conn)?.Update(Schema, Row);

			//this must be done after all the other get/fix metadata as the values might have been translated and renamed by the SchemaAlias
			if (Aliases.TryGetAliases(Conn, Schema, out var schemaAlias) && schemaAlias.HasAliases)
			{
				schemaAlias.Resolve(Schema, Row);
			}
		}

		protected void FixMetadataList(Connection Conn, List<Dictionary<string, string>> Rowset, Action<Connection, Dictionary<string, string>> update)
		{
			foreach (Dictionary<string, string> Row in Rowset)
			{
				update(Conn, Row);
			}
		}

		/// <summary>
		/// Stores each row's position as an invariant-culture string, so the first group gets "0"
		/// and the third gets "2".
		/// </summary>
		private void FixMeasureGroupsMetadata(Connection conn, List<Dictionary<string, string>> rowset)
		{
			for (int i = 0; i < rowset.Count; i++)
			{
				rowset[i]["XL3_MEASUREGROUP_ORDER"] = i.ToString(CultureInfo.InvariantCulture);
			}
		}

		/// <summary>
		/// Leaves an existing target key untouched. Otherwise it copies the source value, or uses
		/// defaultValue when the source key is absent.
		/// </summary>
		protected void CopyValue(Dictionary<string, string> Row, string from, string to, string defaultValue)
		{
			if (!Row.ContainsKey(to))
			{
				if (!Row.TryGetValue(from, out var value))
				{
					value = defaultValue;
				}
				Row.Add(to, value);
			}
		}

		protected void AddDefault(Dictionary<string, string> Row, string key, string value)
		{
			if (!Row.ContainsKey(key))
			{
				Row.Add(key, value);
			}
		}

		protected virtual void FixHierarchyMetadata(Connection Conn, Dictionary<string, string> Row)
		{
			// Prefixes the caption with the dimension's caption. For a dimension "Sales" and a
			// caption "Date" the result is "Sales.Date". A caption already starting with "Sales"
			// is left as it is.
			if (UseIndexNameAsCaption)
			{
				string indexName = null;
				// Any failure, including a missing dimension row, leaves indexName null, and the
				// caption is then unchanged.
				try
				{
					// This would throw if no such dimension
					indexName = RetrieveOlapRow(Conn, Schemas.Dimensions, Row["DIMENSION_UNIQUE_NAME"],
						4, false)["DIMENSION_CAPTION"];
				}
				catch
				{
				}

				if (!string.IsNullOrEmpty(indexName) && !Row["HIERARCHY_CAPTION"].StartsWith(indexName))
				{
					Row["HIERARCHY_CAPTION"] = indexName + "." + Row["HIERARCHY_CAPTION"];
				}
			}

			// When the stated default member cannot be found, it is replaced with the hierarchy's
			// first member.
			if (UseFirstMemberAsDefault && !TryGetOlapRow(Conn, Schemas.Members, Row["DEFAULT_MEMBER"], 8, out var defRow))
			{
				Row["DEFAULT_MEMBER"] = GetHierarchyFirstMember(Conn, Row["HIERARCHY_UNIQUE_NAME"])["MEMBER_UNIQUE_NAME"];
			}

			// Guarantees that the ALL_MEMBER key exists, since SetDimensionProps reads it through
			// the indexer.
			if (!Row.ContainsKey("ALL_MEMBER"))
			{
				Row["ALL_MEMBER"] = null;
			}
		}

		protected virtual void FixCubeMetadata(Connection Conn, Dictionary<string, string> Row)
		{
			// The value is parsed with the current culture and rewritten in the invariant general
			// ("G") format. Empty or unparsable values stay as they are.
			if (Row.TryGetValue("LAST_DATA_UPDATE", out string		lastUpdateString))
				if (!string.IsNullOrEmpty(lastUpdateString))
				{
					if (DateTime.TryParse(lastUpdateString, out var lastUpdateDate))
					{
						Row["LAST_DATA_UPDATE"] = lastUpdateDate.ToString("G", CultureInfo.InvariantCulture);
					}
				}
		}

		/// <summary>
		/// All three conditions must hold: the connection property is present, it reads as true,
		/// and DAX is among the usable query types.
		/// </summary>
		internal protected virtual bool UseTabularTranslation(Connection Conn)
		{
			return Conn.Properties.TryGetValue("XL3_USE_TABULAR_TRANSLATION_AS_CAPTION", out var TabularTranslation) && SchemaStringToBool(TabularTranslation) && GetUsableQueryTypes(Conn).HasFlag(QueryTypes.Dax);
		}

		/// <summary>
		/// Wraps the handler for tabular translation only when it reads axes. Otherwise the
		/// original handler is returned unchanged.
		/// </summary>
		protected virtual QueryReaderHandler CreateQueryReaderHandler(Connection Conn, QueryReaderHandler Handler)
		{
			if (Handler.ReadAxes && UseTabularTranslation(Conn))
			{
				Handler = new TabularTranslationQueryReaderHandler(this, Conn, Aliases, Handler);
			}

			return Handler;
		}

		protected Exception ConvertOrGetException(Exception originalEx)
		{
			if (TryConvertException(originalEx, out var ex))
			{
				return ex;
			}
			return originalEx;
		}
		/// <exception cref="TalmeVio.Data.Access.MetadataException"></exception>
		protected static void ThrowObjectNotFoundException(string UniqueName)
		{
			throw new MetadataException(String.Format(Resources.TextResources.GetString("exObjectNotFound"), UniqueName));
		}

		/// <summary>
		/// The object's row from the user's cache, or else from the server (then cached); false
		/// when the server has no such object.
		/// </summary>
		protected bool TryGetOlapRow(Connection Conn, Guid Schema, string UniqueName, int UniqueNameRestrictionPosition, out Dictionary<string, string> row)
		{
			return TryGetOlapRow(Conn, Schema, UniqueName, UniqueNameRestrictionPosition, true, out row);
		}

		protected bool TryGetOlapRow(Connection Conn, Guid Schema, string UniqueName, int UniqueNameRestrictionPosition, bool fixMetadata, out Dictionary<string, string> row)
		{
			if (TryGetCachedRow(Conn, Schema, UniqueName, out row))
				return true;
			row = RetrieveOlapRow(Conn, Schema, UniqueName, UniqueNameRestrictionPosition, fixMetadata);
			if (row == null)
				return false;
			TryCacheOlapRow(Conn, Schema, UniqueName, GetCachePolicy(Conn, Schema), row);
			return true;
		}

		/// <summary>
		/// Not finding the object is raised as an exception inside the try block, so that it and
		/// any lookup error pass through TryConvertException. Errors that are not converted are
		/// rethrown unchanged.
		/// </summary>
		protected Dictionary<string, string> GetOlapProps(Connection Conn, Guid Schema, string UniqueName, int UniqueNameRestrictionPosition)
		{
			Dictionary<string, string> row;
			try
			{
				if (!TryGetOlapRow(Conn, Schema, UniqueName, UniqueNameRestrictionPosition, out row))
				{
					ThrowObjectNotFoundException(UniqueName); // Doing this, rather than throwing directly allows us to get the exception out for cached rowsets
				}
			}
			catch (Exception ex)
			{
				if(TryConvertException(ex, out var converted))
				{
					throw converted;
				}
				throw;
			}
			return row;
		}

		/// <summary>
		/// Returns null without any lookup when the provider does not support the property.
		/// Otherwise the object must exist, or the exception from GetOlapProps propagates.
		/// </summary>
		protected string GetOlapProp(Connection Conn, Guid Schema, string UniqueName, int UniqueNameRestrictionPosition, string Prop)
		{
			if (!GetProviderSupportsProp(Conn, Prop))
			{
				return null;
			}
			return GetOlapProps(Conn, Schema, UniqueName, UniqueNameRestrictionPosition)[Prop];
		}

		/// <summary>
		/// Metadata dictionaries use ordinal comparison, case-sensitive or ignore-case depending on
		/// UseCaseSensitiveMetadataKeys. This decides whether keys differing only by case match.
		/// </summary>
		public StringComparer StringComparer => UseCaseSensitiveMetadataKeys ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;
		public StringComparison StringComparisonType => UseCaseSensitiveMetadataKeys ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

		internal protected Dictionary<string, string> CreateMetadataDictionary()
		{
			return new Dictionary<string, string>(StringComparer);
		}

		internal protected Dictionary<string, string> CreateMetadataDictionary(int capacity)
		{
			return new Dictionary<string, string>(capacity, StringComparer);
		}

		/// <summary>
		/// Copies the entries under the metadata comparer. With ignore-case comparison, source keys
		/// that differ only by case collide and the Dictionary constructor throws.
		/// </summary>
		protected Dictionary<string, string> CreateMetadataDictionary(Dictionary<string, string> values)
		{
			return new Dictionary<string, string>(values, StringComparer);
		}

		#region Support Methods

		protected string[] GetTableFields(DataTable table)
		{
			var fields = new string[table.Columns.Count];
			for (int i = 0; i < fields.Length; i++) fields[i] = table.Columns[i].ColumnName;
			return fields;
		}

		protected List<Dictionary<string, string>> ConvertDataTable(DataTable table)
		{
			var fields = GetTableFields(table);
			var rows = new List<Dictionary<string, string>>(table.Rows.Count);
			foreach (DataRow dr in table.Rows) rows.Add(ConvertDataRow(dr, fields));
			return rows;
		}

		/// <summary>
		/// DBNull values become null, and every other value is stored through its ToString.
		/// </summary>
		protected Dictionary<string, string> ConvertDataRow(DataRow row, string[] Fields)
		{
			var dict = CreateMetadataDictionary(Fields.Length);
			foreach (var field in Fields) dict[field] = row.IsNull(field) ? null : row[field].ToString();
			return dict;
		}

		#endregion
	}
}
