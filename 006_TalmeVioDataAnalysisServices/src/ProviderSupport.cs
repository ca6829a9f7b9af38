using System;
using System.Collections.Generic;

namespace TalmeVio.Data.AnalysisServices
{
	/// <summary>
	/// Which MDX features and rowset properties a kind of server supports. The plain base answers
	/// for a basic MDX server: its features, and the standard columns of the schema rowsets
	/// (catalogs, cubes, dimensions, hierarchies, levels, measures, members, properties, sets,
	/// KPIs) that every server returns. Each server's class adds or removes features from the
	/// class it derives from; the optional columns (member types, hierarchy origins, measure
	/// groups, display folders, format strings, update dates) stay features of those classes.
	/// </summary>
	public abstract class ProviderSupport : IProviderSupport
	{
		private static readonly HashSet<string> StandardRowsetColumns = new HashSet<string>
		{
			"CATALOG_NAME", "SCHEMA_NAME", "CUBE_NAME", "CUBE_TYPE", "CUBE_CAPTION", "DESCRIPTION",
			"DIMENSION_NAME", "DIMENSION_UNIQUE_NAME", "DIMENSION_CAPTION", "DIMENSION_ORDINAL", "DIMENSION_TYPE",
			"DIMENSION_CARDINALITY", "DEFAULT_HIERARCHY",
			"HIERARCHY_NAME", "HIERARCHY_UNIQUE_NAME", "HIERARCHY_CAPTION", "HIERARCHY_CARDINALITY", "HIERARCHY_ORDINAL",
			"DEFAULT_MEMBER", "ALL_MEMBER",
			"LEVEL_NAME", "LEVEL_UNIQUE_NAME", "LEVEL_CAPTION", "LEVEL_NUMBER", "LEVEL_CARDINALITY", "LEVEL_TYPE",
			"MEASURE_NAME", "MEASURE_UNIQUE_NAME", "MEASURE_CAPTION", "MEASURE_AGGREGATOR", "DATA_TYPE", "NUMERIC_PRECISION",
			"NUMERIC_SCALE", "MEASURE_UNITS", "EXPRESSION",
			"MEMBER_ORDINAL", "MEMBER_NAME", "MEMBER_UNIQUE_NAME", "MEMBER_CAPTION", "MEMBER_KEY", "CHILDREN_CARDINALITY",
			"PARENT_LEVEL", "PARENT_UNIQUE_NAME", "PARENT_COUNT",
			"PROPERTY_NAME", "PROPERTY_CAPTION", "PROPERTY_TYPE", "PROPERTY_CONTENT_TYPE",
			"SET_NAME", "SET_CAPTION", "SCOPE", "DIMENSIONS",
			"KPI_NAME", "KPI_CAPTION", "KPI_VALUE", "KPI_GOAL", "KPI_STATUS", "KPI_TREND", "KPI_STATUS_GRAPHIC",
			"KPI_TREND_GRAPHIC", "KPI_WEIGHT", "KPI_CURRENT_TIME_MEMBER", "KPI_PARENT_KPI_NAME",
		};

		private static readonly HashSet<string> PlainMdx = new HashSet<string>
		{
			"MDX", "ACTIONS", "VISUALTOTALS", "EXISTS", "EXISTING", "CUSTOM_CALCULATION_SUPPORT", "NULL_BETWEEN_OPERAND",
			"ABS", "WITHMEMBERVISIBLE", "WITHMEMBERCAPTION", "StrComp", "LCase", "CSTR", "Not", "InstrCompareArg", "LEVEL_ATTRIBUTES",
			"SEARCHED_CASE", "NESTED_VALUE_TUPLES", "GENERATE", "ADDCALCULATEDMEMBERS", "CELLPROPERTIES", "LEVEL_FUNCTION",
			"CROSSJOIN_USE_MULTIPLY", "EMPTY_SETS", "ALL_LEVEL", "IS_DRILLTHROUGH_ENABLED", "HIER_AND_CAP_AS_UNIQUE_NAME",
			"BOOLEAN_LOGIC", "COUNTEXCLUDESEMPTY",
		};

		public virtual bool SupportsRowsetProperty(string Property)
		{
			return PlainMdx.Contains(Property) || StandardRowsetColumns.Contains(Property);
		}

		/// <summary>Answers from <paramref name="supported"/>, else from the base.</summary>
		protected bool Supports(HashSet<string> supported, string Property, Func<string, bool> baseAnswer)
		{
			return supported.Contains(Property) || baseAnswer(Property);
		}
	}

