/*
 * Decides whether a connection supports a named feature, mostly by testing its connection type
 * against per-feature rules and, for a few features, by asking the data engine for a provider or
 * connection property. Enabled first works out the effective type. A TalmeVio connection takes the
 * type of the server it proxies, read from connection or server properties. A TalmeVioDataProxy
 * connection also fetches its database so that its storage mode can be checked. Some rules call
 * Enabled again for another capability, and a Mashup connection asks the same question of each of
 * its source connections.
 */
using System;
using System.Globalization;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.MultidimensionalMashup;
using TalmeVio.Data.PivotDefinition;

namespace TalmeVio.Model
{
	public static class DatabaseCapabilities
	{

		/// <summary>
		/// Feature identifiers accepted by Enabled and Disabled.
		/// </summary>
		public enum Capabilities
		{
			SubCubes,
			SetFunctionsOnDimension,
			SetFunctionsOnAxis,
			RankingOnDimensionOrAxis,
			SearchOnDimension,
			PreserveHierarchyOnAxisSort,
			SubsetGrouping,
			RankMember,
			MdxInCellCharts,
			SessionCalculations,
			MdxTables,
			CurrentMember,
            ExcludeTuple,
            Drillthrough,
			Writeback,
            WritebackText,
            WritebackMemberProperties,
			WritebackSyncValuesBeforeSubmit,
			WritebackAllocationMethod,
			MemberSelectionTypes,
            TextQueries,
            FormulaCalculations,
            AggregateTableColumns,
	        WithMembersSessionCalculations,
			WithMemberParent,
			WithMemberMeasureGroupAndDisplayFolder,
			VisualTotals,
            ExecutableScripts,
			CreateMembers,
			ShowSingleHierarchyNamedSetsInTree,
			CubeAliases,
			AliasesByLevel,
			AliasesByHierarchy,
			TabularTranslations,
			Spreading,
			DataPicklist,
			DataComments,
			CopyData,
			SubtotalsUsingMdx,
			AddCalculatedMembersInAnalysis,
			DrillthroughOnCellset,
			CatalogDisplayFolders,
			TraceCellCalculation,
			SmallMultipleChartBump,
			MultidimensionalNamedSets,
			DrillAndReplace,
			DrillAttributePaths,
			AsymetricDrillCompactGrids,
			MultidimensionalCellsets,
			AttributeHierarchiesInMoreFolder,
			MemberProperties,
			MemberPropertiesFromCaption,
			BusinessTableTemplates,
			TalmeVioMdxCalculations,
			AddNonEmptyToAxisSetFunctions,
			CellHistory,
			FormulaDrilldown,
			SupportsHoldCellDisplay,
			ResolveCaptionsFromPublicDimensionMember,
			Switch_Cube,
			DateSuppression,
			Operations,
			ChartShowSummary,
			IBCS,
			SUPPORT_NOBREAK_EXPRESSION,
			TalmeVioMultiDimensionalQueryDesign,
			TalmeVioTabularData,
			TalmeVioTabularQueryDesign,
			QlikStandardEngine,
			ReferencingHierarchyRestriction,
			MemberPropertiesByHierarchy,
			ManagedWriteback,
			TalmeVioMultiDimensionalData
        }
		
