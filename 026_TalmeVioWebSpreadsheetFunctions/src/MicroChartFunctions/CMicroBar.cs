/*
 * Evaluates a bar microchart spreadsheet function. It reads its arguments through the mapper with
 * a fallback for each one, then works out the lower and upper value bounds from the data where
 * they were not supplied, and registers the chart with the shared renderer. The cell text comes
 * from the renderer's micro axis when a marker axis is requested; otherwise it is the warning
 * message or the default text. The bounds must be settled before AddMicroAxis, which can change
 * them through ref, and AddMicroBar then draws with those same bounds. Any exception is logged and
 * turns the cell into a #VALUE! error.
 */
using System;
using SpreadsheetGear.CustomFunctions;
using Serilog;
using TalmeVio.Model;
using TalmeVio.Model.InCellChartFormulaArgumentMapper;
using TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;

namespace TalmeVio.Web.SpreadsheetFunctions.MicroChartFunctions
{
	/// <summary>
	/// This function construct a microchart from a set of values
	/// </summary>
	internal class CMicroBar : MicroChartFunctionBase
	{
		/// <summary>
		/// Text placed in the cell when no marker axis is drawn and no warning message is given; it
		/// is set once by the constructor.
		/// </summary>
		public string DefaultReturnValue { get; private set; }

