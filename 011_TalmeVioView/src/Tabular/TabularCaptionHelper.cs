using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Text;
using System.Windows;

using TalmeVio.Resources;
using TalmeVio.Data;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Data.AnalysisServices;

using TalmeVio.Model;
using TalmeVio.Extensions;

namespace TalmeVio.View.Tabular
{
	/// <summary>
	/// Same as DataEngineCaptionHelper. Used to minimise the differnce between the m2d and tabular versions.
	/// </summary>
	public static partial class TabularCaptionHelper
	{

		/// <summary>
		/// Return a string of a filter item for a specified column
		/// </summary>
		/// <param name="de">The data engine</param>
		/// <param name="conn">The connection to the data source</param>
		/// <param name="culture"></param>
		/// <param name="col">The column describing the column</param>
		/// <param name="item">The filter item</param>
		/// <returns>The display caption string</returns>
		public static string GetFilterItemCaption(
			DataEngine de,
			Connection conn,
			CultureInfo culture,
			Column col,
			IFilterItem item
		)
		{
			return GetFilterItemCaption(de, conn, culture, col, item, false);
		}

		/// <summary>
		/// Return a string of a filter item for a specified column
		/// </summary>
		/// <param name="de">The data engine</param>
		/// <param name="conn">The connection to the data source</param>
		/// <param name="culture"></param>
		/// <param name="col">The column describing the column</param>
		/// <param name="item">The filter item</param>
		/// <param name="includeOperation">Whether the search or comparison operation goes before the caption</param>
		/// <returns>The display caption string</returns>
		public static string GetFilterItemCaption(
			DataEngine de,
			Connection conn,
			CultureInfo culture,
			Column col,
			IFilterItem item,
			bool showObjectDescription = false,
			bool includeOperation = true
		)
		{
			// The search prefix is checked before the comparison prefix, so an item implementing
			// both interfaces gets only the search prefix when its SearchType is not None.
			string ret = GetItemCaption(de, conn, culture, col, item, showObjectDescription);
			if (!includeOperation)
				return ret;
			if (item is IStringFilterItem && ((IStringFilterItem)item).SearchType != SearchStringTypes.Unknown)
			{
				switch (((IStringFilterItem)item).SearchType)
				{
					case SearchStringTypes.StartsWith: return TextResources.GetString("searchStartsWith") + " " + ret;
					case SearchStringTypes.Contains: return TextResources.GetString("searchContains") + " " + ret;
					case SearchStringTypes.EndsWith: return TextResources.GetString("searchEndsWith") + " " + ret;
					case SearchStringTypes.NotExact: return TextResources.GetString("searchNotExactMatch") + " " + ret;
					case SearchStringTypes.NotStartsWith: return TextResources.GetString("searchNotStartsWith") + " " + ret;
					case SearchStringTypes.NotContains: return TextResources.GetString("searchNotContains") + " " + ret;
					case SearchStringTypes.NotEndsWith: return TextResources.GetString("searchNotEndsWith") + " " + ret;
					default: return ret;
				}
			}
			// A comparison item whose Operator is None, or whose operator has no case below, such
			// as Equals, keeps the bare caption.
			if (item is IComparisonFilterItem && ((IComparisonFilterItem)item).Operator != ComparisonOperators.None)
			{
				switch (((IComparisonFilterItem)item).Operator)
				{
					case ComparisonOperators.LessThan: return "< " + ret;
					case ComparisonOperators.GreaterThan: return "> " + ret;
					case ComparisonOperators.LessThanOrEqualTo: return "<= " + ret;
					case ComparisonOperators.GreaterThanOrEqualTo: return ">= " + ret;
					case ComparisonOperators.NotEqualTo: return "<> " + ret;
					// Between and NotBetween get symbolic prefixes only; the bound values
					// themselves come from the item caption.
					case ComparisonOperators.Between: return "<= => " + ret;
					case ComparisonOperators.NotBetween: return "> < " + ret;
				}
			}
			return ret;
		}