		/// <summary>
		/// Returns false for a null connection. Every type test below uses the resolved type, not
		/// conn.Type, so a TalmeVio proxy to Essbase is treated as Essbase. The WritebackType tests
		/// still read the connection itself, and each nested call resolves the proxy type again.
		/// </summary>
		public static bool Enabled(DataEngine de, Connection conn, Capabilities capability)
		{
            if (conn == null)
                return false;

			ConnectionType type = conn.Type;

			// Stays null except for TalmeVioDataProxy connections whose database the engine
			// returns; only SetFunctionsOnDimension reads it.
			Database dbd = null;

			switch (type)
			{
				case ConnectionType.TalmeVio:
					type = GetProxyUnderlyingConnectionType(de, conn);
					break;
				case ConnectionType.TalmeVioDataProxy:
					// The type stays TalmeVioDataProxy; dbd is filled only when de is not null and
					// TryGetDatabase finds the database.
					de?.TryGetDatabase(conn, out dbd);
					break;
				default:
					break;
			}

			switch (capability)
			{
				case Capabilities.SubCubes:
					return type != ConnectionType.TalmeVioOlap
				           && type != ConnectionType.AdomdNet      // not implemented
				           && type != ConnectionType.TalmeVioOlapOverHttp         // not implemented
				           && type != ConnectionType.Mondrian;      // not implemented

				case Capabilities.SetFunctionsOnDimension:
					// A data proxy with a known database supports this only in Molap storage mode,
					// overriding the Essbase rule below, which would otherwise say true for it.
					if (dbd != null)
					{
						return dbd.StorageMode == StorageModes.Molap;
					}
					return type != ConnectionType.Essbase;       // all others support
                case Capabilities.SetFunctionsOnAxis:
                    return type != ConnectionType.Essbase;       // all others support
				case Capabilities.SearchOnDimension:
					return type != ConnectionType.Essbase;       // all others support
                case Capabilities.PreserveHierarchyOnAxisSort:
                    // Defined as the inverse of TalmeVioMdxCalculations, so changing that rule also
                    // changes this one.
                    return !Enabled(de, conn, Capabilities.TalmeVioMdxCalculations);       // TalmeVio calculations do no support this
				case Capabilities.TextQueries:
					return type != ConnectionType.TalmeVioDataProxy;
				case Capabilities.MdxInCellCharts:
					return type != ConnectionType.Essbase
					       && type != ConnectionType.TalmeVioDataProxy
					       && !type.IsEssbase()
					       && type != ConnectionType.LordanorTag
					       && type != ConnectionType.Essbase
					       && type != ConnectionType.Jedox
					       && type != ConnectionType.AnalysisServices
					       && !type.IsLordanor()
					       && !type.IsQlik()
					       && type != ConnectionType.Mondrian;
				case Capabilities.SessionCalculations:
					// Decided by the engine's answer for the SESSION_CALCS connection property,
					// not by type.
					return de.GetConnectionSupportsProp(conn, "SESSION_CALCS");
				case Capabilities.SubsetGrouping:
					return type != ConnectionType.Essbase
					       && type != ConnectionType.TalmeVioDataProxy;
				case Capabilities.RankMember:
				case Capabilities.CurrentMember:
					return type != ConnectionType.Essbase
					       && type != ConnectionType.TalmeVioDataProxy
                           && type != ConnectionType.AnalysisServices
                           && type != ConnectionType.TalmeVioOlap
                           && type != ConnectionType.AdomdNet
				           && type != ConnectionType.Mondrian;
                case Capabilities.ExcludeTuple:
					return type != ConnectionType.Essbase
					       && type != ConnectionType.TalmeVioDataProxy
                           && type != ConnectionType.AnalysisServices;

				case Capabilities.MdxTables:
					// Qlik does not implement, so disable
					if (type.IsQlik() || type == ConnectionType.TalmeVioOlapOverHttp
					    || type == ConnectionType.TalmeVioOlap || type == ConnectionType.AdomdNet)
					{
						return false;
					}
					return true;
				case Capabilities.Drillthrough:
					return type != ConnectionType.Essbase
					       && type != ConnectionType.TalmeVioDataProxy
					       && type != ConnectionType.AnalysisServices
					       && type != ConnectionType.Jedox
					       && type != ConnectionType.Mondrian;
				case Capabilities.Writeback:
					return type != ConnectionType.Essbase
					       && type != ConnectionType.TalmeVioDataProxy
					       && type != ConnectionType.AnalysisServices
					       && type != ConnectionType.Jedox;
				case Capabilities.RankingOnDimensionOrAxis:
					// True when either set-function capability is on. For a data proxy whose
					// database is not Molap, SetFunctionsOnDimension is false, but
					// SetFunctionsOnAxis is true because the type is not Essbase, so ranking is
					// still enabled.
					return (Enabled(de, conn, Capabilities.SetFunctionsOnDimension) || Enabled(de, conn, Capabilities.SetFunctionsOnAxis));       // all others support
				case Capabilities.FormulaCalculations:
					return type == ConnectionType.TalmeVioDataProxy;
				case Capabilities.AggregateTableColumns:
					return type != ConnectionType.SapBW;           // SAP v2 does not allow it
				case Capabilities.WithMembersSessionCalculations:
                    // both table queries & mdx queries
                    if (type.IsQlik()) return true;

					// Qlik types have already returned true. Essbase, LordanorTag, Sybase,
					// AnalysisServices and any IsEssbase type defer to the provider's
					// WITH_MEMBERS_SUPPORT property, and every remaining type falls through to
					// false.
					switch (type)
					{
						case ConnectionType.Essbase:
						case ConnectionType.LordanorTag:

							return de.GetProviderSupportsProp(conn, "WITH_MEMBERS_SUPPORT");

						default:

                            if (type.IsEssbase() || type == ConnectionType.Essbase || type == ConnectionType.Sybase || type == ConnectionType.AnalysisServices)
							{
								return de.GetProviderSupportsProp(conn, "WITH_MEMBERS_SUPPORT");
							}
							break;

					}

					return false;
				case Capabilities.WithMemberParent:
				    return true;
				case Capabilities.WithMemberMeasureGroupAndDisplayFolder:
					// AnalysisServices is supported outright; other types depend on the provider
					// property.
					return type == ConnectionType.AnalysisServices
                        || de.GetProviderSupportsProp(conn, "SUPPORTSCALCULATEDMEASUREGROUPSANDFOLDERS");
				case Capabilities.VisualTotals:
					return de.GetProviderSupportsProp(conn, "VISUALTOTALS");
                case Capabilities.ExecutableScripts:
					return type.IsEssbase()
						   || type == ConnectionType.Essbase
						   || type.IsLordanor()
                           || type == ConnectionType.Mondrian;
				case Capabilities.ShowSingleHierarchyNamedSetsInTree:
					return type != ConnectionType.Essbase;
				case Capabilities.AliasesByLevel:
					return type != ConnectionType.Essbase
						&& !type.IsLordanor();
				case Capabilities.AliasesByHierarchy:
					return type == ConnectionType.Essbase
						|| type.IsLordanor();
				case Capabilities.AddCalculatedMembersInAnalysis:
					return type != ConnectionType.Essbase;
				case Capabilities.WritebackMemberProperties:
				case Capabilities.CreateMembers:
				case Capabilities.CubeAliases:
				case Capabilities.DrillthroughOnCellset:
				case Capabilities.TraceCellCalculation:
					return type == ConnectionType.Essbase; // Note: Hyperion-Essbase doesn't support these.
				case Capabilities.DataPicklist:
					return type == ConnectionType.Essbase
						   || type == ConnectionType.Mondrian;
				case Capabilities.TabularTranslations:
					// Needs both an Analysis Services type and DAX among the engine's usable query
					// types for this connection.
					return type.IsAnalysisServices() && de.GetUsableQueryTypes(conn).HasFlag(QueryTypes.Dax);
				case Capabilities.WritebackText:
					// A CloudHyperion writeback type enables this even when the resolved type is
					// not one of those listed.
					return type == ConnectionType.Essbase
						   || conn.WritebackType == ConnectionWritebackType.CloudHyperion
						   || type == ConnectionType.TalmeVioOlap
                           || type == ConnectionType.Mondrian;

				case Capabilities.WritebackSyncValuesBeforeSubmit:
					if (type == ConnectionType.Mondrian)
						return false;
					else if (conn.WritebackType == ConnectionWritebackType.OracleHyperionPoV)
						return false;
					else
						return true;

				case Capabilities.WritebackAllocationMethod:
					// Tests the resolved type, so a proxy server to Mondrian or Lordanor is
					// excluded here as well.
					if (type == ConnectionType.Mondrian || type.IsLordanor())
						return false;
					else
						return true;

				case Capabilities.Spreading:
					if (type == ConnectionType.Essbase)
						return true;
					else if (type == ConnectionType.Mashup)
						return MashupHasAnyEnabled(de, conn, capability);
					return false;
                case Capabilities.DataComments:
                    return false;   // Reserved for future expansion
				case Capabilities.CopyData:
					// Only mashups qualify, and only when spreading holds for them, that is, when
					// some source, directly or through a nested mashup, is Essbase.
					return type == ConnectionType.Mashup
						   && Enabled(de, conn, Capabilities.Spreading);

				case Capabilities.CatalogDisplayFolders:
					return (type == ConnectionType.Essbase || type == ConnectionType.Mondrian);
				case Capabilities.SubtotalsUsingMdx:
					if (type.IsLordanor() || type == ConnectionType.Jedox)
					{
						return false;
					}
					else if (type == ConnectionType.TalmeVioOlapOverHttp)
					{
						// Tested after the Lordanor and Jedox check, so TalmeVioOlapOverHttp
						// returns true without querying the engine.
						return true;
					}
					else
					{
						// Bitwise test for DAX: if the usable query types include the Dax flag the
						// result is false, and a value holding only other flags gives true.
						return (de.GetUsableQueryTypes(conn) & QueryTypes.Dax) != QueryTypes.Dax;
					}
				case Capabilities.SmallMultipleChartBump:
					return type != ConnectionType.Jedox;
                case Capabilities.MultidimensionalNamedSets:
					return type != ConnectionType.TalmeVioOlap
						&&  type != ConnectionType.AdomdNet;
				case Capabilities.DrillAndReplace:
				case Capabilities.DrillAttributePaths:
				case Capabilities.MultidimensionalCellsets:
				case Capabilities.AttributeHierarchiesInMoreFolder:
				case Capabilities.MemberProperties:
				{
					// Qlik types turn off all five of these features; every other type has them.
					if (type.IsQlik())
					{
						return false;
					}

					return true;
				}
				case Capabilities.MemberPropertiesFromCaption:
					return type == ConnectionType.Mondrian;

				case Capabilities.MemberSelectionTypes:
				{
					if (type.IsQlik())
					{
						return false;
					}
					
					return true;
				}
				case Capabilities.AsymetricDrillCompactGrids:
				{
					// The reverse of the cases above: only Qlik types get asymmetric drill compact
					// grids.
					if (type.IsQlik())
					{
						return true;
					}

                    return false;
				}

				case Capabilities.BusinessTableTemplates:

					return type.IsAnalysisServices()
					       || type == ConnectionType.Essbase
					       || type == ConnectionType.Jedox
					       || type.IsTalmeVioMultidimensional()
					       || type == ConnectionType.Jedox;

				case Capabilities.TalmeVioMdxCalculations:
					// PreserveHierarchyOnAxisSort returns the opposite of this result.
					return type.IsTalmeVioMultidimensional();

                case Capabilities.AddNonEmptyToAxisSetFunctions:
					if (type.IsTalmeVioMultidimensional())
					{
						return false;
					}
					return true;

				case Capabilities.CellHistory:
				case Capabilities.FormulaDrilldown:
					return type == ConnectionType.Mondrian;
			}

			// Reached by each capability that has no case above, such as ManagedWriteback or IBCS,
			// so those are enabled for every connection type.
			return true;
		}