		protected override void EvaluateImpl(IArguments arguments, IValue result)
		{
			try
			{
				// In metadata-only mode the function returns before reading any argument, so no
				// chart is registered and result is not written here.
				if (Renderer.FuncRuntime.MetadataOnly)
				{
					return;
				}

				string strFormula = GetArgument(arguments.CurrentFormula, arguments.CurrentFunctionName, MapArg(2));

				// Check the arguments given
				TryGetArgumentInt(arguments, MapArg(1), 1, out int byRowInt);
				// Only the exact value 1 means by row, and the fallback of 1 passed in also gives
				// true.
				bool byRow = byRowInt == 1;
				TryGetArgumentInt(arguments, MapArg(3), -1, out int stackValuesInt);
				// The fallback of -1 keeps stacking off unless the argument is exactly 1; showAxis
				// below follows the same rule.
				bool stackValues = stackValuesInt == 1;

				long dataLabelSize;
				TryGetArgumentLong(arguments, MapArg(4), 10, out dataLabelSize);

				int positiveBarColor;
				TryGetArgumentColorInt(arguments, MapArg(5), 17, out positiveBarColor);

				int positiveFillColor;
				TryGetArgumentColorInt(arguments, MapArg(6), 18, out positiveFillColor);

				int positiveOutlineColor;
				TryGetArgumentColorInt(arguments, MapArg(7), 19, out positiveOutlineColor);

				int negativeBarColor;
				TryGetArgumentColorInt(arguments, MapArg(8), 20, out negativeBarColor);

				int negativeFillColor;
				TryGetArgumentColorInt(arguments, MapArg(9), 21, out negativeFillColor);

				int negativeOutlineColor;
				TryGetArgumentColorInt(arguments, MapArg(10), 22, out negativeOutlineColor);

				int backgroundColor;
				TryGetArgumentColorInt(arguments, MapArg(11), 23, out backgroundColor);

				int frameColor;
				TryGetArgumentColorInt(arguments, MapArg(12), 24, out frameColor);

				int inLineNumericFontSize;
				TryGetArgumentInt(arguments, MapArg(13), 1, out inLineNumericFontSize);

				int inLineNumericColor;
				TryGetArgumentColorInt(arguments, MapArg(14), 1, out inLineNumericColor);

				string inLineNumericFormat;
				TryGetArgumentString(arguments, MapArg(15), "0.00", out inLineNumericFormat);

				string inLineNumericFont;
				TryGetArgumentString(arguments, MapArg(16), "Arial", out inLineNumericFont);

				float dataLabelThickness;
				TryGetArgumentFloat(arguments, MapArg(17), 10.0F, out dataLabelThickness);

				TryGetArgumentInt(arguments, MapArg(18), -1, out int showAxisInt);
				bool showAxis = showAxisInt == 1;

				int markerAxis;
				TryGetArgumentInt(arguments, MapArg(19), 0, out markerAxis);

				bool haveMinValue = TryGetArgumentDouble(arguments, MapArg(22), 0.0, out var markerMinValue);
				bool haveMaxValue = TryGetArgumentDouble(arguments, MapArg(21), 0.0, out var markerMaxValue);
				// The flags returned here decide below which bounds are taken from the data;
				// haveMinValue is also passed on, negated, to AddMicroAxis.
				bool useMaxValue = TryGetArgumentDouble(arguments, MapArg(20), 0.0, out var markerNegativeValue);

				int markerSymbolSize;
				TryGetArgumentInt(arguments, MapArg(23), 0, out markerSymbolSize);

				string inLineNumberFormat;
				TryGetArgumentString(arguments, MapArg(24), "0.0", out inLineNumberFormat);

				string warningMessage;
				TryGetArgumentString(arguments, MapArg(25), "", out warningMessage);

				bool[] measures;
				TryGetNullableBools(arguments, MapArg(27), byRow, out measures);

				int axis;
				TryGetArgumentInt(arguments, MapArg(28), 0, out axis);

				bool[] times;
				TryGetNullableBools(arguments, MapArg(29), byRow, out times);

				// Obtain the arguments

				Nullable<double>[][] values = GetNullableValuesInArrays(arguments, MapArg(0), byRow, false);

				double minX = 0.0;
				double maxX = 0.0;

				// The data is scanned when either bound is missing, but only the missing bound is
				// then replaced.
				if (!useMaxValue || !haveMaxValue)
				{
					// Calculate the minimum to display
					for (int i = 0; i < values.Length; i++)
					{
						// Calculate +ve and -ve sums
						double posSum = 0.0;
						double negSum = 0.0;

						// Each row is treated as one stacked bar: positive and negative values are
						// summed separately, and the widest running sums across all rows become
						// maxX and minX. For a row of 3, -2, 5 and an empty cell the sums end at 8
						// and -2, so the range is -2 to 8. Both bounds start at 0.0, so the range
						// always includes zero, and a zero value goes to negSum without changing
						// it.
						for (int j = 0; j < values[i].Length; j++)
						{
							Nullable<double> value = values[i][j];

							if (value.HasValue)
							{
								if (value.Value > 0.0)
								{
									posSum += value.Value;
								}
								else
								{
									negSum += value.Value;
								}
							}

							if (posSum > maxX)
							{
								maxX = posSum;
							}

							if (negSum < minX)
							{
								minX = negSum;
							}
						}
					}

					if (!useMaxValue)
					{
						markerNegativeValue = minX;
					}

					if (!haveMaxValue)
					{
						markerMaxValue = maxX;
					}
				}

				// If the min and max are the same, set them as such so we do not get divide by zero error.
				if (markerNegativeValue == markerMaxValue)
				{
					// For data that is all zero both bounds are 0, and this turns them into 0 to
					// 1.
					markerNegativeValue = 0;
					markerMaxValue = 1;
				}

				if (markerAxis != 0)
				{
					// The bounds are passed by ref, so whatever the renderer leaves in them is
					// what AddMicroBar receives below; the axis text becomes the cell value.
					result.Text = m_renderer.AddMicroAxis(arguments.CurrentWorksheet, arguments.CurrentColumn, arguments.CurrentRow, ref markerNegativeValue, ref markerMaxValue, markerMinValue, dataLabelSize, markerAxis, true, !haveMinValue, markerSymbolSize, inLineNumberFormat, warningMessage);
				}
				else
				{
					if (warningMessage != "")
					{
						result.Text = warningMessage;
					}
					else
					{ //if they didn't supply a problem text
						result.Text = DefaultReturnValue;
					}
				}

				// The chart is registered on every path that gets this far, after the cell text
				// has been chosen; the axis argument is cast straight to InCellInLineAxisType.
				m_renderer.AddMicroBar(arguments.CurrentWorksheet, strFormula, byRow, values, dataLabelSize, positiveBarColor, positiveFillColor, positiveOutlineColor, negativeBarColor, negativeFillColor, negativeOutlineColor,
				backgroundColor, frameColor, inLineNumericFontSize, inLineNumericColor, inLineNumericFormat, inLineNumericFont, dataLabelThickness, stackValues, showAxis, markerNegativeValue, markerMaxValue, measures, (InCellInLineAxisType)axis, times);
			

				if (RaiseEvents)
				{
					Renderer.FuncRuntime.SignalFunctionCalled(this, arguments);
				}

				// Reached only when no step above threw.
				arguments.ClearError();
			}
			catch (Exception ex)
			{
				// Any failure, including one in the renderer, is logged with the function name and
				// shown as #VALUE! in the cell.
				Logger.Error(ex, "Function {Function} errored", Name);
				result.Error = SpreadsheetGear.ValueError.Value;
			}
		}

		/// <summary>
		/// Construct an instance of this object taking the name and prefix from given parameters
		/// </summary>
		/// <param name="Renderer">The microchart renderer</param>
		/// <param name="ArgMapper">The argument mapper</param>
		/// <param name="Name">The name of the function</param>
		/// <param name="Prefix">The name prefix</param>
		/// <param name="defretval">The default text to display</param>
		internal CMicroBar(MicroChartRenderer Renderer, IArgumentMapper ArgMapper, string Name, string Prefix, string defretval)
			: base(Renderer, ArgMapper, Prefix + Name, Volatility.Invariant, ValueType.Text)
		{
			DefaultReturnValue = defretval;
		}

		/// <summary>
		/// Construct an instance of this object with the default name
		/// </summary>
		internal CMicroBar(MicroChartRenderer Renderer, IArgumentMapper ArgMapper)
			: this(Renderer, ArgMapper, "CMicroBar", null, "{CMicroBar}")
		{

		}
	}
}