	/// <summary>Defaults for an XMLA/ODBO server of unknown kind: the plain set plus newer MDX syntax.</summary>
	internal class GenericProviderSupport : ProviderSupport
	{
		private static readonly HashSet<string> Added = new HashSet<string>
		{
			"WITH_MEMBERS_SUPPORT", "HIERARCHY_DISPLAY_FOLDER", "NON_EMPTY_FUNC", "MDX_MISSING_MEMBER_MODE", "TABULAR_RELATIONSHIPS",
		};

		public override bool SupportsRowsetProperty(string Property) => Supports(Added, Property, base.SupportsRowsetProperty);
	}

	/// <summary>Analysis Services 2000: the plain MDX set with member types and calculated-member captions.</summary>
	internal class AS2000ProviderSupport : ProviderSupport
	{
		private static readonly HashSet<string> Added = new HashSet<string> { "MEMBER_TYPE", "MEMCAPPROP", "IIF", "CREATE_GLOBAL_CUBE", "DEFAULT_FORMAT_STRING" };

		public override bool SupportsRowsetProperty(string Property) => Supports(Added, Property, base.SupportsRowsetProperty);
	}

	/// <summary>Analysis Services 2005: attribute hierarchies, measure groups, KPIs, display folders.</summary>
	internal class AS2005ProviderSupport : AS2000ProviderSupport
	{
		private static readonly HashSet<string> Added = new HashSet<string>
		{
			"HIERARCHY_ORIGIN", "MEASUREGROUP_NAME", "MEASUREGROUP_SUPPORT", "KPI_SUPPORT", "DISPLAY_FOLDER_SUPPORT", "HIERARCHY_DISPLAY_FOLDER",
			"NON_EMPTY_FUNC", "WITH_MEMBERS_SUPPORT", "WITHCELLCALCULATION", "CAN_HAVE_ATTR_HIERS", "HIER_UN_IN_DIM_PROPS", "SCOPE_ISOLATION",
			"MEASURES_SIGNIFICANT_DIGITS", "WRITEBACK_REQ_ORIG_VAL", "CELL_UPDATEABLE", "DRILLTHROUGH_RETURN_CLAUSE", "CAT_FOLD_LOAD_ON_DEMAND",
			"DATABASE_STATUS", "LAST_DATA_UPDATE", "ACCURATE_LEVEL_MEMBER_COUNTS",
		};

		public override bool SupportsRowsetProperty(string Property) => Supports(Added, Property, base.SupportsRowsetProperty);
	}

	/// <summary>Analysis Services 2008 and later: adds the missing-member mode and sub-select expressions.</summary>
	internal class AS2008ProviderSupport : AS2005ProviderSupport
	{
		private static readonly HashSet<string> Added = new HashSet<string>
		{
			"MDX_MISSING_MEMBER_MODE", "EXPR_IN_SUB_SELECT", "SUPPORTSCALCULATEDMEASUREGROUPSANDFOLDERS", "AGGREGATE_MEASURE_EXPR",
		};

		public override bool SupportsRowsetProperty(string Property) => Supports(Added, Property, base.SupportsRowsetProperty);
	}

	/// <summary>Analysis Services 2008 cubes queried with parameters (the local cube builder).</summary>
	internal class AS2008WithParametersProviderSupport : AS2008ProviderSupport
	{
		public override bool SupportsRowsetProperty(string Property) => Property == "TABLE_PARAMETERS" || base.SupportsRowsetProperty(Property);
	}

	/// <summary>icCube speaks the Analysis Services 2008 dialect.</summary>
	internal class IcCubeProviderSupport : AS2008ProviderSupport
	{
	}

	/// <summary>PowerOLAP: the Analysis Services 2000 feature set.</summary>
	internal class PowerOlapProviderSupport : AS2000ProviderSupport
	{
	}

	/// <summary>Olation (ODBO): the Analysis Services 2005 feature set.</summary>
	internal class OlationProviderSupport : AS2005ProviderSupport
	{
	}

	/// <summary>SAP HANA (ODBO/MDX): generic defaults with SAP variables.</summary>
	internal class SapHanaProviderSupport : GenericProviderSupport
	{
		public override bool SupportsRowsetProperty(string Property) => Property == "VARIABLES" || base.SupportsRowsetProperty(Property);
	}

	/// <summary>SAP BW: generic defaults with SAP variables.</summary>
	internal class SapBWProviderSupport : GenericProviderSupport
	{
		public override bool SupportsRowsetProperty(string Property) => Property == "VARIABLES" || base.SupportsRowsetProperty(Property);
	}

	/// <summary>The in-memory pivot engine: the plain base.</summary>
	internal class PivotTableProviderSupport : ProviderSupport
	{
	}
}