		/// <summary>
		/// Returns conn.Type unchanged unless an XL3_PROXY_TO_TYPE value parses as an
		/// invariant-culture integer, which is then cast to ConnectionType; for example "12" yields
		/// (ConnectionType)12. The connection's own properties are tried first, then the server
		/// properties.
		/// </summary>
		private static ConnectionType GetProxyUnderlyingConnectionType(DataEngine de, Connection conn)
		{
			var type = conn.Type;

			// Force proxy to update its underlying values
			if (!conn.Properties.ContainsKey("XL3_PROXY_TO_TYPE")
			    && !conn.Cube.Value.IsNullOrEmpty())
			{
				// The returned value is discarded. The call is skipped when the key is already
				// present or no cube is set.
				de.GetCubeProp(conn, "CUBE_NAME");
			}

			if (conn.Properties.TryGetValue("XL3_PROXY_TO_TYPE", out var val) && int.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out var underlyingType))
			{
				type = (ConnectionType)underlyingType;
			}
			else
			{
				try  // proxy properties can be database_only and so may not be available unless connected.
				{
					// Any exception from here down is caught and ignored, leaving the TalmeVio
					// type in place.
					var serverProps = de.GetServerProps(conn);

					if (serverProps.TryGetValue("XL3_PROXY_TO_TYPE", out var proxyToType)
						&& int.TryParse(proxyToType, NumberStyles.Integer, CultureInfo.InvariantCulture, out var proxyUnderlyingType))
					{
						type = (ConnectionType)proxyUnderlyingType;
					}
				}
				catch (Exception)
				{
				}
			}

			return type;
		}

		/// <summary>
		/// Negation of Enabled, so a null connection is reported as disabled.
		/// </summary>
		public static bool Disabled(DataEngine de, Connection conn, Capabilities capability)
        {
            return !Enabled(de, conn, capability);
        }

        /// <summary>
        /// Asks Enabled of each source connection in the mashup definition with the same capability
        /// and stops at the first one enabled; an empty source list gives false.
        /// </summary>
        private static bool MashupHasAnyEnabled(DataEngine de, Connection conn, Capabilities capability)
        {
            return conn.MashupDefinition.Sources.Select(x => x.Connection).Any(c => Enabled(de, c, capability));
        }
    }
}
