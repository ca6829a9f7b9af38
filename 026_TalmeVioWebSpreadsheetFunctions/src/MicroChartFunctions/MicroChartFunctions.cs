using System;
using SpreadsheetGear;
using SpreadsheetGear.CustomFunctions;
using System.Linq;
using TalmeVio.Model;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;
using IArgumentMapper = TalmeVio.Model.InCellChartFormulaArgumentMapper.IArgumentMapper;

namespace TalmeVio.Web.SpreadsheetFunctions.MicroChartFunctions
{
  /// <span class="code-SummaryComment"><summary></span>
  /// Microcolumns in a cell
  /// <span class="code-SummaryComment"></summary></span>
  internal class MicroColumns : MicroChartFunctionBase
  {
    /// <span class="code-SummaryComment"><summary></span>
    /// Additional evaluation code
    /// <span class="code-SummaryComment"></summary></span>
    /// <span class="code-SummaryComment"><param name="arguments"></span>Arguments<span class="code-SummaryComment"></param></span>
    /// <span class="code-SummaryComment"><param name="result"></span>Result<span class="code-SummaryComment"></param></span>
    protected override void EvaluateImpl(IArguments arguments, IValue result)
    {
      try
      {
        // Disable evaluation if in metadata mode.
        if (Renderer.FuncRuntime.MetadataOnly)
        {
          return;
        }

        var vals = GetNullableValuesInArrays(arguments, MapArg(0), true, true);
        bool missingZero, showKeys;
        double pieSize;
        double penWidth;
        // The return values of these reads, which say whether the argument was supplied, are what
        // get passed as missingZero and showKeys. The numbers read themselves go to pieSize and
        // penWidth.
        missingZero = TryGetArgumentDouble(arguments, MapArg(1), 0.0, out pieSize);
        showKeys = TryGetArgumentDouble(arguments, MapArg(2), 0.0, out penWidth);

        string resultText = m_renderer.AddMicroColumns(arguments.CurrentWorksheet, arguments.CurrentColumn, arguments.CurrentRow,
                                            vals[0],
                                            missingZero, pieSize, showKeys, penWidth, 1);

        result.Text = resultText;

        if (RaiseEvents)
        {
          // Raise event.
          Renderer.FuncRuntime.SignalFunctionCalled(this, arguments);
        }

        // Clear any error in case of multithreading calculation.
        arguments.ClearError();
      }
      catch (Exception exc)
      {
        // Critical errors means set error.
        Logger.Error(exc, "Function {Function} errored", Name);
        result.Error = ValueError.Ref;
      }
    }

    /// <span class="code-SummaryComment"><summary></span>
    /// General Constructor
    /// <span class="code-SummaryComment"></summary></span>
    /// <span class="code-SummaryComment"><param name="Renderer"></span>Renderer owning the function<span class="code-SummaryComment"></param></span>
    /// <span class="code-SummaryComment"><param name="ArgMapper"></span>Function argument mapper<span class="code-SummaryComment"></param></span>
    /// <span class="code-SummaryComment"><param name="Name"></span>Name<span class="code-SummaryComment"></param></span>
    /// <span class="code-SummaryComment"><param name="Prefix"></span>Prefix for function name<span class="code-SummaryComment"></param></span>
    internal MicroColumns(MicroChartRenderer Renderer, IArgumentMapper ArgMapper, string Name, string Prefix) :
                            base(Renderer, ArgMapper, Prefix + Name, Volatility.Invariant, ValueType.Text)
    {
    }

    /// <span class="code-SummaryComment"><summary></span>
    /// Constructor
    /// <span class="code-SummaryComment"></summary></span>
    /// <span class="code-SummaryComment"><param name="Renderer"></span>Renderer owning the function<span class="code-SummaryComment"></param></span>
    /// <span class="code-SummaryComment"><param name="ArgMapper"></span>Function argument mapper<span class="code-SummaryComment"></param></span>
    internal MicroColumns(MicroChartRenderer Renderer, IArgumentMapper ArgMapper) : this(Renderer, ArgMapper, "MicroColumns", null)
    {
    }
  }

  /// <span class="code-SummaryComment"><summary></span>
  /// Line charts in a cell
  /// <span class="code-SummaryComment"></summary></span>
  internal class MicroLine : MicroChartFunctionBase
  {
    /// <span class="code-SummaryComment"><summary></span>
    /// Additional evaluation code
    /// <span class="code-SummaryComment"></summary></span>
    /// <span class="code-SummaryComment"><param name="arguments"></span>Arguments<span class="code-SummaryComment"></param></span>
    /// <span class="code-SummaryComment"><param name="result"></span>Result<span class="code-SummaryComment"></param></span>
    protected override void EvaluateImpl(IArguments arguments, IValue result)
    {
      try
      {
        // Disable evaluation if in metadata mode.
        if (Renderer.FuncRuntime.MetadataOnly)
        {
          return;
        }

        var vals = GetNullableValuesInArrays(arguments, MapArg(0), true, true);
        //Line type
        int type = 1;
        TryGetArgumentInt(arguments, MapArg(1), 1, out type);
        //Marker type
        int markerType = 1;
        TryGetArgumentInt(arguments, MapArg(2), 1, out markerType);

        double max;
        double min;
        //Maximum value
        bool maxshow = TryGetArgumentDouble(arguments, MapArg(3), 0.0, out max);
        bool minshow = TryGetArgumentDouble(arguments, MapArg(4), 0.0, out min);
        int lineWidthPercent = 1;
        TryGetArgumentInt(arguments, MapArg(5), 1, out lineWidthPercent);

        string resultText = m_renderer.AddSparkLine(arguments.CurrentWorksheet, arguments.CurrentColumn, arguments.CurrentRow,
                                          vals[0],
                                          type, markerType, maxshow, max, minshow, min, lineWidthPercent);

        result.Text = resultText;

        if (RaiseEvents)
        {
          // Raise event.
          Renderer.FuncRuntime.SignalFunctionCalled(this, arguments);
        }

        // Clear any error in case of multithreading calculation.
        arguments.ClearError();
      }
      catch (Exception exc)
      {
        // Critical errors means set error.
        Logger.Error(exc, "Function {Function} errored", Name);
        result.Error = ValueError.Ref;
      }
    }