		/// <summary>
		/// Only And items on hierarchy columns get a tooltip, one line per child item; every other
		/// combination returns null. Each line shows its item's operation, so includeOperation is
		/// taken as given.
		/// </summary>
		public static string GetFilterItemToolTip(
			DataEngine de,
			Connection conn,
			CultureInfo culture,
			Column col,
			IFilterItem item,
			bool showObjectDescription = false,
			bool includeOperation = true
		)
		{
			if (item is AndFilterItem && col is HierarchyColumn)
			{
				AndFilterItem afitem = (AndFilterItem)item;

				// An empty And item yields no tooltip rather than an empty string, the same as for
				// any non-hierarchy column.
				if (afitem.Items.Count == 0)
				{
					return null;
				}
				HierarchyColumn hcol = (HierarchyColumn)col;
				// Levels are sorted by their number parsed as an integer, so a level numbered 10
				// follows 9 rather than 1; a non-numeric value throws FormatException.
				List<Dictionary<string, string>> colLevels = de.GetTableHierarchyLevels(conn, col.TableName, hcol.HierarchyName)
															 .OrderBy(lvl => int.Parse(lvl["XL3_TABLEHIERLVL_NUMBER"])).ToList();

				string ret = "";
				string sep = "";
				// Children are walked from last to first, so the tooltip lists the last child item
				// on the first line; lines are joined with "\n" and no trailing separator.
				for (int i = afitem.Items.Count - 1; i >= 0; i--)
				{
					IFilterItem childItem = afitem.Items[i];

					string prefix = null;
					if (childItem.TableName != null && childItem.ColumnName != null)
					{
						// A child whose column matches no level of the hierarchy still gets a
						// line, only without the "caption : " prefix.
						Dictionary<string, string> lvlmeta = colLevels.FirstOrDefault(l => l["XL3_TABLEHIERLVL_COLUMN"] == childItem.ColumnName);
						if (lvlmeta != null)
						{
							prefix = lvlmeta["XL3_TABLEHIERLVL_CAPTION"] + " : ";
						}
					}

					ret += sep + prefix + GetFilterItemCaption(de, conn, culture, col, childItem);
					sep = "\n";
				}
				return ret;
			}

			return null;
		}

		static public string GetCaption(CultureInfo culture, object o)
		{
			if (o == null) return GetNullCaption(culture);
			// The exact runtime type is compared, so a boxed int or float falls through to the
			// ToString branch instead of the numeric formatter.
			if (o.GetType() == typeof(double)) return GetCaption(culture, (double)o);
			if (o.GetType() == typeof(DateTime)) return GetCaption(culture, (DateTime)o);
			if (o.GetType() == typeof(bool)) return GetCaption(culture, (bool)o);
			return GetCaption(culture, o.ToString());
		}

		/// <summary>
		/// The value is cast by the declared data type, so a boxed value whose runtime type differs
		/// from dt throws InvalidCastException.
		/// </summary>
		static public string GetCaption(CultureInfo culture, object o, DataTypes dt)
		{
			if (o == null) return GetNullCaption(culture);
			switch (dt)
			{
				case DataTypes.Numeric:
					return GetCaption(culture, (double)o);
				case DataTypes.DateTime:
					return GetCaption(culture, (DateTime)o);
				case DataTypes.Boolean:
					return GetCaption(culture, (bool)o);
				default:
					return GetCaption(culture, o.ToString());
			}
		}

		public static string GetNullCaption(CultureInfo culture)
		{
			return "";
		}
		public static string GetNACaption(CultureInfo culture)
		{
			return "N/A";
		}
		public static string GetAllCaption(CultureInfo culture)
		{
			return "<No filter>";
		}

		public static string GetCaption(CultureInfo culture, string s)
		{
			return DataTypeConversion.ToString(culture, s, null);
		}
		public static string GetCaption(CultureInfo culture, int i)
		{
			return DataTypeConversion.ToString(culture, i, null);
		}
		public static string GetCaption(CultureInfo culture, double d)
		{
			return DataTypeConversion.ToString(culture, d, null);
		}
		public static string GetCaption(CultureInfo culture, bool b)
		{
			return DataTypeConversion.ToString(culture, b, null);
		}
		public static string GetCaption(CultureInfo culture, DateTime dt)
		{
			return DataTypeConversion.ToString(culture, dt, null);
		}

