/*
 * Evaluates a column microchart spreadsheet function. It reads colors, spacing, a normal band and
 * two warning band levels, fills in missing warning bands from the data, and registers the chart
 * with the shared renderer. Unlike the bar version it calls the renderer before choosing the cell
 * text, and that text is always either the warning message or the default text. Any exception is
 * logged and turns the cell into a #VALUE! error.
 */
using System;
using SpreadsheetGear.CustomFunctions;
using Serilog;
using TalmeVio.Model.InCellChartFormulaArgumentMapper;
using TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;

namespace TalmeVio.Web.SpreadsheetFunctions.MicroChartFunctions
{
	/// <summary>
	/// This function construct a microchart from a set of values
	/// </summary>
	internal class CMicroColumns : MicroChartFunctionBase
	{
		/// <summary>
		/// Text placed in the cell when no warning message is given; it is set once by the
		/// constructor.
		/// </summary>
		public string DefaultReturnValue { get; private set; }

		protected override void EvaluateImpl(IArguments arguments, IValue result)
		{
			try
			{
				if (Renderer.FuncRuntime.MetadataOnly)
				{
					return;
				}

				string strFormula = GetArgument(arguments.CurrentFormula, arguments.CurrentFunctionName, MapArg(2));

				// Check the arguments given
				int byRowInt;
				TryGetArgumentInt(arguments, MapArg(1), 1, out byRowInt);
				bool byRow = byRowInt == 1;

				int columnColor;
				TryGetArgumentColorInt(arguments, MapArg(3), -1, out columnColor);

				int columnOverlay1Color;
				TryGetArgumentColorInt(arguments, MapArg(4), -1, out columnOverlay1Color);

				int columnOverlay2Color;
				TryGetArgumentColorInt(arguments, MapArg(5), -1, out columnOverlay2Color);

				int columnStrokeColor;
				TryGetArgumentColorInt(arguments, MapArg(6), -1, out columnStrokeColor);

				int columnSpace;
				TryGetArgumentInt(arguments, MapArg(7), -1, out columnSpace);

				int backgroundColor;
				TryGetArgumentColorInt(arguments, MapArg(8), -1, out backgroundColor);

				int normalBandColor;
				TryGetArgumentColorInt(arguments, MapArg(9), -1, out normalBandColor);

				int warningBandColor;
				TryGetArgumentColorInt(arguments, MapArg(10), -1, out warningBandColor);

				int dangerBandColor;
				TryGetArgumentColorInt(arguments, MapArg(11), -1, out dangerBandColor);

				int frameColor;
				TryGetArgumentColorInt(arguments, MapArg(12), -1, out frameColor);

				// The first overlay falls back to the column color when it stays at its -1
				// fallback; the second overlay has no such rule.
				if (columnOverlay1Color == -1)
				{
					columnOverlay1Color = columnColor;
				}

				int columnOutlineThickness;
				TryGetArgumentInt(arguments, MapArg(18), 1, out columnOutlineThickness);

				// The returned flag sets normalBandDirection below: true gives 0 and false gives
				// 1.
				TryGetArgumentNormalBand(arguments, MapArg(13), out bool useMaxValue, out double[] bandDivPoint);

				Nullable<double>[][] warningBand1 = GetNullableValuesInArrays(arguments, MapArg(14), byRow, false);
				Nullable<double>[][] warningBand2 = GetNullableValuesInArrays(arguments, MapArg(15), byRow, false);

				// A band counts as present only when the first cell of its first row holds a
				// value; later cells are not checked here.
				bool warningBand1Present = warningBand1 != null && warningBand1.Length > 0 && warningBand1[0].Length > 0 && warningBand1[0][0].HasValue;
				bool warningBand2Present = warningBand2 != null && warningBand2.Length > 0 && warningBand2[0].Length > 0 && warningBand2[0][0].HasValue;

				string warningMessage;
				TryGetArgumentString(arguments, MapArg(16), "", out warningMessage);

				int axisType;
				TryGetArgumentInt(arguments, MapArg(17), 1, out axisType);

				// Obtain the argument values

				int normalBandDirection = useMaxValue ? 0 : 1;

				double minval = double.MaxValue;
				double maxval = double.MinValue;

				// The values are read from position 0 directly rather than through MapArg.
				Nullable<double>[][] values = GetNullableValuesInArrays(arguments, 0, byRow, true);

				// Missing warning bands are worked out only when axisType is 1, the fallback for
				// that argument; for other axis types absent bands stay absent.
				if (axisType == 1 && (!warningBand1Present || !warningBand2Present))
				{
					// Work out the range of values for warning bands
					for (int i = 0; i < values.Length; i++)
					{
						// Every row is walked using the first row's length, so the rows are
						// expected to be equally long.
						for (int j = 0; j < values[0].Length; j++)
						{
							Nullable<double> value = values[i][j];

							if (value.HasValue)
							{
								if (minval > value.Value)
								{
									minval = value.Value;
								}

								if (maxval < value.Value)
								{
									maxval = value.Value;
								}
							}
						}
					}

					// If we have values, ensure we have warning bands
					if (!warningBand1Present)
					{
						// The lower band is set at the smallest value and the upper band at the
						// largest, so for 4, an empty cell and 9 they become 4 and 9. With no
						// values at all they stay at double.MaxValue and double.MinValue.
						warningBand1 = CreateNullableDoubleArray(minval);
						warningBand1Present = true;
					}

					if (!warningBand2Present)
					{
						warningBand2 = CreateNullableDoubleArray(maxval);
						warningBand2Present = true;
					}
				}

				// The chart is registered before the cell text is set, so a renderer failure
				// leaves the text unset and ends in the catch below.
				m_renderer.AddMicroColumns(arguments.CurrentWorksheet, strFormula, byRow, values, columnColor, columnOverlay1Color, columnOverlay2Color,
					columnStrokeColor, columnSpace, backgroundColor, normalBandColor, warningBandColor, dangerBandColor, frameColor, normalBandDirection, bandDivPoint, warningBand1Present, warningBand1, warningBand2Present, warningBand2, columnOutlineThickness);

				if (warningMessage != "")
				{
					result.Text = warningMessage;
				}
				else
				{ //if they didn't supply a problem text
					result.Text = DefaultReturnValue;
				}

				if (RaiseEvents)
				{
					Renderer.FuncRuntime.SignalFunctionCalled(this, arguments);
				}

				arguments.ClearError();
			}
			catch (Exception ex)
			{
				// Any failure is logged with the function name and shown as #VALUE! in the cell.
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
		internal CMicroColumns(MicroChartRenderer Renderer, IArgumentMapper ArgMapper, string Name, string Prefix, string defretval)
			: base(Renderer, ArgMapper, Prefix + Name, Volatility.Invariant, ValueType.Text)
		{
			DefaultReturnValue = defretval;
		}

		/// <summary>
		/// Construct an instance of this object with the default name
		/// </summary>
		internal CMicroColumns(MicroChartRenderer Renderer, IArgumentMapper ArgMapper)
			: this(Renderer, ArgMapper, "CMicroColumns", null, "{CMicroColumns}")
		{

		}

	}
}