    /// <span class="code-SummaryComment"><summary></span>
    /// General Constructor
    /// <span class="code-SummaryComment"></summary></span>
    /// <span class="code-SummaryComment"><param name="Renderer"></span>Renderer owning the function<span class="code-SummaryComment"></param></span>
    /// <span class="code-SummaryComment"><param name="ArgMapper"></span>Function argument mapper<span class="code-SummaryComment"></param></span>
    /// <span class="code-SummaryComment"><param name="Name"></span>Name<span class="code-SummaryComment"></param></span>
    /// <span class="code-SummaryComment"><param name="Prefix"></span>Prefix for function name<span class="code-SummaryComment"></param></span>
    internal MicroLine(MicroChartRenderer Renderer, IArgumentMapper ArgMapper, string Name, string Prefix) :
                            base(Renderer, ArgMapper, Prefix + Name, Volatility.Invariant, ValueType.Text)
    {
    }

    /// <span class="code-SummaryComment"><summary></span>
    /// Constructor
    /// <span class="code-SummaryComment"></summary></span>
    /// <span class="code-SummaryComment"><param name="Renderer"></span>Renderer owning the function<span class="code-SummaryComment"></param></span>
    /// <span class="code-SummaryComment"><param name="ArgMapper"></span>Function argument mapper<span class="code-SummaryComment"></param></span>
    internal MicroLine(MicroChartRenderer Renderer, IArgumentMapper ArgMapper) : this(Renderer, ArgMapper, "MicroLine", null)
    {
    }
  }

  /// <span class="code-SummaryComment"><summary></span>
  /// Pie charts in a cell
  /// <span class="code-SummaryComment"></summary></span>
  internal class MicroPie : MicroChartFunctionBase
  {
    /// <span class="code-SummaryComment"><summary></span>
    /// Additional evaluation code
    /// <span class="code-SummaryComment"></summary></span>
    /// <span class="code-SummaryComment"><param name="arguments"></span>Arguments<span class="code-SummaryComment"></param></span>
    /// <span class="code-SummaryComment"><param name="result"></span>Result<span class="code-SummaryComment"></param></span>
    protected override void EvaluateImpl(IArguments arguments, IValue result)
    {
      try
      {
        // Disable evaluation if in metadata mode.
        if (Renderer.FuncRuntime.MetadataOnly)
        {
          return;
        }

        var vals = GetValuesInArrays(arguments, MapArg(0), true, true);

        // Only the first value of the first array is drawn. An empty argument would throw here,
        // and the catch turns that into a #REF! error.
        string resultText = m_renderer.AddMicroPie(arguments.CurrentWorksheet, arguments.CurrentColumn, arguments.CurrentRow, vals[0][0]);

        result.Text = resultText;

        if (RaiseEvents)
        {
          // Raise event.
          Renderer.FuncRuntime.SignalFunctionCalled(this, arguments);
        }

        // Clear any error in case of multithreading calculation.
        arguments.ClearError();
      }
      catch (Exception exc)
      {
        // Critical errors means set error.
        Logger.Error(exc, "Function {Function} errored", Name);
        result.Error = ValueError.Ref;
      }
    }

    /// <span class="code-SummaryComment"><summary></span>
    /// Constructor
    /// <span class="code-SummaryComment"></summary></span>
    /// <span class="code-SummaryComment"><param name="Renderer"></span>Renderer owning the function<span class="code-SummaryComment"></param></span>
    /// <span class="code-SummaryComment"><param name="ArgMapper"></span>Function argument mapper<span class="code-SummaryComment"></param></span>
    internal MicroPie(MicroChartRenderer Renderer, IArgumentMapper ArgMapper) : 
      base(Renderer, ArgMapper, "MicroPie", Volatility.Invariant, ValueType.Text)
    {
    }
  }

  /// <span class="code-SummaryComment"><summary></span>
  /// Win loss charts in a cell
  /// <span class="code-SummaryComment"></summary></span>
  internal class MicroWinLose : MicroChartFunctionBase
  {
    /// <span class="code-SummaryComment"><summary></span>
    /// Additional evaluation code
    /// <span class="code-SummaryComment"></summary></span>
    /// <span class="code-SummaryComment"><param name="arguments"></span>Arguments<span class="code-SummaryComment"></param></span>
    /// <span class="code-SummaryComment"><param name="result"></span>Result<span class="code-SummaryComment"></param></span>
    protected override void EvaluateImpl(IArguments arguments, IValue result)
    {
      try
      {
        // Disable evaluation if in metadata mode.
        if (Renderer.FuncRuntime.MetadataOnly)
        {
          return;
        }

        var vals = GetValuesInArrays(arguments, MapArg(0), true, true);

        string resultText = m_renderer.AddMicroWinLose(arguments.CurrentWorksheet, arguments.CurrentColumn, arguments.CurrentRow, vals[0]);

        result.Text = resultText;

        if (RaiseEvents)
        {
          // Raise event.
          Renderer.FuncRuntime.SignalFunctionCalled(this, arguments);
        }

        // Clear any error in case of multithreading calculation.
        arguments.ClearError();
      }
      catch (Exception exc)
      {
        // Critical errors means set error.
        Logger.Error(exc, "Function {Function} errored", Name);
        result.Error = ValueError.Ref;
      }
    }

