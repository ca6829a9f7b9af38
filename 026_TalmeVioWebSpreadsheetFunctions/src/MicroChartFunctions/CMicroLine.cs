/*
 * Turns a line (sparkline) in-cell chart formula into one AddSparkLine call on the shared
 * MicroChartRenderer. Several groups of options are read only when a gating argument succeeds:
 * band limits depend on the color at slot 13, and reference-line values depend on slot 16. The
 * overflow flag fills in missing max/min bounds from the data, and a text argument can switch on
 * quarter or fill band shading. Results and failures follow the same pattern as the sibling
 * functions: placeholder or error text, or #NUM! after logging.
 */
using System;
using SpreadsheetGear;
using SpreadsheetGear.CustomFunctions;
using TalmeVio.Extensions;
using TalmeVio.Model.InCellChartFormulaArgumentMapper;
using TalmeVio.SpreadsheetFunctions;
using TalmeVio.Web.Extensions;

namespace TalmeVio.Web.SpreadsheetFunctions.MicroChartFunctions
{
  internal class CMicroLine : MicroChartFunctionBase
  {
    public string DefaultReturnValue { get; private set; }

    protected override void EvaluateImpl(IArguments arguments,
                                         IValue result)
    {
      try
      {
        if (Renderer.FuncRuntime.MetadataOnly)
          return;

        var strOffice = GetArgument(arguments.CurrentFormula, arguments.CurrentFunctionName, MapArg(2));
        TryGetArgumentInt(arguments, MapArg(1), 1, out var iCompat);
        // With the fallback of 1, compatibility mode is on by default; only another integer in
        // slot 1 turns it off.
        var compatMode = iCompat == 1;

        // Format options
        TryGetArgumentColorInt(arguments, MapArg(3), -1, out var iFontColor);
        TryGetArgumentColorInt(arguments, MapArg(4), -1, out var iBackColor);
        TryGetArgumentColorInt(arguments, MapArg(5), -1, out var iLineColor);
        TryGetArgumentInt(arguments, MapArg(6), -1, out var iBandColor);
        TryGetArgumentInt(arguments, MapArg(7), 1, out var iLineType);
        TryGetArgumentInt(arguments, MapArg(8), 1, out var iLineWidth);
        TryGetArgumentColorInt(arguments, MapArg(9), -1, out var iColorIfMatch);
        TryGetArgumentColorInt(arguments, MapArg(10), -1, out var iColorIfLessThan);
        TryGetArgumentColorInt(arguments, MapArg(11), -1, out var iColorIfGreaterThan);
        TryGetArgumentColorInt(arguments, MapArg(12), -1, out var iColorRefLine);
        // The boolean return of the color read, not the color value, decides below whether the
        // upper and lower band arrays are read at all.
        bool BandColorOverride = TryGetArgumentColorInt(arguments, MapArg(13), -1, out var iColorRef);
        // Likewise, success reading slot 16 gates the reference-line values and the choice between
        // a fixed and an average reference line.
        bool ReferenceLineWidthOveride = TryGetArgumentColorInt(arguments, MapArg(16), -1, out var iColorRefLineWidth);
        TryGetArgumentColorInt(arguments, MapArg(24), -1, out var iColorStartEnd);

        var ColorIfMaxOverArgs = GetNullableValuesInArrays(arguments, MapArg(18), compatMode, false);
        var ColorIfMinOverArgs = GetNullableValuesInArrays(arguments, MapArg(19), compatMode, false);

        // A custom bound counts as set only when the first cell of the first row is non-null. An
        // empty or all-blank leading cell leaves it false.
        var UseCustomMaxVal = ColorIfMaxOverArgs != null && ColorIfMaxOverArgs.Length > 0 && ColorIfMaxOverArgs[0].Length > 0 && ColorIfMaxOverArgs[0][0] != null;
        var UseCustomMinVal = ColorIfMinOverArgs != null && ColorIfMinOverArgs.Length > 0 && ColorIfMinOverArgs[0].Length > 0 && ColorIfMinOverArgs[0][0] != null;

        TryGetArgumentColorInt(arguments, MapArg(20), -1, out var iColorIfMax);
        TryGetArgumentInt(arguments, MapArg(21), 1, out var iIfMissingval);
        TryGetArgumentString(arguments, MapArg(22), "", out var strError);
        TryGetArgumentInt(arguments, MapArg(23), 0, out var iOverflow);

        // Start Band parmeters
        bool UseMeanUpper = false, UseMeanLower = false;
        double[][] BandUpperOverArgs = null, BandLowerOverArgs = null;

        // Without a band color override, both band arrays stay null and the mean flags stay false
        // when they reach the renderer.
        if (BandColorOverride)
        {
          TryGetArgumentNormalBandArray(arguments, MapArg(14), out UseMeanUpper, out BandUpperOverArgs);
          TryGetArgumentNormalBandArray(arguments, MapArg(15), out UseMeanLower, out BandLowerOverArgs);
        }
        // End Band parmeters

        bool UseReferenceMean = false;
        double[][] ReferenceLineOverArgs = null;
        if (ReferenceLineWidthOveride)
        {
          // The reference-line argument is read as numbers first, and then checked for text that
          // asks for the average.
          ReferenceLineOverArgs = GetValuesInArrays(arguments, MapArg(17), compatMode, true);

          if (arguments[MapArg(17)].IsText)
          {
            if (TryGetArgumentString(arguments, MapArg(17), "", out var strRefLine))
            {
              // The comparison goes through ToUpper, so "@avg", "@AVG" and "average" all select
              // the average reference line.
              if (strRefLine.ToUpper() == "@AVG" || strRefLine.ToUpper() == "AVERAGE")
                UseReferenceMean = true;
            }
          }
        }

        // The reference type is Average only when slot 16 was read and the slot 17 text requested
        // the mean; in every other case it stays Fixed.
        TalmeVio.Model.InCellRefLineType ReferenceType = TalmeVio.Model.InCellRefLineType.Fixed;
        if (ReferenceLineWidthOveride)
          if (UseReferenceMean)
            ReferenceType = TalmeVio.Model.InCellRefLineType.Average;

        var ValsArgs = GetNullableValuesInArrays(arguments, MapArg(0), compatMode, true);
        // With overflow mode 1, any bound not supplied explicitly is taken from the data, so both
        // bounds are always set before rendering.
        if (iOverflow == 1)
        {
          if (!UseCustomMaxVal || !UseCustomMinVal)
          {
            double TMax = double.MinValue;
            double TMin = double.MaxValue;

            // The column count comes from the first row, so every row is expected to be at least
            // as long as row 0.
            for (int row = 0; row < ValsArgs.Length; row++)
              for (int col = 0; col < ValsArgs[0].Length; col++)
                if (ValsArgs[row][col] != null)
                {
                  // The ?? fallbacks never apply, because null cells are skipped by the check
                  // above. For example, values 3, null and 7 end with TMax 7 and TMin 3. If every
                  // cell is null, TMax stays double.MinValue and TMin stays double.MaxValue.
                  TMax = TMax < (ValsArgs[row][col] ?? TMax) ? ValsArgs[row][col].Value : TMax;
                  TMin = TMin > (ValsArgs[row][col] ?? TMin) ? ValsArgs[row][col].Value : TMin;
                }

            if (!UseCustomMaxVal)
            {
              // The computed extreme is wrapped in the nullable array shape, and the flag is set
              // so the renderer treats it like a user-supplied bound.
              ColorIfMaxOverArgs = CreateNullableDoubleArray(TMax);
              UseCustomMaxVal = true;
            }
            if (!UseCustomMinVal)
            {
              ColorIfMinOverArgs = CreateNullableDoubleArray(TMin);
              UseCustomMinVal = true;
            }
          }
        }

        var Qr_Type = TalmeVio.Model.InCellBandType.None;
        double?[][] Qr_Vals = null;
        int[] Qr_Colors = null;
        double[][] Qr_Upper = null;
        // The band type text is read from argument 18 directly, without MapArg. It is lowercased
        // before comparing, so "BandFill" also matches.
        if (TryGetArgumentString(arguments, 18, "", out var strBandType))
        {
          strBandType = strBandType.ToLower();
          if (strBandType.StartsWith("band"))
          {
            // Any text that starts with "band" enables shading. Exactly "bandfill" chooses Fill,
            // and anything else, such as "bandq", chooses QuarterShading.
            Qr_Type = strBandType == "bandfill" ? TalmeVio.Model.InCellBandType.Fill : TalmeVio.Model.InCellBandType.QuarterShading;

            Qr_Vals = GetNullableValuesInArrays(arguments, 25, compatMode, true);
            // A single-cell values argument is treated as absent and sent as null.
            if (Qr_Vals.Length == 1 && Qr_Vals[0].Length == 1)
              Qr_Vals = null;

            int Qr_BackColorQ1, Qr_BackColorQ2, Qr_BackColorQ3, Qr_BackColorQ4;
            TryGetArgumentColorInt(arguments, 26, -1, out Qr_BackColorQ1);
            TryGetArgumentColorInt(arguments, 27, -1, out Qr_BackColorQ2);
            TryGetArgumentColorInt(arguments, 28, -1, out Qr_BackColorQ3);
            TryGetArgumentColorInt(arguments, 29, -1, out Qr_BackColorQ4);

            // The four quarter colors are packed in the order Q1, Q2, Q4, Q3.
            Qr_Colors = new int[] { Qr_BackColorQ1, Qr_BackColorQ2, Qr_BackColorQ4, Qr_BackColorQ3 };
            // The ranges fall back to the breakpoints 0, 25, 50, 75 and 100 when the argument
            // gives none.
            Qr_Upper = GetQualititiveRanges(arguments, 30, compatMode, new double[] { 0, 25, 50, 75, 100 });
          }
        }

        Renderer.AddSparkLine(arguments.CurrentWorksheet,
                              strOffice,
                              compatMode,
                              ValsArgs,
                              iFontColor,
                              iBackColor,
                              iLineColor,
                              iBandColor,
                              (TalmeVio.Model.InCellLineType)iLineType,
                              iLineWidth,
                              iColorIfMatch,
                              iColorIfLessThan,
                              iColorIfGreaterThan,
                              iColorRefLine,
                              iColorRef,
                              UseMeanUpper,
                              BandUpperOverArgs,
                              UseMeanLower,
                              BandLowerOverArgs,
                              0,
                              iColorRefLineWidth,
                              ReferenceType,
                              ReferenceLineOverArgs,
                              UseCustomMaxVal,
                              ColorIfMaxOverArgs,
                              UseCustomMinVal,
                              ColorIfMinOverArgs,
                              (TalmeVio.Model.InCellMissingValueType)iIfMissingval,
                              iColorIfMax,
                              iColorStartEnd,
                              Qr_Type,
                              Qr_Vals,
                              Qr_Colors,
                              Qr_Upper);

        // Empty text, which is the fallback, means no error, so the cell shows DefaultReturnValue;
        // any other text is shown as the error.
        if (strError != "")
          result.Text = strError;
        else
          result.Text = DefaultReturnValue;

        if (RaiseEvents)
          Renderer.FuncRuntime.SignalFunctionCalled(this, arguments);
        arguments.ClearError();
      }
      catch (Exception e)
      {
        Logger.Error(e, "Function {Function} errored", Name);
        result.Error = (ValueError)SpreadsheetGear.ValueError.Num;
      }
    }


      /// <summary>
      /// The registered name is Prefix + Name, and a null prefix adds nothing.
      /// </summary>
      internal CMicroLine(MicroChartRenderer Renderer,
                        IArgumentMapper ArgMapper,
                        string Name,
                        string Prefix,
                        string defretval) : base(Renderer, ArgMapper, Prefix + Name, Volatility.NonVolatile, SpreadsheetGear.CustomFunctions.ValueType.Text)
    {
      DefaultReturnValue = defretval;
    }

    /// <summary>
    /// Registers as "CMicroLine", with "{CMicroLine}" as the cell text.
    /// </summary>
    internal CMicroLine(MicroChartRenderer Renderer, IArgumentMapper ArgMapper) : this(Renderer, ArgMapper, "CMicroLine", null, "{CMicroLine}") { }
  }
}
