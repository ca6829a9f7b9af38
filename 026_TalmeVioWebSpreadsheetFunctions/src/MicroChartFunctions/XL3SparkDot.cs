/*
 * Turns a dot-plot in-cell chart formula into renderer calls. It works out a value scale and a
 * reference range when they are not given explicitly. The scale comes from the range at argument
 * 0, and the reference bounds come from the values at slot 7. When the reference-line option is
 * nonzero, AddMicroAxis runs first and produces the cell text, and it may adjust the scale before
 * AddSparkDot uses it. Otherwise the cell shows the error text or DefaultReturnValue.
 */
using System;
using System.Linq;
using SpreadsheetGear;
using SpreadsheetGear.CustomFunctions;
using TalmeVio.Model;
using TalmeVio.Model.InCellChartFormulaArgumentMapper;
using TalmeVio.SpreadsheetFunctions;
using TalmeVio.Web.Extensions;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;

namespace TalmeVio.Web.SpreadsheetFunctions.MicroChartFunctions
{
    internal class XL3SparkDot : MicroChartFunctionBase
    {
        public string DefaultReturnValue { get; private set; }

        protected override void EvaluateImpl(IArguments arguments,
            IValue result)
        {
            try
            {
                if (Renderer.FuncRuntime.MetadataOnly)
                    return;

                // The office and compat arguments are read at positions 1 and 2 directly, while
                // most later options go through MapArg.
                string strOffice = GetArgument(arguments.CurrentFormula, arguments.CurrentFunctionName, 1);
                TryGetArgumentInt(arguments, 2, 1, out var iCompat); var compatMode = iCompat == 1;
                TryGetArgumentLong(arguments, MapArg(3), 10, out var iSize);
                TryGetArgumentInt(arguments, MapArg(4), 0, out var iColorStyle);
                TryGetArgumentInt(arguments, MapArg(5), 0, out var iNoFill);
                TryGetArgumentInt(arguments, MapArg(6), 0, out var iOvertarget);
               
                var ValsOverArgs = GetNullableValuesInArrays(arguments, MapArg(7), compatMode, false);

                TryGetArgumentColorInt(arguments, MapArg(8), -1, out var iColorIfMatch);
                TryGetArgumentColorInt(arguments, MapArg(9), -1, out var iColorIfLessThan);
                TryGetArgumentColorInt(arguments, MapArg(10), -1, out var iColorIfGreaterThan);
                TryGetArgumentColorInt(arguments, MapArg(11), -1, out var iColorRefLine);
                TryGetArgumentColorInt(arguments, MapArg(12), -1, out var iColorPreTarget);
                TryGetArgumentColorInt(arguments, MapArg(13), -1, out var iColorBorder);
                TryGetArgumentColorInt(arguments, MapArg(14), -1, out var iColorBack);
                TryGetArgumentColorInt(arguments, MapArg(15), -1, out var iColorRamp);
                bool HasMinVal = TryGetArgumentDouble(arguments, MapArg(16), 0, out var ValMin);
                bool HasMaxVal = TryGetArgumentDouble(arguments, MapArg(17), 0, out var ValMax);
                bool HasMinRef = TryGetArgumentDouble(arguments, MapArg(18), 0, out var ValMinRef);
                bool HasMaxRef = TryGetArgumentDouble(arguments, MapArg(19), 0, out var ValMaxRef);
                TryGetArgumentInt(arguments, MapArg(20), 0, out var iRefLine);
                bool HasTargetVal = TryGetArgumentDouble(arguments, MapArg(21), 0, out var dTargetVal);
                TryGetArgumentInt(arguments, MapArg(22), 0, out var iAxisStyle);
                TryGetArgumentString(arguments, MapArg(23), "0.0", out var strAxisFormat);

                TryGetArgumentString(arguments, MapArg(24), "", out var strError);

                // The range used for scaling is read from argument 0 directly, separately from
                // ValsOverArgs.
                var RangeArgs = GetNullableValuesInArrays(arguments, 0, compatMode, false);

                // Blank cells count as double.MaxValue for the minimum, so they never win. LINQ
                // Min throws on an empty row, and that exception ends in #NUM!.
                if (!HasMinVal)
                    ValMin = RangeArgs.Min(vals => vals.Min(val => val ?? double.MaxValue));
                if (!HasMaxVal)
                    ValMax = RangeArgs.Max(vals => vals.Max(val => val ?? double.MinValue));

                // A flat scale is widened to 0 to 1; for example, a range holding only 5s gives
                // ValMin 0 and ValMax 1, so the span is never zero.
                if (ValMin == ValMax)
                {
                    ValMin = 0;
                    ValMax = 1;
                }

                // The reference bounds are derived only when not given and when values exist;
                // otherwise they keep the fallback of 0 from the read.
                if (!HasMinRef && ValsOverArgs != null)
                    ValMinRef = ValsOverArgs.Min(vals => vals.Min(val => val ?? double.MaxValue));
                if (!HasMaxRef && ValsOverArgs != null)
                    ValMaxRef = ValsOverArgs.Max(vals => vals.Max(val => val ?? double.MinValue));

                // ValMin and ValMax are passed by ref, so any change AddMicroAxis makes is what
                // AddSparkDot receives below. !HasTargetVal tells the axis call that no target was
                // supplied.
                if (iRefLine != 0)
                    result.Text = Renderer.AddMicroAxis(arguments.CurrentWorksheet,
                        arguments.CurrentColumn,
                        arguments.CurrentRow,
                        ref ValMin,
                        ref ValMax,
                        dTargetVal,
                        iSize,
                        iRefLine,
                        true,
                        !HasTargetVal,
                        iAxisStyle,
                        strAxisFormat,
                        strError);
                else if (strError != "")
                    result.Text = strError;
                else
                    result.Text = DefaultReturnValue;

                // The dot plot is queued after the cell text is chosen, using the possibly
                // adjusted scale and the reference bounds.
                Renderer.AddSparkDot(arguments.CurrentWorksheet,
                    strOffice,
                    compatMode,
                    RangeArgs,
                    iSize,
                    iColorStyle,
                    iNoFill,
                    iOvertarget,
                    ValsOverArgs,
                    iColorIfMatch,
                    iColorIfLessThan,
                    iColorIfGreaterThan,
                    iColorRefLine,
                    iColorPreTarget,
                    iColorBorder,
                    iColorBack,
                    iColorRamp,
                    ValMin,
                    ValMax,
                    ValMinRef,
                    ValMaxRef);

                if (RaiseEvents)
                    Renderer.FuncRuntime.SignalFunctionCalled(this, arguments);
                arguments.ClearError();
            }
            catch (Exception e)
            {
                Logger.Error(e, "Function {Function} errored", Name);
                result.Error = (ValueError) SpreadsheetGear.ValueError.Num;
            }
        }


        /// <summary>
        /// The registered name is Prefix + Name, and a null prefix adds nothing; this constructor
        /// is the only way to build the class.
        /// </summary>
        internal XL3SparkDot(MicroChartRenderer Renderer,
            IArgumentMapper ArgMapper,
            string Name,
            string Prefix,
            string defretval) : base(Renderer, ArgMapper, Prefix + Name, Volatility.NonVolatile, ValueType.Text)
        {
            DefaultReturnValue = defretval;
        }
    }
}