    /// <span class="code-SummaryComment"><summary></span>
    /// General Constructor
    /// <span class="code-SummaryComment"></summary></span>
    /// <span class="code-SummaryComment"><param name="Renderer"></span>Renderer owning the function<span class="code-SummaryComment"></param></span>
    /// <span class="code-SummaryComment"><param name="ArgMapper"></span>Function argument mapper<span class="code-SummaryComment"></param></span>
    /// <span class="code-SummaryComment"><param name="Name"></span>Name<span class="code-SummaryComment"></param></span>
    /// <span class="code-SummaryComment"><param name="Prefix"></span>Prefix for function name<span class="code-SummaryComment"></param></span>
    internal MicroWinLose(MicroChartRenderer Renderer, IArgumentMapper ArgMapper, string Name, string Prefix) :
                            base(Renderer, ArgMapper, Prefix + Name, Volatility.Invariant, ValueType.Text)
    {
    }

    /// <span class="code-SummaryComment"><summary></span>
    /// Constructor
    /// <span class="code-SummaryComment"></summary></span>
    /// <span class="code-SummaryComment"><param name="Renderer"></span>Renderer owning the function<span class="code-SummaryComment"></param></span>
    /// <span class="code-SummaryComment"><param name="ArgMapper"></span>Function argument mapper<span class="code-SummaryComment"></param></span>
    internal MicroWinLose(MicroChartRenderer Renderer, IArgumentMapper ArgMapper) : this(Renderer, ArgMapper, "MicroWinLose", null)
    {
    }
  }

  /// <span class="code-SummaryComment"><summary></span>
  /// A Link to a Microchart as input for ranges connected to charts
  /// <span class="code-SummaryComment"></summary></span>
  internal class ParamLink : MicroChartFunctionBase
  {
    /// <span class="code-SummaryComment"><summary></span>
    /// Additional evaluation code
    /// <span class="code-SummaryComment"></summary></span>
    /// <span class="code-SummaryComment"><param name="arguments"></span>Arguments<span class="code-SummaryComment"></param></span>
    /// <span class="code-SummaryComment"><param name="result"></span>Result<span class="code-SummaryComment"></param></span>
    protected override void EvaluateImpl(IArguments arguments, IValue result)
    {
      // There is no try/catch here, so an exception from the runtime propagates out of this
      // function. The metadata-only check is also not applied.
      Renderer.FuncRuntime.EvaluateParamLink(arguments, result);
      if (RaiseEvents)
      {
        // Raise event.
        Renderer.FuncRuntime.SignalFunctionCalled(this, arguments);
      }
    }

    /// <span class="code-SummaryComment"><summary></span>
    /// Constructor
    /// <span class="code-SummaryComment"></summary></span>
    /// <span class="code-SummaryComment"><param name="Renderer"></span>Renderer owning the function<span class="code-SummaryComment"></param></span>
    /// <span class="code-SummaryComment"><param name="ArgMapper"></span>Function argument mapper<span class="code-SummaryComment"></param></span>
    internal ParamLink(MicroChartRenderer Renderer, IArgumentMapper ArgMapper) :
                        base(Renderer, ArgMapper, "ParamLink", Volatility.Invariant, ValueType.Variant)
    { }
  }

  /// <span class="code-SummaryComment"><summary></span>
  /// Sets the visibility of the row holding the cell
  /// <span class="code-SummaryComment"></summary></span>
  internal class RowVisible : MicroChartFunctionBase
  {
    /// <span class="code-SummaryComment"><summary></span>
    /// Additional evaluation code
    /// <span class="code-SummaryComment"></summary></span>
    /// <span class="code-SummaryComment"><param name="arguments"></span>Arguments<span class="code-SummaryComment"></param></span>
    /// <span class="code-SummaryComment"><param name="result"></span>Result<span class="code-SummaryComment"></param></span>
    protected override void EvaluateImpl(IArguments arguments, IValue result)
    {
      // There is no try/catch here, so an exception from the runtime propagates out of this
      // function. The metadata-only check is also not applied.
      Renderer.FuncRuntime.SetRowVisible(arguments, result);
      if (RaiseEvents)
      {
        // Raise event.
        Renderer.FuncRuntime.SignalFunctionCalled(this, arguments);
      }
    }

    /// <span class="code-SummaryComment"><summary></span>
    /// Constructor
    /// <span class="code-SummaryComment"></summary></span>
    /// <span class="code-SummaryComment"><param name="Renderer"></span>Renderer owning the function<span class="code-SummaryComment"></param></span>
    /// <span class="code-SummaryComment"><param name="ArgMapper"></span>Function argument mapper<span class="code-SummaryComment"></param></span>
    internal RowVisible(MicroChartRenderer Renderer, IArgumentMapper ArgMapper) :
                        base(Renderer, ArgMapper, "RowVisible", Volatility.Invariant, ValueType.Logical)
    { }
  }

  /// <span class="code-SummaryComment"><summary></span>
  /// Spark boxes in a cell
  /// <span class="code-SummaryComment"></summary></span>
  internal class XL3SparkBox : MicroChartFunctionBase
  {
    //hold the default return value for a box dependant on whether we are a seperate function and need to detect threshold warnings
    public string DefaultReturnValue { get; private set; }

