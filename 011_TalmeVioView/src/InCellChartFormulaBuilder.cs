/*
 * Builds a worksheet formula that calls one of three in-cell chart functions, chosen by Type. Each
 * chart option is an Arg that holds either a literal value or a cell range. A per-chart method
 * turns every option into formula text at a fixed argument position, and all three begin with the
 * same three arguments from GetFormulaStart. Formula takes that list, drops trailing empty entries
 * and joins the rest with commas inside the function call. The formatting helpers read shared
 * builder state: the reference style for ranges, the color index map, the null-to-zero switch and
 * the InRows orientation for array literals.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using drawing = System.Drawing;
using TalmeVio.Model;

namespace TalmeVio.View
{
	public class InCellChartFormulaBuilder
	{
		public MicroChartTypes Type { get; set; }
		public ReferenceStyles ReferenceStyle { get; set; }

		/// <summary>
		/// Optional lookup from color to index; when it is present and AllowColorIndex is true, a
		/// color found here is written as its index instead of the computed OLE-based number.
		/// </summary>
		public Dictionary<drawing::Color, int> ExcelColorToIndex { get; set; }
		public Dictionary<int, drawing::Color> ExcelIndexToColor { get; set; }
		public bool AllowColorIndex { get; set; } = true;
		public bool ConvertNullValuesToZero { get; set; } // if true set null values to zero, else they are empty string

		/// <summary>
		/// Chart data as rows of nullable numbers, or a range; it is the first argument of every
		/// formula.
		/// </summary>
		public Arg<double?[][]> Values { get; set; }
		public Range OutputRange { get; set; }
		public Arg<bool> InRows { get; set; }

		public Arg<double> Length { get; set; }
		public Arg<bool> IsStacked100 { get; set; }
		public Arg<bool> ShowZeros { get; set; }
		public Arg<double> Minimum { get; set; }
		public Arg<double> Maximum { get; set; }
		public Arg<InCellBarLabelType> DataLabels { get; set; }
		public Arg<string> DataLabelFontName { get; set; }
		public Arg<double> DataLabelFontSize { get; set; }
		public Arg<string> DataLabelFormatString { get; set; }
		public Arg<string> DataLabelFontStyle { get; set; }
		public Arg<drawing::Color> DataLabelColor { get; set; }
		public Arg<bool[]> DataLabelBold { get; set; }
		public Arg<InCellAxisLabelStyle> AxisStyle { get; set; }
		public Arg<InCellInLineAxisType> LineAxisStyle { get; set; }
		public Arg<double> MajorTickInterval { get; set; }
		public Arg<double> MinorTickPerMajor { get; set; }
		public Arg<string> TickFormatString { get; set; }
		public Arg<string> Label { get; set; }
		public Arg<drawing::Color> Color1 { get; set; }
		public Arg<drawing::Color> Color2 { get; set; }
		public Arg<drawing::Color> Color3 { get; set; }
		public Arg<drawing::Color> Color4 { get; set; }
		public Arg<drawing::Color> Color5 { get; set; }
		public Arg<drawing::Color> Color6 { get; set; }
		public Arg<drawing::Color> Color7 { get; set; }
		public Arg<drawing::Color> Color8 { get; set; }

		//business chart
		public Arg<drawing::Color> ColorBar { get; set; }
		public Arg<drawing::Color> ColorPop { get; set; }
		public Arg<drawing::Color> ColorNegBar { get; set; }
		public Arg<drawing::Color> ColorNegPop { get; set; }
		public Arg<bool> SquarePop { get; set; }
		public Arg<double> ReferenceValue { get; set; }
		public Arg<drawing::Color> ReferenceColor { get; set; }

		//waterfall plot
		public Arg<BusinessChart.PointTypes[]> CategoryTypes { get; set; }
		public Arg<drawing::Color> PositiveColor { get; set; }
		public Arg<drawing::Color> NegativeColor { get; set; }
		public Arg<drawing::Color> PositiveTotalColor { get; set; }
		public Arg<drawing::Color> NegativeTotalColor { get; set; }
		public Arg<bool[]> ReverseFormatting { get; set; }
		public Arg<bool> ExcludeOutliers { get; set; }

		string ArgSep => ",";

		/// <summary>
		/// Orientation for array literals: true when InRows is unset or given as a range, so only
		/// an explicit false writes arrays column-wise.
		/// </summary>
		private bool ArraysInRows => InRows == null || InRows.IsRange || InRows.Value;

		/// <summary>
		/// Example: a SparkBar with only Values set gives the parameters [v, empty, 1, null, ...].
		/// The trailing nulls are trimmed, leaving =XL3SparkBar(v,,1), where the empty OutputRange
		/// keeps its slot as a blank between commas.
		/// </summary>
		public string Formula
		{
			get
			{
				List<string> parameters = Parameters;
				TrimEnd(parameters);

				return "=" + FunctionName + "(" + String.Join(ArgSep, parameters) + ")";
			}
		}

		/// <summary>
		/// Each call builds a new list, so Formula can trim it without changing later reads. A Type
		/// other than the three chart kinds throws NotImplementedException.
		/// </summary>
		public List<string> Parameters
		{
			get
			{

				List<string> parameters;


				switch (Type)
				{
					case MicroChartTypes.SparkBar:
						parameters = GetSparkBarParameters();
						break;
					case MicroChartTypes.SparkLolliPlot:
						parameters = GetLolliPlotParameters();
						break;
					case MicroChartTypes.SparkWaterfall:
						parameters = GetWaterfallPlotParameters();
						break;
					default:
						throw new NotImplementedException();
				}


				return parameters;
			}

		}

		/// <summary>
		/// Removes trailing null or empty arguments so unset options at the end are left out; empty
		/// entries before the last set argument stay as blank slots to keep later positions intact.
		/// </summary>
		private void TrimEnd(List<string> parameters)
		{
			while (parameters[parameters.Count - 1].IsNullOrEmpty())
			{
				parameters.RemoveAt(parameters.Count - 1);
			}
		}

		/// <summary>
		/// Must agree with the switch in Parameters: both map the same three chart types, and any
		/// other type throws here as well.
		/// </summary>
		public string FunctionName
		{
			get
			{
				switch (Type)
				{

					case MicroChartTypes.SparkBar:
						return @"XL3SparkBar";
					case MicroChartTypes.SparkLolliPlot:
						return @"XL3SparkLolliplot";
					case MicroChartTypes.SparkWaterfall:
						return @"XL3SparkWaterfall";
					default:
						throw new NotImplementedException();
				}
			}
		}

		/// <summary>
		/// Values, OutputRange and InRows form the first three arguments for every chart type.
		/// </summary>
		private void GetFormulaStart(List<string> parameters)
		{
			parameters.Add(ToFormulaArg(Values));
			parameters.Add(ToFormulaArg(OutputRange));
			// InRows defaults to true when unset. The array writers below use the same default,
			// and also treat a range reference as true.
			parameters.Add(ToFormulaArg(InRows, true));
		}

		/// <summary>
		/// Argument positions are fixed by the order of the Add calls. An unset option still adds
		/// an empty or null entry, so inserting, removing or reordering a line shifts every later
		/// argument.
		/// </summary>
		private List<string> GetSparkBarParameters()
		{
			List<string> parameters = new List<string>();
			GetFormulaStart(parameters);

			parameters.Add(ToFormulaArg(Length));

			parameters.Add(ToFormulaArg(Color1));
			parameters.Add(ToFormulaArg(Color2));
			parameters.Add(ToFormulaArg(Color3));
			parameters.Add(ToFormulaArg(Color4));
			parameters.Add(ToFormulaArg(Color5));
			parameters.Add(ToFormulaArg(Color6));
			parameters.Add(ToFormulaArg(Color7));
			parameters.Add(ToFormulaArg(Color8));

			parameters.Add(ToFormulaArg(IsStacked100));
			parameters.Add(ToFormulaArg(ShowZeros));

			parameters.Add(ToFormulaArg(Minimum));
			parameters.Add(ToFormulaArg(Maximum));

			parameters.Add(ToFormulaArg(DataLabels));
			parameters.Add(ToFormulaArg(DataLabelFontName));
			parameters.Add(ToFormulaArg(DataLabelFontSize));
			parameters.Add(ToFormulaArg(DataLabelFormatString));
			parameters.Add(ToFormulaArg(DataLabelFontStyle));
			parameters.Add(ToFormulaArg(DataLabelColor));


			parameters.Add(ToFormulaArg(AxisStyle));
			parameters.Add(ToFormulaArg(MajorTickInterval));
			parameters.Add(ToFormulaArg(MinorTickPerMajor));
			parameters.Add(ToFormulaArg(TickFormatString));
			parameters.Add(ToFormulaArg(Label));

			//Rarely required: so in the end
			parameters.Add(ToFormulaArg(DataLabelBold));
			parameters.Add(ToFormulaArg(LineAxisStyle));

			//Reverse formatting is optional and so in the end
			parameters.Add(ToFormulaArg(ReverseFormatting));

			return parameters;
		}


		/// <summary>
		/// Starts like the bar chart but has a different order after Length: four bar and dot
		/// colors, a reference value and color, a square-dot flag, and no data label font style.
		/// </summary>
		private List<string> GetLolliPlotParameters()
		{
			List<string> parameters = new List<string>();
			GetFormulaStart(parameters);

			parameters.Add(ToFormulaArg(Length));

			parameters.Add(ToFormulaArg(ColorBar));
			parameters.Add(ToFormulaArg(ColorPop));
			parameters.Add(ToFormulaArg(ColorNegBar));
			parameters.Add(ToFormulaArg(ColorNegPop));

			parameters.Add(ToFormulaArg(Minimum));
			parameters.Add(ToFormulaArg(Maximum));

			parameters.Add(ToFormulaArg(AxisStyle));
			parameters.Add(ToFormulaArg(MajorTickInterval));
			parameters.Add(ToFormulaArg(MinorTickPerMajor));
			parameters.Add(ToFormulaArg(TickFormatString));
			parameters.Add(ToFormulaArg(Label));

			parameters.Add(ToFormulaArg(ReferenceValue));
			parameters.Add(ToFormulaArg(ReferenceColor));

			parameters.Add(ToFormulaArg(SquarePop));

			parameters.Add(ToFormulaArg(DataLabels));
			parameters.Add(ToFormulaArg(DataLabelFontName));
			parameters.Add(ToFormulaArg(DataLabelFontSize));
			parameters.Add(ToFormulaArg(DataLabelFormatString));
			parameters.Add(ToFormulaArg(DataLabelColor));

			//Rarely required: so in the end
			parameters.Add(ToFormulaArg(DataLabelBold));

			//Rarely required: so in the end
			parameters.Add(ToFormulaArg(ReverseFormatting));
			parameters.Add(ToFormulaArg(ExcludeOutliers));
			parameters.Add(ToFormulaArg(LineAxisStyle));

			return parameters;
		}

		/// <summary>
		/// The only layout that puts CategoryTypes directly after the three shared arguments,
		/// before Length.
		/// </summary>
		private List<string> GetWaterfallPlotParameters()
		{
			List<string> parameters = new List<string>();
			GetFormulaStart(parameters);

			parameters.Add(ToFormulaArg(CategoryTypes));

			parameters.Add(ToFormulaArg(Length));

			parameters.Add(ToFormulaArg(PositiveColor));
			parameters.Add(ToFormulaArg(NegativeColor));
			parameters.Add(ToFormulaArg(PositiveTotalColor));
			parameters.Add(ToFormulaArg(NegativeTotalColor));

			parameters.Add(ToFormulaArg(Minimum));
			parameters.Add(ToFormulaArg(Maximum));

			parameters.Add(ToFormulaArg(DataLabels));
			parameters.Add(ToFormulaArg(DataLabelFontName));
			parameters.Add(ToFormulaArg(DataLabelFontSize));
			parameters.Add(ToFormulaArg(DataLabelFormatString));
			parameters.Add(ToFormulaArg(DataLabelFontStyle));
			parameters.Add(ToFormulaArg(DataLabelColor));


			parameters.Add(ToFormulaArg(AxisStyle));
			parameters.Add(ToFormulaArg(MajorTickInterval));
			parameters.Add(ToFormulaArg(MinorTickPerMajor));
			parameters.Add(ToFormulaArg(TickFormatString));
			parameters.Add(ToFormulaArg(Label));

			//Rarely required: so in the end
			parameters.Add(ToFormulaArg(DataLabelBold));
			parameters.Add(ToFormulaArg(LineAxisStyle));

			return parameters;
		}
		#region Formula formatting

		/// <summary>
		/// Each overload pairs an Arg type with its single-value formatter and forwards to a
		/// generic helper. When the Arg is null, the optional default is formatted if one is given;
		/// otherwise the result is null, or an empty string for the data array.
		/// </summary>
		string ToFormulaArg(Arg<int> val, int? defaultValue = null) => ToFormulaArg(val, ToFormulaArg, defaultValue);
		string ToFormulaArg(Arg<double> val, double? defaultValue = null) => ToFormulaArg(val, ToFormulaArg, defaultValue);
		string ToFormulaArg(Arg<bool> val, bool? defaultValue = null) => ToFormulaArg(val, ToFormulaArg, defaultValue);
		string ToFormulaArg(Arg<string> val, string defaultValue = null) => ToFormulaArg(val, ToFormulaArg, defaultValue);
		string ToFormulaArg(Arg<InCellBarLabelType> val, InCellBarLabelType? defaultValue = null) => ToFormulaArg(val, ToFormulaArg, defaultValue);
		string ToFormulaArg(Arg<InCellInLineAxisType> val, InCellInLineAxisType? defaultValue = null) => ToFormulaArg(val, ToFormulaArg, defaultValue);
		string ToFormulaArg(Arg<InCellAxisLabelStyle> val, InCellAxisLabelStyle? defaultValue = null) => ToFormulaArg(val, ToFormulaArg, defaultValue);
		string ToFormulaArg(Arg<BusinessChart.PointTypes[]> val, BusinessChart.PointTypes? defaultValue = null) => ToFormulaArg(val, ToFormulaArg, defaultValue);
		string ToFormulaArg(Arg<Color> val, Color? defaultValue = null) => ToFormulaArg(val, ToFormulaArg, defaultValue);
		string ToFormulaArg(Arg<bool[]> val, bool? defaultValue = null) => ToFormulaArg(val, ToFormulaArg, defaultValue);
		string ToFormulaArg(Arg<double?[][]> val, double?[][] defaultValue = null) => ToFormulaArg(val, ToFormulaArg, defaultValue);


		/// <summary>
		/// A null range gives an empty argument; otherwise the address is built using the builder's
		/// ReferenceStyle.
		/// </summary>
		string ToFormulaArg(Range rng)
		{
			return (rng != null) ? rng.GetAddressForFormula(false, false, true, ReferenceStyle) : "";
		}

		/// <summary>
		/// An empty color is written as -1. Otherwise the index from ExcelColorToIndex is used when
		/// allowed and found. Failing that, the OLE color value plus 100 is written: pure red
		/// (255,0,0) has OLE value 255 and becomes 355.
		/// </summary>
		string ToFormulaArg(Color color)
		{
			int index;
			if (color == Color.Empty)
				index = -1;
			else if(!AllowColorIndex || ExcelColorToIndex == null || !ExcelColorToIndex.TryGetValue(color, out index))
				index = drawing::ColorTranslator.ToOle(color) + 100;

			return ToFormulaArg(index);
		}

		string ToFormulaArg(int val) => val.ToString(CultureInfo.InvariantCulture);
		string ToFormulaArg(double val) => val.ToString(CultureInfo.InvariantCulture);
		string ToFormulaArg(bool val) => ToFormulaArg(val ? 1 : 0);
		/// <summary>
		/// Null stays null so TrimEnd can drop it. Other text is quoted with its inner quotes
		/// doubled, so a"b becomes "a""b".
		/// </summary>
		string ToFormulaArg(string val) => val == null ? null : "\"" + val.Replace("\"", "\"\"") + "\"";
		string ToFormulaArg(InCellBarLabelType labelType) => ToFormulaArg((int)labelType);
		string ToFormulaArg(InCellInLineAxisType lineAxisType) => ToFormulaArg((int)lineAxisType);
		string ToFormulaArg(InCellAxisLabelStyle axisStyle) => ToFormulaArg((int)axisStyle);
		/// <summary>
		/// Formats whatever BusinessChartHelper.GetPointType maps the point type to.
		/// </summary>
		string ToFormulaArg(BusinessChart.PointTypes ptType) => ToFormulaArg(Charting.BusinessChartHelper.GetPointType(ptType));

		string ToFormulaArgNullsToZero(double? val) => ToFormulaArg(val.GetValueOrDefault());
		/// <summary>
		/// A missing value becomes the literal "" rather than an empty slot, so the array keeps its
		/// shape.
		/// </summary>
		string ToFormulaArgNoNullToEmptyString(double? val) => val.HasValue ? ToFormulaArg(val.Value) : "\"\"";

		/// <summary>
		/// ConvertNullValuesToZero decides how null data cells are written: as 0 or as an empty
		/// string literal.
		/// </summary>
		string ToFormulaArg(double?[][] val) => ConvertNullValuesToZero ? ToFormulaArg<double?>(val, ToFormulaArgNullsToZero) : ToFormulaArg<double?>(val, ToFormulaArgNoNullToEmptyString);

		/// <summary>
		/// Used for defaults: a missing default gives null, which TrimEnd treats as an empty
		/// argument.
		/// </summary>
		string ToFormulaArg<T>(T? val, Func<T, string> toFormulaArg)
			where T : struct
		{
			return val.HasValue ? toFormulaArg(val.Value) : null;
		}

		/// <summary>
		/// Reference-type version, used for strings and the data array. A null Arg formats the
		/// default itself, and a range Arg is written as its address whatever T is.
		/// </summary>
		string ToFormulaArg<T>(Arg<T> val, Func<T, string> toFormulaArg, T defaultValue = default(T))
		{
			if (val == null)
				return toFormulaArg(defaultValue);
			if (val.IsRange)
				return ToFormulaArg(val.Range);
			return toFormulaArg(val.Value);
		}


		/// <summary>
		/// Value-type version: a null Arg formats the default only when one is given, and otherwise
		/// returns null.
		/// </summary>
		string ToFormulaArg<T>(Arg<T> val, Func<T, string> toFormulaArg, T? defaultValue = null)
			where T : struct
		{
			if (val == null)
				return ToFormulaArg(defaultValue, toFormulaArg);
			if (val.IsRange)
				return ToFormulaArg(val.Range);
			return toFormulaArg(val.Value);
		}


		/// <summary>
		/// For an Arg of arrays, a null Arg can only fall back to a single default element,
		/// formatted as a scalar. A set value becomes an array literal.
		/// </summary>
		string ToFormulaArg<T>(Arg<T[]> val, Func<T, string> toFormulaArg, T? defaultValue = null)
			where T : struct
		{
			if (val == null)
				return ToFormulaArg(defaultValue, toFormulaArg);
			if (val.IsRange)
				return ToFormulaArg(val.Range);
			return ToFormulaArg(val.Value, toFormulaArg);
		}


		/// <summary>
		/// A null or empty array gives an empty argument. Elements are separated by ; when
		/// ArraysInRows is true and by , otherwise, so [true,false] with InRows unset gives {1;0}.
		/// </summary>
		string ToFormulaArg<T>(T[] values, Func<T, string> toFormulaArg)
		{
			if (values == null || values.Length == 0) return "";

			string sep = ArraysInRows ? ";" : ",";

			return values.Select(v => toFormulaArg(v)).Join(sep, "{", "}");
		}

		/// <summary>
		/// Writes a 2D array literal with ; between groups and , between values. With ArraysInRows,
		/// each input row is one group. Otherwise the data is transposed so each column is a group:
		/// {{1,2},{3,4}} gives {1,2;3,4} or {1,3;2,4}. The column count comes from the first row,
		/// so every row needs at least that many entries.
		/// </summary>
		string ToFormulaArg<T>(T[][] values, Func<T, string> toFormulaArg)
		{
			if (values == null || values.Length == 0) return "";

			int nRows = values.Length;
			int nCols = values[0].Length;

			var builder = new StringBuilder();
			builder.Append("{"); // array record start

			if (ArraysInRows)
			{
				string rowSep = "";
				for (int row = 0; row < nRows; row++)
				{
					builder.Append(rowSep);
					string valueSep = "";
					for (int col = 0; col < nCols; col++)
					{
						builder.Append(valueSep + toFormulaArg(values[row][col]));
						valueSep = ",";
					}
					rowSep = ";";
				}
			}
			else
			{
				string colSep = "";
				for (int col = 0; col < nCols; col++)
				{
					builder.Append(colSep);
					string valueSep = "";
					for (int row = 0; row < nRows; row++)
					{
						builder.Append(valueSep + toFormulaArg(values[row][col]));
						valueSep = ",";
					}
					colSep = ";";
				}
			}

			builder.Append("}"); // array record end

			return builder.ToString();
		}

		#endregion

		/// <summary>
		/// Need this so we can store an optional range or a direct value for a parameter
		/// </summary>
		public class Arg<T>
		{
			/// <summary>
			/// Set only by the constructors. It is true when the Arg is built from a Range, which
			/// leaves Value at its default, and false when built from a value, which leaves Range
			/// null.
			/// </summary>
			internal bool IsRange { get; }
			public Arg(Range rng)
			{
				Range = rng;
				IsRange = true;
			}

			public Arg(T val)
			{
				Value = val;
				IsRange = false;
			}

			public Range Range { get; private set; }
			public T Value { get; private set; }

			/// <summary>
			/// These implicit conversions let callers assign either a Range or a plain value
			/// directly to an Arg property.
			/// </summary>
			public static implicit operator Arg<T>(Range rng) { return new Arg<T>(rng); }
			public static implicit operator Arg<T>(T val) { return new Arg<T>(val); }
		}
	}
}
