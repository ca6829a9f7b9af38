/*
 * Draws an in-cell waterfall chart as a SpreadsheetGear custom function. EvaluateImpl reads its
 * positional arguments by index, each optional one with a default, and turns the values and point
 * types into a table through BusinessChartHelper. It then works out the value range, writes the
 * cell text and passes the drawing to the shared MicroChartRenderer. The axis call can change the
 * range before the waterfall is added, so the two renderer calls must stay in that order. Errors
 * are logged and shown as #VALUE!.
 */
using System;
using SpreadsheetGear.CustomFunctions;
using SpreadsheetGear;
using TalmeVio.Model.InCellChartFormulaArgumentMapper;
using TalmeVio.Model;
using TalmeVio.View.Charting;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;


namespace TalmeVio.Web.SpreadsheetFunctions.MicroChartFunctions
{
    /// <summary>
    /// Implements XL3SparkWaterfall function
    /// </summary>
    internal class XL3SparkWaterfall : MicroChartFunctionBase
    {
        #region Public Properties

        /// <summary>
        /// Text shown in the cell when neither an axis nor LowestFormat supplies one.
        /// </summary>
        public string DefaultReturnValue { get; private set; }
        #endregion

        /// <summary>
        /// Creates an instance of XL3SparkWaterfall Function
        /// </summary>
        /// <param name="Renderer">MicroChartRender to use</param>
        /// <param name="ArgMapper">Argument Mapper</param>
        /// <param name="Prefix">Prefix for function name (; identifier)</param>
        /// <param name="Name">Name of the Function</param>
        /// <param name="defretval">What is the default return response for this function instance</param>
        internal XL3SparkWaterfall(MicroChartRenderer Renderer, IArgumentMapper ArgMapper, string Name, string Prefix, string defretval) :
            base(Renderer, ArgMapper, Prefix + Name, Volatility.NonVolatile, ValueType.Text)
        {
            DefaultReturnValue = defretval;
        }