    /// <span class="code-SummaryComment"><summary></span>
    /// Additional evaluation code
    /// <span class="code-SummaryComment"></summary></span>
    /// <span class="code-SummaryComment"><param name="arguments"></span>Arguments<span class="code-SummaryComment"></param></span>
    /// <span class="code-SummaryComment"><param name="result"></span>Result<span class="code-SummaryComment"></param></span>
    protected override void EvaluateImpl(IArguments arguments, IValue result)
    {
      try
      {
        // Disable evaluation if in metadata mode.
        if (Renderer.FuncRuntime.MetadataOnly)
        {
          return;
        }

        // This reads the raw text of argument 1 from the formula itself, not its evaluated value,
        // so the renderer receives the address as it was written.
        string address = GetArgument(arguments.CurrentFormula, arguments.CurrentFunctionName, 1);

        //Transpose array for transpose = 1
        bool transpose;
        int transposeI;
        // Arguments 2, 0, 21 and 23 are passed directly here and are not run through MapArg,
        // unlike the other indexes.
        TryGetArgumentInt(arguments, 2, 1, out transposeI);
        transpose = (transposeI == 1);

        int width;
        int col;
        int row;
        int height;
        long penWidth;

        TryGetArgumentLong(arguments, MapArg(3), 10L, out penWidth);

        TryGetArgumentColorInt(arguments, MapArg(4), -1, out col);
        TryGetArgumentColorInt(arguments, MapArg(5), -1, out row);
        TryGetArgumentColorInt(arguments, MapArg(6), -1, out width);
        TryGetArgumentColorInt(arguments, MapArg(7), -1, out height);
        TryGetArgumentColorInt(arguments, MapArg(8), -1, out int whiskerColour);
        TryGetArgumentColorInt(arguments, MapArg(9), -1, out int lMidWhiskerColour);
        TryGetArgumentColorInt(arguments, MapArg(10), -1, out int uMidWhiskerColour);
        // qmColour is never read from an argument, so the renderer always receives -1.
        int qmColour = -1;

        // Without the qualitative ranges argument, the bands default to 0, 25, 50, 75 and 100.
        double[][] qualities = GetQualititiveRanges(arguments, MapArg(11), transpose, new[] { 0.0, 25.0, 50.0, 75.0, 100.0 }); 

        bool maxShow;
        int showAxis;
        double min;
        bool setMin = TryGetArgumentDouble(arguments, MapArg(12), 0.0, out min);
        double max;
        bool setMax = TryGetArgumentDouble(arguments, MapArg(13), 0.0, out max);
        TryGetArgumentInt(arguments, MapArg(14), 0, out showAxis);
        double interval;
        // maxShow is true only when an interval was actually supplied; it is passed negated to
        // AddMicroAxis.
        maxShow = TryGetArgumentDouble(arguments, MapArg(15), 0.0, out interval);
        TryGetArgumentInt(arguments, MapArg(16), 0, out int axisColour);
        TryGetArgumentString(arguments, MapArg(17), "", out string errorString);
        TryGetArgumentString(arguments, MapArg(18), "", out string warningString);

        // Argument 0 is read without mapping; it holds the data from which the box scale is
        // computed when min or max is not given.
        var actualArray = GetNullableValuesInArrays(arguments, 0, transpose, false);

        TryGetArgumentColorInt(arguments, MapArg(22), -1, out int boxOutlineColour);
        TryGetArgumentColorInt(arguments, MapArg(24), -1, out int lowerBoxOutlineColour);
        var upperMidArray = GetNullableValuesInArrays(arguments, 21, transpose, false);
        var lowerMidArray = GetNullableValuesInArrays(arguments, 23, transpose, false);

        TryGetArgumentInt(arguments, MapArg(25), 0, out int upperBoxMarker);
        TryGetArgumentInt(arguments, MapArg(26), 0, out int lowerBoxMarker);

        // The computed extremes only replace the limits that were not supplied. An explicit min or
        // max always takes precedence over the data.
        GetMinMax(actualArray, out double calcMin, out double calcMax);

        if (!setMin)
        {
          min = calcMin;
        }
        if (!setMax)
        {
          max = calcMax;
        }
        // Zero-width scale guard: when the explicit or computed limits coincide, for example every
        // value is 7 so min = max = 7, the range becomes 0..1 so the renderer never divides by a
        // zero span.
        if (max == min)
        {
          min = 0;
          max = 1;
        }

        //Show axis
        switch (showAxis)
        {
          // With option 0, AddMicroAxis is never called, so the cell text comes only from the
          // warning string or the default value.
          case 0:
            //Allow it to detect a threshold warning/error even when no axis is shown
            if (warningString != "")
            {
              result.Text = warningString;
            }
            else
            {
              result.Text = DefaultReturnValue;
            }
            break;
          default:
            // Any axis option other than 1 or 2, such as 3, is passed to the renderer as an
            // outside axis.
            bool outside = showAxis != 1 && showAxis != 2;

            //AddMicroAxis calculates a target based on whether the function is being evaluated normally or using per sheet output
            result.Text = m_renderer.AddMicroAxis(arguments.CurrentWorksheet, arguments.CurrentColumn, arguments.CurrentRow, ref min, ref max, interval, penWidth, showAxis, outside, !maxShow, axisColour, errorString, warningString);
            break;
        }

        // The integer marker arguments are cast to InCellBoxMarkerType without a range check.
        m_renderer.AddMicroBox(arguments.CurrentWorksheet, address, transpose, actualArray, penWidth, col, row, width, height, whiskerColour,
                               lMidWhiskerColour, uMidWhiskerColour, qmColour, qualities, min, max, 
                               InCellBoxValType.NoTransOpt, InCellBoxValType.TransOpt, 
                               upperMidArray, boxOutlineColour, lowerMidArray, lowerBoxOutlineColour,
                               (InCellBoxMarkerType)upperBoxMarker, (InCellBoxMarkerType)lowerBoxMarker);

        if (RaiseEvents)
        {
          // Raise event.
          Renderer.FuncRuntime.SignalFunctionCalled(this, arguments);
        }

        // Clear any error in case of multithreading calculation.
        arguments.ClearError();
      }
      catch (Exception exc)
      {
        // Critical errors means set error.
        Logger.Error(exc, "Function {Function} errored", Name);
        result.Error = ValueError.Ref;
      }
    }

