using System;
using SpreadsheetGear.CustomFunctions;
using Serilog;
using TalmeVio.Data.Access;
using TalmeVio.Model.InCellChartFormulaArgumentMapper;
using TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;

namespace TalmeVio.Web.SpreadsheetFunctions.MicroChartFunctions
{
	/// <summary>
	/// Chart function to construct a microchart with a single bullet
	/// </summary>
	internal class BulletGraph : MicroChartFunctionBase
	{
		/// <summary>
		/// Specifies the text to return by default
		/// </summary>
		public String DefaultReturnValue { get; private set; }

		/// <summary>
		/// Does the real work of the function in a generic way
		/// </summary>
		/// <param name="arguments">The arguments given to the function</param>
		/// <param name="result">Where to put the result of the function when evaluated</param>
		protected override void EvaluateImpl(IArguments arguments, IValue result)
		{
			try
			{
				// In metadata-only runs nothing is drawn and the result is left unset.
				if (Renderer.FuncRuntime.MetadataOnly)
				{
					return;
				}

				// The third mapped argument is read as the raw text of the current formula rather
				// than as its evaluated value.
				string strFormula = GetArgument(arguments.CurrentFormula, arguments.CurrentFunctionName, MapArg(2));

				// Check the arguments given
				int byRowInt;
				// By default data is read by row; only an explicit value of 1 or the default keeps
				// that, and any other number switches to columns.
				TryGetArgumentInt(arguments, MapArg(1), 1, out byRowInt);
				bool byRow = byRowInt == 1;

				int measureColor;
				// A fallback of -1 is passed for the measure, marker, target and weighting
				// colours; the five qualitative bands get their own fixed fallbacks.
				TryGetArgumentColorInt(arguments, MapArg(3), -1, out measureColor);

				int qualitativeColor1;
				TryGetArgumentColorInt(arguments, MapArg(5), 16, out qualitativeColor1);

				int qualitativeColor2;
				TryGetArgumentColorInt(arguments, MapArg(6), 48, out qualitativeColor2);

				int qualitativeColor3;
				TryGetArgumentColorInt(arguments, MapArg(7), 15, out qualitativeColor3);

				int qualitativeColor4;
				TryGetArgumentColorInt(arguments, MapArg(8), 20, out qualitativeColor4);

				int qualitativeColor5;
				TryGetArgumentColorInt(arguments, MapArg(9), 21, out qualitativeColor5);

				int orientationIndex;
				TryGetArgumentInt(arguments, MapArg(10), 0, out orientationIndex);

				float measureThickness;
				TryGetArgumentFloat(arguments, MapArg(11), 10, out measureThickness);

				int markerColor;
				TryGetArgumentColorInt(arguments, MapArg(12), -1, out markerColor);

				double[][] markerValues = GetValuesInArrays(arguments, MapArg(13), true, false);

				int targetColor;
				TryGetArgumentColorInt(arguments, MapArg(14), -1, out targetColor);

				double[][] targetValues = GetValuesInArrays(arguments, MapArg(15), true, false);

				int targetWeighting;
				TryGetArgumentColorInt(arguments, MapArg(16), -1, out targetWeighting);

				double[][] targetWeightingValues = GetValuesInArrays(arguments, MapArg(17), true, false);

				Nullable<double>[][] values = GetNullableValuesInArrays(arguments, MapArg(18), true, false);

				int markerAxis;
				TryGetArgumentInt(arguments, MapArg(19), 0, out markerAxis);

				// The returned flag records whether a maximum was actually supplied; when it was
				// not, the axis is told to work out its own range.
				bool useMaxValue = TryGetArgumentDouble(arguments, MapArg(20), 0.0, out var markerMaxValue);

				int markerSymbolSize;
				TryGetArgumentInt(arguments, MapArg(21), 0, out markerSymbolSize);

				string inLineNumberFormat;
				TryGetArgumentString(arguments, MapArg(22), "0%", out inLineNumberFormat);

				string warningMessage;
				TryGetArgumentString(arguments, MapArg(23), "", out warningMessage);

				// The measure values are read by row or by column as byRow says, after byRow
				// itself has been read.
				Nullable<double>[] values1 = GetNullableValues(arguments, MapArg(0), byRow);

				// Obtain the value information
				double[][] qualitativeRangesValues = GetQualititiveRanges(arguments, MapArg(4), byRow, GetDefaultQualititiveRanges());
				// The weights default to 1.0, and any missing cell in the supplied grid is also
				// filled with 1.0.
				double[][] values2;

				if (values != null && values.Length > 0)
				{
					// The output is jagged and keeps each row's own length from the input.
					values2 = new double[values.GetLength(0)][];

					for (int i = 0; i < values.GetLength(0); i++)
					{
						values2[i] = new double[values[i].Length];

						for (int j = 0; j < values[i].Length; j++)
						{
							values2[i][j] = 1.0;

							if (values[i][j].HasValue)
							{
								values2[i][j] = values[i][j].Value;
							}
						}
					}
				}
				else
				{
					// With no values given, a single weight of 1.0 is used.
					values2 = new double[1][];

					values2[0] = new double[1];

					values2[0][0] = 1.0;
				}


				// A nonzero markerAxis makes the cell text come from the axis renderer, not from
				// the warning or default text.
				if (markerAxis != 0)
				{
					// The axis range starts as MaxValue to 0, so maxX never falls below 0; with no
					// ranges both bounds stay at those start values.
					double minX = double.MaxValue;
					double maxX = 0.0;

					if (qualitativeRangesValues != null)
					{

						for (int i = 0; i < qualitativeRangesValues.Length; i++)
						{
							for (int j = 0; j < qualitativeRangesValues[i].Length; j++)
							{
								if (qualitativeRangesValues[i][j] > maxX)
								{
									maxX = qualitativeRangesValues[i][j];
								}

								if (qualitativeRangesValues[i][j] < minX)
								{
									minX = qualitativeRangesValues[i][j];
								}
							}
						}
					}

					// minX and maxX are passed by reference, so the axis renderer may adjust them.
					result.Text = m_renderer.AddMicroAxis(arguments.CurrentWorksheet, arguments.CurrentColumn, arguments.CurrentRow, ref minX, ref maxX, markerMaxValue, measureThickness, markerAxis, false, !useMaxValue, markerSymbolSize, inLineNumberFormat, warningMessage);
				}
				else
				{
					// The warning text, when supplied, takes the place of the default text.
					if (warningMessage != "")
					{
						result.Text = warningMessage;
					}
					else
					{//if they didn't supply a problem text
						result.Text = DefaultReturnValue;
					}
				}
				// The chart is drawn whether or not an axis was added.
				m_renderer.AddBulletGraph(arguments.CurrentWorksheet, strFormula, byRow, values1, measureColor, qualitativeRangesValues,
					qualitativeColor1, qualitativeColor2, qualitativeColor3, qualitativeColor4, qualitativeColor5, orientationIndex, measureThickness, markerColor, markerValues, targetColor, targetValues, targetWeighting, targetWeightingValues, values2);

				// For dependancy analysis and other debugging tools.
				if (RaiseEvents)
				{
					// Notifies listeners used for dependency analysis and other debugging tools.
					Renderer.FuncRuntime.SignalFunctionCalled(this, arguments);
				}

				// Clears any error left over from argument reads, so optional arguments that
				// failed to parse do not fail the cell.
				arguments.ClearError();
			}
			catch (Exception ex)
			{
				// Unlike the report functions, chart failures are logged at error level and the
				// cell shows #VALUE!.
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
		internal BulletGraph(MicroChartRenderer Renderer, IArgumentMapper ArgMapper, string Name, string Prefix, string defretval)
			: base(Renderer, ArgMapper, Prefix + Name, Volatility.Invariant, ValueType.Text)
		{
			// This text is returned when there is no axis and no warning message.
			DefaultReturnValue = defretval;
		}

		/// <summary>
		/// Construct an instance of this object with the default name
		/// </summary>
		internal BulletGraph(MicroChartRenderer Renderer, IArgumentMapper ArgMapper)
			: this(Renderer, ArgMapper, "BulletGraph", null, "{BulletGraph}")
		{

		}
	}
}