        protected override void EvaluateImpl(IArguments arguments, IValue result)
        {
            try
            {
                // Metadata-only mode returns before anything is read or drawn, leaving result
                // unwritten.
                if (Renderer.FuncRuntime.MetadataOnly)
                {
                    return;
                }

                int colArg = 1;

                // Argument 1 is taken as its source text from the formula rather than as an
                // evaluated value, and goes to the renderer as driving.
                string driving = GetArgument(arguments.CurrentFormula, arguments.CurrentFunctionName, colArg);

                int Orientation;
                // Orientation defaults to 1; only the value 1 sets orientColumns, which the value,
                // type and highlight readers receive.
                TryGetArgumentInt(arguments, 2, 1, out Orientation);
                bool orientColumns = Orientation == 1;

                double?[] Values = GetNullableValues(arguments, 0, orientColumns);
                string[] Types = GetStringValues(arguments, 3, orientColumns);

                double OffsetValue;
                TryGetArgumentDouble(arguments, 4, 10, out OffsetValue);

                int OffsetColor;
                TryGetArgumentColorInt(arguments, 5, 1, out OffsetColor);
                int PositiveColor;
                TryGetArgumentColorInt(arguments, 6, 1, out PositiveColor);
                int NegativeColor;
                TryGetArgumentColorInt(arguments, 7, 3, out NegativeColor);
                int TopBottomColor;
                TryGetArgumentColorInt(arguments, 8, 3, out TopBottomColor);

                double MinValue;
                // The defaults double.MinValue and double.MaxValue are checked below; an end still
                // at its default is taken from the data.
                TryGetArgumentDouble(arguments, 9, double.MinValue, out MinValue);
                double MaxValue;
                TryGetArgumentDouble(arguments, 10, double.MaxValue, out MaxValue);

                int DataLabel;
                TryGetArgumentInt(arguments, 11, 0, out DataLabel);
                string DataLabelFont;
                TryGetArgumentString(arguments, 12, "Arial", out DataLabelFont);
                float DataLabelFontSize;
                TryGetArgumentFloat(arguments, 13, 10, out DataLabelFontSize);
                string DataLabelFormat;
                TryGetArgumentString(arguments, 14, "0.00", out DataLabelFormat);

                // Argument 15 is not read.
                int TextColor;
                TryGetArgumentColorInt(arguments, 16, 1, out TextColor);
                int AxisMode;
                TryGetArgumentInt(arguments, 17, 0, out AxisMode);
                int AxisLineColor;
                // hasAxisColor records whether argument 18 yielded a value; its negation is passed
                // to AddMicroAxis.
                bool hasAxisColor = TryGetArgumentInt(arguments, 18, 0, out AxisLineColor);

                int AxisLineWidth;
                TryGetArgumentInt(arguments, 19, 0, out AxisLineWidth);
                string LowestText;
                TryGetArgumentString(arguments, 20, "0.0", out LowestText);
                string LowestFormat;
                TryGetArgumentString(arguments, 21, "", out LowestFormat);

                bool[] Highlights;
                TryGetNullableBools(arguments, 22, orientColumns, out Highlights);

                int AxisDataLabelLocation;
                TryGetArgumentInt(arguments, 23, 1, out AxisDataLabelLocation);


                string BlankSetting = null;
                // Blank handling and the alias row default to null and go to the helper as given.
                TryGetArgumentString(arguments, 24, null, out BlankSetting);

                string AliasRow = null;
                TryGetArgumentString(arguments, 25, null, out AliasRow);


                (var Table, var PointTypes) = BusinessChartHelper.GetWaterfallValuesAndTypes(Values, Types, BlankSetting, AliasRow);

                // E.g. with only MaxValue given as 100, MinValue comes from GetWaterfallMinMax
                // while MaxValue stays 100.
                if (MinValue == double.MinValue || MaxValue == double.MaxValue)
                {
                    MinMax limits = BusinessChartHelper.GetWaterfallMinMax(Table);
                    if (MinValue == double.MinValue)
                        MinValue = limits.Min;
                    if (MaxValue == double.MaxValue)
                        MaxValue = limits.Max;
                }

                // Equal limits would leave a zero-width range, so 0 to 1 is used instead; e.g.
                // computed min and max both 0 become 0 and 1.
                if (MinValue == MaxValue)
                {
                    // Chances are null data
                    MinValue = 0;
                    MaxValue = 1;
                }


                if (AxisMode != 0)
                {
                    // MinValue and MaxValue are passed by ref, so the axis call may change the
                    // range AddSparkWaterfall then uses; the text it returns becomes the cell's
                    // text.
                    result.Text = Renderer.AddMicroAxis(arguments.CurrentWorksheet, arguments.CurrentColumn, arguments.CurrentRow, ref MinValue, ref MaxValue, AxisLineColor, OffsetValue, AxisMode, true, !hasAxisColor, AxisLineWidth, LowestText, LowestFormat);
                }
                else if (LowestFormat != "")
                {
                    result.Text = LowestFormat;
                }
                else
                {
                    result.Text = DefaultReturnValue;
                }

                // DataLabel and AxisDataLabelLocation are cast straight into the renderer's label
                // and axis-location enums.
                Renderer.AddSparkWaterfall(arguments.CurrentWorksheet, driving, orientColumns, Table, PointTypes, OffsetColor, PositiveColor, NegativeColor, TopBottomColor, (float)OffsetValue, MinValue, MaxValue, (InCellBarLabelType)DataLabel, TextColor, DataLabelFormat, DataLabelFont, DataLabelFontSize, Highlights, (InCellInLineAxisType)AxisDataLabelLocation);

                // Signal the function runtime that we have been called with a new function
                if (RaiseEvents)
                    Renderer.FuncRuntime.SignalFunctionCalled(this, arguments);

                // Reached only on the success path, after both renderer calls.
                arguments.ClearError();
            }
            catch(Exception ex)
            {
                Logger.Error(ex, "Function {Function} errored", Name);
                // Unlike the cube functions, failures here show #VALUE! and are logged at error
                // level.
                result.Error = SpreadsheetGear.ValueError.Value;
            }
        }
    }
}