    /// <span class="code-SummaryComment"><summary></span>
    /// General Constructor
    /// <span class="code-SummaryComment"></summary></span>
    /// <span class="code-SummaryComment"><param name="Renderer"></span>Renderer owning the function<span class="code-SummaryComment"></param></span>
    /// <span class="code-SummaryComment"><param name="ArgMapper"></span>Function argument mapper<span class="code-SummaryComment"></param></span>
    /// <span class="code-SummaryComment"><param name="Name"></span>Name<span class="code-SummaryComment"></param></span>
    /// <span class="code-SummaryComment"><param name="Prefix"></span>Prefix for function name<span class="code-SummaryComment"></param></span>
    internal XL3SparkBox(MicroChartRenderer Renderer, IArgumentMapper ArgMapper, string Name, string Prefix, string defretval) :
                            base(Renderer, ArgMapper, Prefix + Name, Volatility.Invariant, ValueType.Text)
    { 
      // This value is the cell text whenever no axis is drawn and no warning string is supplied.
      DefaultReturnValue = defretval;
    }
  }

  /// <span class="code-SummaryComment"><summary></span>
  /// Horizon Charts in a cell
  /// <span class="code-SummaryComment"></summary></span>
  internal class XL3SparkHorizon : MicroChartFunctionBase
  {
    //hold the default return value for a box dependant on whether we are a seperate function and need to detect threshold warnings
    public string DefaultReturnValue { get; private set; }

    /// <span class="code-SummaryComment"><summary></span>
    /// Additional evaluation code
    /// <span class="code-SummaryComment"></summary></span>
    /// <span class="code-SummaryComment"><param name="arguments"></span>Arguments<span class="code-SummaryComment"></param></span>
    /// <span class="code-SummaryComment"><param name="result"></span>Result<span class="code-SummaryComment"></param></span>
    protected override void EvaluateImpl(IArguments arguments, IValue result)
    {
      try
      {
        // Disable evaluation if in metadata mode.
        if (Renderer.FuncRuntime.MetadataOnly)
        {
          return;
        }

        string address = GetArgument(arguments.CurrentFormula, arguments.CurrentFunctionName,MapArg(2));

        //Transpose array for transpose = 1
        TryGetArgumentInt(arguments, MapArg(1), 1, out int transposeI);
        bool transpose = (transposeI == 1);

        TryGetArgumentColorInt(arguments, MapArg(3), -1, out int col1);
        TryGetArgumentColorInt(arguments, MapArg(4), -1, out int col2);
        TryGetArgumentColorInt(arguments, MapArg(5), -1, out int col3);
        TryGetArgumentColorInt(arguments, MapArg(6), -1, out int breakCol1);
        TryGetArgumentColorInt(arguments, MapArg(7), -1, out int breakCol2);
        TryGetArgumentColorInt(arguments, MapArg(8), -1, out int breakCol3);

        TryGetArgumentInt(arguments, MapArg(9), 1, out int width);

        var valueArray = GetNullableValuesInArrays(arguments, MapArg(10), transpose, false);
        var breakArray = GetNullableValuesInArrays(arguments, MapArg(11), transpose, false);

        // An array counts as supplied only if its first element holds a value. A range whose first
        // cell is empty is therefore treated as missing, even if later cells contain numbers.
        bool hasValues = valueArray != null && valueArray.Length > 0 && valueArray[0].Length > 0 && valueArray[0][0].HasValue;
        bool hasBreaks = breakArray != null && breakArray.Length > 0 && breakArray[0].Length > 0 && breakArray[0][0].HasValue;

        TryGetArgumentInt(arguments, MapArg(12), 0, out int showAxis);
        TryGetArgumentInt(arguments, MapArg(13), 1, out int missingType);
        TryGetArgumentString(arguments, MapArg(14), "", out string warningString);
        // The outline is drawn only when the argument is exactly 1.
        TryGetArgumentInt(arguments, MapArg(15), 0, out int outline);

        var lowArray = GetNullableValuesInArrays(arguments, 0, transpose, true);

        //Low high breaks not provided, work out from array
        if (showAxis == 1 && (!hasValues || !hasBreaks))
        {
          // The scan starts from the extreme opposite ends, so the first value present becomes
          // both low and high. If every cell is empty, boxLow stays Double.MaxValue and boxHigh
          // stays Double.MinValue, and those sentinels are what get passed on.
          double boxLow = Double.MaxValue;
          double boxHigh = Double.MinValue;
          for (int i = 0; i < lowArray.Length; i++)
          {
            // The inner bound uses the length of the first row, so every row is assumed to be as
            // long as row 0. A shorter row would throw, and the catch below would then turn that
            // into a #REF! error.
            for (int j = 0; j < lowArray[0].Length; j++)
            {
              if (lowArray[i][j].HasValue)
              {
                boxLow = Math.Min(boxLow, lowArray[i][j].Value);
                boxHigh = Math.Max(boxHigh, lowArray[i][j].Value);
              }
            }
          }
          // The data minimum stands in for a missing value array and the data maximum for a
          // missing break array. For example, data 2, 8 and 5 gives a value of 2 and a break of 8.
          if (!hasValues)
          {
            valueArray = CreateNullableDoubleArray(boxLow);
            hasValues = true;
          }
          if (!hasBreaks)
          {
            breakArray = CreateNullableDoubleArray(boxHigh);
            hasBreaks = true;
          }
        }

        m_renderer.AddSparkHorizon(arguments.CurrentWorksheet, address, transpose,
                                                                  lowArray, 
                                                                  new[] { col1, col2, col3 },
                                                                  new[] { breakCol1, breakCol2, breakCol3 },
                                                                  width, hasValues, valueArray, hasBreaks, breakArray,
                                                                  (InCellMissingValueType)missingType, outline == 1);

        // The cell shows the warning string when one is supplied; otherwise it shows the default
        // value set at construction.
        if (warningString != "")
        {
          result.Text = warningString;
        }
        else
        {
          result.Text = DefaultReturnValue;
        }

        if (RaiseEvents)
        {
          // Raise event.
          Renderer.FuncRuntime.SignalFunctionCalled(this, arguments);
        }

        // Clear any error in case of multithreading calculation.
        arguments.ClearError();
      }
      catch (Exception exc)
      {
        // Critical errors means set error.
        Logger.Error(exc, "Function {Function} errored", Name);
        result.Error = ValueError.Ref;
      }
    }