		/// <summary>
		/// The bare caption of a filter item: the listed values of an array item, the value of a
		/// single item, or the captions of an And/Or item's items joined with "and"/"or".
		/// </summary>
		private static string GetItemCaption(DataEngine de, Connection conn, CultureInfo culture, Column col, IFilterItem item, bool showObjectDescription)
		{
			switch (item)
			{
				case StringArrayFilterItem a: return GetArrayCaption(a, showObjectDescription, culture);
				case IntArrayFilterItem a: return GetArrayCaption(a, showObjectDescription, culture);
				case DoubleArrayFilterItem a: return GetArrayCaption(a, showObjectDescription, culture);
				case DateTimeArrayFilterItem a: return GetArrayCaption(a, showObjectDescription, culture);
				case BoolArrayFilterItem a: return GetArrayCaption(a, showObjectDescription, culture);
				case IntNullArrayFilterItem a: return GetArrayCaption(a, showObjectDescription, culture);
				case DoubleNullArrayFilterItem a: return GetArrayCaption(a, showObjectDescription, culture);
				case DateTimeNullArrayFilterItem a: return GetArrayCaption(a, showObjectDescription, culture);
				case BoolNullArrayFilterItem a: return GetArrayCaption(a, showObjectDescription, culture);
				case CombinationFilterItem c:
					return string.Join(c is AndFilterItem ? " and " : " or ",
						c.Items.Select(i => GetFilterItemCaption(de, conn, culture, col, i, showObjectDescription)));
				case IFilterValueItem v:
					return GetCaption(culture, v.ValueBoxed);
				default:
					return null;
			}
		}

		private static string GetArrayCaption<T>(ArrayFilterItem<T> item, bool showObjectDescription,
		  CultureInfo culture)
		{
			// Range and slicer descriptions replace the value list only when showObjectDescription
			// is set; otherwise the values are always listed.
			if (showObjectDescription && item.Values is RangeVariableArray<T>)
			{
				var rfi = (RangeVariableArray<T>)item.Values;
				if (!rfi.RangeIsOK)
				{
					// A range that is no longer valid is shown with the spreadsheet
					// reference-error marker instead of an address.
					return "#REF!";
				}
				return rfi.Range.GetAddress(true, true, true);
			}
			if (showObjectDescription && (item.Values is DimensionSlicerVariable))
			{
				var slicer = ((DimensionSlicerVariable)item.Values).Slicer;
				if (slicer == null)
				{
					return "#SLICER!";
				}
				if (!slicer.HasUserDefinedCaption)
				{
					return "Slicer";
				}
				return slicer.Caption;
			}
			else
			{
				// Null entries are dropped before joining, so a list of only nulls gives an empty
				// caption.
				return StringExtensions.Join(item.Values.Value.Where(t => t != null).Select(t => GetCaption(culture, t)), ", ");
			}
		}

		/// <summary>
		/// Return the display caption for the column aggregation
		/// </summary>
		/// <param name="de">The data engine</param>
		/// <param name="conn">The connection to the data source</param>
		/// <param name="ca">The column aggregation</param>
		/// <returns>The display caption string</returns>
		public static string GetCaption(
			DataEngine de,
			Connection conn,
			ColumnAggregation ca
		)
		{
			return GetCaption(
				de,
				conn,
				ca.TableName,
				ca.ColumnName,
				ca.Aggregate
			);
		}

		/// <summary>
		/// Return the display caption for the column aggregation
		/// </summary>
		/// <param name="column">The column properties</param>
		/// <param name="agg">The aggregation type</param>
		/// <returns>The display caption string</returns>
		public static string GetCaption(
			Dictionary<string, string> column,
			TabularAggregateTypes agg
		)
		{
			return GetCaption(
				column["XL3_COLUMN_CAPTION"],
				agg
			);
		}