    /// <span class="code-SummaryComment"><summary></span>
    /// General Constructor
    /// <span class="code-SummaryComment"></summary></span>
    /// <span class="code-SummaryComment"><param name="Renderer"></span>Renderer owning the function<span class="code-SummaryComment"></param></span>
    /// <span class="code-SummaryComment"><param name="ArgMapper"></span>Function argument mapper<span class="code-SummaryComment"></param></span>
    /// <span class="code-SummaryComment"><param name="Name"></span>Name<span class="code-SummaryComment"></param></span>
    /// <span class="code-SummaryComment"><param name="Prefix"></span>Prefix for function name<span class="code-SummaryComment"></param></span>
    internal XL3SparkHorizon(MicroChartRenderer Renderer, IArgumentMapper ArgMapper, string Name, string Prefix, string defretval) :
                            base(Renderer, ArgMapper, Prefix + Name, Volatility.Invariant, ValueType.Text)
    {
      DefaultReturnValue = defretval;
    }
  }

  /// <span class="code-SummaryComment"><summary></span>
  /// SparkCompare in a cell
  /// <span class="code-SummaryComment"></summary></span>
  internal class XL3SparkCompare : MicroChartFunctionBase
  {
    //hold the default return value for a box dependant on whether we are a seperate function and need to detect threshold warnings
    public string DefaultReturnValue { get; private set; }

    /// <span class="code-SummaryComment"><summary></span>
    /// Additional evaluation code
    /// <span class="code-SummaryComment"></summary></span>
    /// <span class="code-SummaryComment"><param name="arguments"></span>Arguments<span class="code-SummaryComment"></param></span>
    /// <span class="code-SummaryComment"><param name="result"></span>Result<span class="code-SummaryComment"></param></span>
    protected override void EvaluateImpl(IArguments arguments, IValue result)
    {
      try
      {
        // Disable evaluation if in metadata mode.
        if (Renderer.FuncRuntime.MetadataOnly)
        {
          return;
        }

        // Arguments here use fixed indexes with no MapArg, so this function ignores the argument
        // mapper.
        string address = GetArgument(arguments.CurrentFormula, arguments.CurrentFunctionName, 1);

        //Transpose array for transpose = 1
        TryGetArgumentInt(arguments, 2, 1, out int transposeI);
        bool transpose = (transposeI == 1);

        int posColour;
        int negColour;
        int posBreakColour;
        int negBreakColour;
        double height;

        // Argument 0 supplies the data series; threshold values are optional and stay null if
        // absent.
        var dataValues = GetNullableValues(arguments, 0, transpose);

        //chart type
        TryGetArgumentInt(arguments, 3, 0, out int chartType);

        //Threshold
        double?[] threshValues = null;
        TryGetNullableValues(arguments, 4, transpose, out threshValues);

        TryGetArgumentDouble(arguments, 5, 10, out height);
        TryGetArgumentColorInt(arguments, 6, 1, out posColour);
        TryGetArgumentColorInt(arguments, 7, 1, out negColour);
        TryGetArgumentColorInt(arguments, 8, 3, out posBreakColour);
        TryGetArgumentColorInt(arguments, 9, 3, out negBreakColour);

        TryGetArgumentDouble(arguments, 10, Double.MinValue, out double min);
        TryGetArgumentDouble(arguments, 11, Double.MaxValue, out double max);

        TryGetArgumentInt(arguments, 12, 0, out int showAxisOption);

        TryGetArgumentInt(arguments, 14, 0, out int axisColour);

        // showMin is true only when the interval argument was supplied; it is passed negated to
        // AddMicroAxis.
        bool showMin = TryGetArgumentInt(arguments, 13, 0, out int interval);

        TryGetArgumentString(arguments, 15, "0.0", out string format);
        TryGetArgumentString(arguments, 16, "", out string warningString);

        // Double.MinValue and Double.MaxValue are the defaults that mean "not supplied", so an
        // argument given with exactly those values is treated the same as a missing one. Only the
        // missing limit is replaced by the scanned value.
        if (min == Double.MinValue || max == Double.MaxValue)
        {
          // The scan starts from 0, so the computed range always includes zero. For example,
          // values 3, 5 and 9 give min 0 and max 9, and values -4 and -1 give min -4 and max 0.
          double sMin = 0.0;
          double sMax = 0.0;
          for (int i = 0; i < dataValues.Length; i++)
          {
            if (dataValues[i].HasValue)
            {
              sMin = Math.Min(dataValues[i].Value, sMin);
              sMax = Math.Max(dataValues[i].Value, sMax);
            }
          }

          if (min == Double.MinValue)
          {
            min = sMin;
          }
          if (max == Double.MaxValue)
          {
            max = sMax;
          }
        }

        // Zero-width scale guard: if min and max end up equal, for example data of only zeros
        // giving 0 and 0, the range is forced to 0..1 so the renderer never scales by a zero span.
        if (min == max)
        {
          min = 0;
          max = 1;
        }

        if (showAxisOption != 0)
        {
          //AddMicroAxis calculates a target based on whether the function is being evaluated normally or using per sheet output
          result.Text = m_renderer.AddMicroAxis(arguments.CurrentWorksheet, arguments.CurrentColumn, arguments.CurrentRow, ref min, ref max, interval, height, showAxisOption, true, !showMin, axisColour, format, warningString);
        }
        else
        {
          //Allow it to detect a threshold warning/error even when no axis is shown
          if (warningString != "")
          {
            result.Text = warningString;
          }
          else
          {
            result.Text = DefaultReturnValue;
          }
        }
        InCellChartRenderer.CompareChartType compareType;
        switch (chartType)
        {
          case 0:
            compareType = InCellChartRenderer.CompareChartType.IGNORE;
            break;
          case 1:
            compareType = InCellChartRenderer.CompareChartType.INCLUDE;
            break;
          case 2:
            compareType = InCellChartRenderer.CompareChartType.RESET_MIN;
            break;
          case 3:
            compareType = InCellChartRenderer.CompareChartType.RESET_MAX;
            break;
          // An unknown chart type leaves a #REF! error and returns early. The axis text written
          // above has already been set, but no chart is added and no event is raised.
          default:
            // Critical errors means set error.
            result.Error = ValueError.Ref;
            return;
        }


        m_renderer.AddSparkCompare(arguments.CurrentWorksheet, address, transpose, dataValues, posColour, negColour,
                                      posBreakColour, negBreakColour, (float)height, min, max, threshValues,
                                      null, null, compareType);

        if (RaiseEvents)
        {
          // Raise event.
          Renderer.FuncRuntime.SignalFunctionCalled(this, arguments);
        }

        // Clear any error in case of multithreading calculation.
        arguments.ClearError();
      }
      catch (Exception exc)
      {
        // Critical errors means set error.
        Logger.Error(exc, "Function {Function} errored", Name);
        result.Error = ValueError.Ref;
      }
    }

    /// <span class="code-SummaryComment"><summary></span>
    /// General Constructor
    /// <span class="code-SummaryComment"></summary></span>
    /// <span class="code-SummaryComment"><param name="Renderer"></span>Renderer owning the function<span class="code-SummaryComment"></param></span>
    /// <span class="code-SummaryComment"><param name="ArgMapper"></span>Function argument mapper<span class="code-SummaryComment"></param></span>
    /// <span class="code-SummaryComment"><param name="Name"></span>Name<span class="code-SummaryComment"></param></span>
    /// <span class="code-SummaryComment"><param name="Prefix"></span>Prefix for function name<span class="code-SummaryComment"></param></span>
    internal XL3SparkCompare(MicroChartRenderer Renderer, IArgumentMapper ArgMapper, string Name, string Prefix, string defretval) :
                            base(Renderer, ArgMapper, Prefix + Name, Volatility.Invariant, ValueType.Text)
    {
      DefaultReturnValue = defretval;
    }
  }

  /// <span class="code-SummaryComment"><summary></span>
  /// Lollipop charts in a cell
  /// <span class="code-SummaryComment"></summary></span>
  internal class XL3SparkLolliPlot : MicroChartFunctionBase
  {
    //hold the default return value for a box dependant on whether we are a seperate function and need to detect threshold warnings
    public string DefaultReturnValue { get; private set; }