		/// <summary>
		/// Return the display caption for the column aggregation
		/// </summary>
		/// <param name="de">The data engine</param>
		/// <param name="conn">The connection to the data source</param>
		/// <param name="tableName">The table name</param>
		/// <param name="columnName">The column name</param>
		/// <param name="agg">The aggregation type</param>
		/// <returns>The display caption string</returns>
		public static string GetCaption(
			DataEngine de,
			Connection conn,
			string tableName,
			string columnName,
			TabularAggregateTypes agg
		)
		{
			return GetCaption(
				de.GetTableColumnProp(conn, tableName, columnName, "XL3_COLUMN_CAPTION"),
				agg
			);
		}

		private static string GetCaption(string colCap, TabularAggregateTypes agg)
		{
			// The resource key is built from the enum's integer value, so each
			// TabularAggregateTypes value needs a matching "tabularAgg<n>" format string with {0}
			// for the column caption.
			return string.Format(
				TextResources.GetString("tabularAgg" + ((int)agg).ToString()),
				colCap
			);
		}

		/// <summary>
		/// Return the display caption for the table function
		/// </summary>
		/// <param name="func">The table function</param>
		/// <returns>The display caption string</returns>
		public static string GetTableFunctionCaption(
			TableFunction func
		)
		{
			if (func is TableFilter)
			{
				var filter = (TableFilter)func;
				// Double items get the operator caption followed by the raw value, formatted by
				// the current thread culture rather than a given culture; operators without a case
				// fall through and return null.
				if (filter.Filter is DoubleFilterItem)
				{
					var cfi = (DoubleFilterItem)filter.Filter;
					switch (cfi.Operator)
					{
						case ComparisonOperators.None: return TextResources.GetString("ComparisonOperators.None");
						case ComparisonOperators.EqualTo: return TextResources.GetString("ComparisonOperators.EqualTo") + " " + cfi.Value;
						case ComparisonOperators.LessThan: return TextResources.GetString("ComparisonOperators.LessThan") + " " + cfi.Value;
						case ComparisonOperators.GreaterThan: return TextResources.GetString("ComparisonOperators.GreaterThan") + " " + cfi.Value;
						case ComparisonOperators.LessThanOrEqualTo: return TextResources.GetString("ComparisonOperators.LessThanOrEqualTo") + " " + cfi.Value;
						case ComparisonOperators.GreaterThanOrEqualTo: return TextResources.GetString("ComparisonOperators.GreaterThanOrEqualTo") + " " + cfi.Value;
						case ComparisonOperators.NotEqualTo: return TextResources.GetString("ComparisonOperators.NotEqualTo") + " " + cfi.Value;
					}
				}
				else if (filter.Filter is AndFilterItem)
				{
					var cfi = (AndFilterItem)filter.Filter;
					string ret = TextResources.GetString("ComparisonOperators.Between");
					// The bounds are appended only when exactly two double items are present;
					// otherwise just the Between caption is returned.
					if (cfi.Items.Count == 2 && cfi.Items[0] is DoubleFilterItem && cfi.Items[1] is DoubleFilterItem)
					{
						ret = ret + " " + ((DoubleFilterItem)cfi.Items[0]).Value + " and " + ((DoubleFilterItem)cfi.Items[1]).Value;
					}
					return ret;
				}
				else if (filter.Filter is OrFilterItem)
				{
					var cfi = (OrFilterItem)filter.Filter;
					string ret = TextResources.GetString("ComparisonOperators.NotBetween");
					if (cfi.Items.Count == 2)
					{
						// Only the count is checked here, so both children must be
						// DoubleFilterItem or the cast throws.
						ret = ret + " " + ((DoubleFilterItem)cfi.Items[0]).Value + " and " + ((DoubleFilterItem)cfi.Items[1]).Value;
					}
					return ret;
				}
			}
			return null;
		}
	}

}