    /// <span class="code-SummaryComment"><summary></span>
    /// Additional evaluation code
    /// <span class="code-SummaryComment"></summary></span>
    /// <span class="code-SummaryComment"><param name="arguments"></span>Arguments<span class="code-SummaryComment"></param></span>
    /// <span class="code-SummaryComment"><param name="result"></span>Result<span class="code-SummaryComment"></param></span>
    protected override void EvaluateImpl(IArguments arguments, IValue result)
    {
      try
      {
        // Disable evaluation if in metadata mode.
        if (Renderer.FuncRuntime.MetadataOnly)
        {
          return;
        }

        string address = GetArgument(arguments.CurrentFormula, arguments.CurrentFunctionName, MapArg(2));

        //Transpose array for transpose = 1
        TryGetArgumentInt(arguments, MapArg(1), 1, out int transposeI);
        bool transpose = (transposeI == 1);

        int posColour;
        int negColour;
        int posDotColour;
        int negDotColour;
        double height;

        var dataValues = GetNullableValues(arguments, MapArg(0), transpose);

        TryGetArgumentDouble(arguments, MapArg(3), 10, out height);
        TryGetArgumentColorInt(arguments, MapArg(4), 1, out posColour);
        TryGetArgumentColorInt(arguments, MapArg(5), 1, out negColour);
        TryGetArgumentColorInt(arguments, MapArg(6), 3, out posDotColour);
        TryGetArgumentColorInt(arguments, MapArg(7), 3, out negDotColour);

        TryGetArgumentDouble(arguments, MapArg(8), Double.MinValue, out double min);
        TryGetArgumentDouble(arguments, MapArg(9), Double.MaxValue, out double max);

        TryGetArgumentInt(arguments, MapArg(10), 0, out int showAxisOption);

        // showMin is true only when the interval argument was supplied; it is passed negated to
        // AddMicroAxis.
        bool showMin = TryGetArgumentInt(arguments, MapArg(11), 0, out int interval);

        TryGetArgumentInt(arguments, MapArg(12), 0, out int axisColour);

        TryGetArgumentString(arguments, MapArg(13), "0.0", out string format);
        TryGetArgumentString(arguments, MapArg(14), "", out string warningString);

        int bLabel;
        string font;
        float fontSize;
        string labelformat;
        int lColour;

        //Threshold
        double?[] threshValues = null;
        TryGetNullableValues(arguments, MapArg(15), transpose, out threshValues);

        TryGetArgumentColorInt(arguments, MapArg(16), -1, out int threshColour);
        TryGetArgumentBool(arguments, MapArg(17), false, out bool drawBaseLine);

        TryGetArgumentInt(arguments, MapArg(18), 0, out bLabel);

        TryGetArgumentString(arguments, MapArg(19), "Arial", out font);
        TryGetArgumentFloat(arguments, MapArg(20), 10, out fontSize);
        TryGetArgumentString(arguments, MapArg(21), "0.00", out labelformat);
        TryGetArgumentColorInt(arguments, MapArg(22), 1, out lColour);
        TryGetNullableBools(arguments, MapArg(23), transpose, out var missValsLow);
        TryGetNullableBools(arguments, MapArg(24), transpose, out var missValsHigh);

        TryGetArgumentBool(arguments, MapArg(25), false, out bool includeOutliers);

        TryGetArgumentInt(arguments, MapArg(26), 0, out int showInLineAxisInt);
        // The integer is cast to the enum without any check, so unknown values are passed through
        // as they are.
        InCellInLineAxisType showInLineAxis = (InCellInLineAxisType)showInLineAxisInt;


        // Double.MinValue and Double.MaxValue are the defaults that mean "not supplied"; only a
        // missing limit is replaced by the computed one.
        if (min == Double.MinValue || max == Double.MaxValue)
        {
          // The scan starts from 0, so without outlier analysis the range always includes zero.
          // For example, values 2 and 6 give min 0 and max 6.
          double sMin = 0.0;
          double sMax = 0.0;
          bool useOutliers = false;

          // When outliers are requested and the analysis returns a result, its low and high
          // thresholds become the range instead of the data extremes. Points beyond those
          // thresholds then fall outside the min..max range passed to the renderer.
          if (includeOutliers)
          {
            var analysis = TalmeVio.View.InCellChartBuilder.GetOutliers(dataValues);
            if (analysis != null)
            {
              sMin = analysis.LowThreshold;
              sMax = analysis.HighThreshold;
              useOutliers = true;
            }
          }

          // The extremes scan runs when outliers were not requested or when GetOutliers returned
          // null.
          if (!useOutliers)//either failed to get outliers or has been overruled to use highest/lowest
          {
            for (int i = 0; i < dataValues.Length; i++)
            {
              if (dataValues[i].HasValue)
              {
                sMin = Math.Min(dataValues[i].Value, sMin);
                sMax = Math.Max(dataValues[i].Value, sMax);
              }
            }
            useOutliers = true;
          }

          if (min == Double.MinValue)
          {
            min = sMin;
          }
          if (max == Double.MaxValue)
          {
            max = sMax;
          }
        }

        // Zero-width scale guard: equal limits, for example data of only zeros giving 0 and 0, are
        // replaced by 0..1 so the renderer never scales by a zero span.
        if (min == max)
        {
          min = 0;
          max = 1;
        }

        if (showAxisOption != 0)
        {
          //AddMicroAxis calculates a target based on whether the function is being evaluated normally or using per sheet output
          result.Text = m_renderer.AddMicroAxis(arguments.CurrentWorksheet, arguments.CurrentColumn, arguments.CurrentRow, ref min, ref max, interval, height, showAxisOption, true, !showMin, axisColour, format, warningString);
        }
        else
        {
          //Allow it to detect a threshold warning/error even when no axis is shown
          if (warningString != "")
          {
            result.Text = warningString;
          }
          else
          {
            result.Text = DefaultReturnValue;
          }
        }

       
        m_renderer.AddSparkLolliplot(arguments.CurrentWorksheet, address, transpose, dataValues, posColour, negColour,
                                      posDotColour, negDotColour, (float)height, min, max, threshValues, threshColour, drawBaseLine,
                                      (InCellBarLabelType)bLabel, lColour, labelformat, font, fontSize, missValsLow, missValsHigh, showInLineAxis);

        if (RaiseEvents)
        {
          // Raise event.
          Renderer.FuncRuntime.SignalFunctionCalled(this, arguments);
        }

        // Clear any error in case of multithreading calculation.
        arguments.ClearError();
      }
      catch (Exception exc)
      {
        // Critical errors means set error.
        Logger.Error(exc, "Function {Function} errored", Name);
        result.Error = ValueError.Ref;
      }
    }

    /// <span class="code-SummaryComment"><summary></span>
    /// General Constructor
    /// <span class="code-SummaryComment"></summary></span>
    /// <span class="code-SummaryComment"><param name="Renderer"></span>Renderer owning the function<span class="code-SummaryComment"></param></span>
    /// <span class="code-SummaryComment"><param name="ArgMapper"></span>Function argument mapper<span class="code-SummaryComment"></param></span>
    /// <span class="code-SummaryComment"><param name="Name"></span>Name<span class="code-SummaryComment"></param></span>
    /// <span class="code-SummaryComment"><param name="Prefix"></span>Prefix for function name<span class="code-SummaryComment"></param></span>
    internal XL3SparkLolliPlot(MicroChartRenderer Renderer, IArgumentMapper ArgMapper, string Name, string Prefix, string defretval) :
                            base(Renderer, ArgMapper, Prefix + Name, Volatility.Invariant, ValueType.Text)
    {
      DefaultReturnValue = defretval;
    }
  }
}
