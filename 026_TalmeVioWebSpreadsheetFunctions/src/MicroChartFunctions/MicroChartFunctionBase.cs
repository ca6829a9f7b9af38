using System;
using System.Collections.Generic;
using SpreadsheetGear.CustomFunctions;
using TalmeVio.Model.InCellChartFormulaArgumentMapper;
using System.Runtime;

namespace TalmeVio.Web.SpreadsheetFunctions.MicroChartFunctions
{
	/// <summary>
	/// Base for the in-cell chart functions: it holds the renderer and the mapper from chart
	/// argument positions, and reads typed values out of formula arguments.
	/// </summary>
	internal abstract class MicroChartFunctionBase : Function
	{
		protected IArgumentMapper m_argmapper;
		protected MicroChartRenderer m_renderer;

		internal MicroChartFunctionBase(MicroChartRenderer Renderer, IArgumentMapper ArgMapper, string name, Volatility volatility, SpreadsheetGear.CustomFunctions.ValueType returnType) : base(name, volatility, returnType)
		{
			this.m_renderer = Renderer;
			this.m_argmapper = ArgMapper;
		}

		/// <summary>
		/// Turns a chart argument position into the position used in the formula, through the
		/// mapper.
		/// </summary>
		protected int MapArg(int i)
		{
			return m_argmapper.FromMC(i);
		}

		internal MicroChartRenderer Renderer
		{
			get
			{
				return m_renderer;
			}
		}

		protected override TalmeVio.TalmeVioLogger Logger
		{
			get
			{
				return Renderer.FuncRuntime.Logger;
			}
		}

    #region GetValue



    /// <summary>
    /// Gets a two dimensional array of doubles from the specified arguments. The array will have the same dimensions as the Usd function
    /// </summary>
    /// <param name="arguments">The arguments to get them from</param>
    /// <param name="index">Which argument is the range</param>
    /// <param name="ByRows">If True, the data will be taken by rows with the inner arrays of the returned object the numbers contained within each row. If False, the each inner array will be the values in each column</param>
    /// <param name="CheckOrientation">For a single dimension array, if the dimension of the range is greater than one, the data will be returned in the same orientation as it was in so it matches the cells. If this is set to true it will override ByRows to make it fit the orientation of the range. Example: Vertical range of two, ByRows - True. The single array will contain two arrays, each of which has one value in</param>
    /// <returns></returns>
    protected static Double[][] GetValuesInArrays(IArguments arguments, int index, Boolean ByRows, Boolean CheckOrientation)
    {
      return GetValuesInArrays(arguments, index, ByRows, CheckOrientation, 0);
    }

    /// <summary>
    /// Gets a two dimensional array of doubles from the specified arguments. The array will have the same dimensions as the Usd function
    /// </summary>
    /// <param name="arguments">The arguments to get them from</param>
    /// <param name="index">Which argument is the range</param>
    /// <param name="ByRows">If True, the data will be taken by rows with the inner arrays of the returned object the numbers contained within each row. If False, the each inner array will be the values in each column</param>
    /// <param name="CheckOrientation">For a single dimension array, if the dimension of the range is greater than one, the data will be returned in the same orientation as it was in so it matches the cells. If this is set to true it will override ByRows to make it fit the orientation of the range. Example: Vertical range of two, ByRows - True. The single array will contain two arrays, each of which has one value in</param>
    /// <param name="defaultValue">A value to use if the source data was not a number</param>
    /// <returns></returns>
    protected static Double[][] GetValuesInArrays(IArguments arguments, int index, Boolean ByRows, Boolean CheckOrientation, double defaultValue)
    {
      // A missing optional argument gives null, not an empty array, so callers must check for it.
      if (index >= arguments.Count)
      {
        return null;
      }

      int Rows;
      int Columns;
      arguments.GetArrayDimensions(index, out Rows, out Columns);

      Boolean byRows = ByRows;
      // A single row or column is kept in the shape it has on the sheet: a vertical range of 3
      // with ByRows true gives one array of 3 values, not three arrays of one.
      if (CheckOrientation)
      {
        if (byRows && Columns == 1 && Rows > 1)
        {
          byRows = false;
        }
        else if (byRows == false && Rows == 1 && Columns > 1)
        {
          byRows = true;
        }
      }

      Double[][] Values;
      if (byRows)
      {
        Values = new Double[Rows][];
        for (int r = 0; r < Rows; r++)
        {
          Double[] insideArr = Values[r] = new Double[Columns];
          for (int c = 0; c < Columns; c++)
          {
            // Values that are not numbers and do not parse as numbers become defaultValue.
            insideArr[c] = GetNumberFromArgument(arguments.GetArrayValue(index, r, c), defaultValue);
          }
        }
      }
      else
      {
        Values = new Double[Columns][];
        for (int c = 0; c < Columns; c++)
        {
          Double[] insideArr = Values[c] = new Double[Rows];
          for (int r = 0; r < Rows; r++)
          {
            insideArr[r] = GetNumberFromArgument(arguments.GetArrayValue(index, r, c), defaultValue);
          }
        }
      }

      //Could contain error values that need to be cleared to return data to be further processed
      if (arguments[index].IsError)
      {
        arguments.ClearError();
      }

      return Values;

    }

    /// <summary>
    /// Gets a two dimensional array of doubles from the specified arguments. The array will have the same dimensions as the Usd function. Empty cells are taken as nulls. Non numeric cells are attempted to be converted, otherwise null.
    /// </summary>
    /// <param name="arguments">The arguments to get them from</param>
    /// <param name="index">Which argument is the range</param>
    /// <param name="ByRows">If True, the data will be taken by rows with the inner arrays of the returned object the numbers contained within each row. If False, the each inner array will be the values in each column</param>
    /// <param name="CheckOrientation">For a single dimension array, if the dimension of the range is greater than one, the data will be returned in the same orientation as it was in so it matches the cells. If this is set to true it will override ByRows to make it fit the orientation of the range. Example: Vertical range of two, ByRows - True. The single array will contain two arrays, each of which has one value in</param>
    protected static Nullable<double>[][] GetNullableValuesInArrays(IArguments arguments, int index, Boolean ByRows, Boolean CheckOrientation)
    {
      if (index >= arguments.Count)
      {
        return null;
      }

      int Rows;
      int Columns;
      arguments.GetArrayDimensions(index, out Rows, out Columns);

      Boolean byRows = ByRows;
      if (CheckOrientation)
      {
        if (byRows && Columns == 1 && Rows > 1)
        {
          byRows = false;
        }
        else if (byRows == false && Rows == 1 && Columns > 1)
        {
          byRows = true;
        }
      }

      Nullable<Double>[][] Values;
      if (byRows)
      {
        Values = new Nullable<double>[Rows][];
        for (int r = 0; r < Rows; r++)
        {
          Nullable<double>[] insideArr = Values[r] = new Nullable<double>[Columns];
          for (int c = 0; c < Columns; c++)
          {
            // Empty cells give null here rather than zero, so gaps in the data stay gaps.
            insideArr[c] = GetNullableNumberFromArgument(arguments.GetArrayValue(index, r, c), null);
          }
        }
      }
      else
      {
        Values = new Nullable<double>[Columns][];
        for (int c = 0; c < Columns; c++)
        {
          Nullable<double>[] insideArr = Values[c] = new Nullable<double>[Rows];
          for (int r = 0; r < Rows; r++)
          {
            insideArr[r] = GetNullableNumberFromArgument(arguments.GetArrayValue(index, r, c), null);
          }
        }
      }

      return Values;
    }

    /// <summary>
    /// Returns false with null values only when the argument is missing; a value that is present
    /// but not a number still gives true.
    /// </summary>
    protected static bool TryGetNullableValues(IArguments arguments, int index, Boolean ByRows, out Nullable<Double>[] values)
    {
      if (index < arguments.Count)
      {
        values = GetNullableValues(arguments, index, ByRows);
        return true;
      }
      else
      {
        values = null;
        return false;
      }
    }

    protected static bool TryGetNullableBools(IArguments arguments, int index, Boolean ByRows, out Boolean[] values)
    {
      if (index < arguments.Count)
      {
        values = GetBoolValues(arguments, index, ByRows);
        return true;
      }
      else
      {
        values = null;
        return false;
      }
    }

    protected static Nullable<Double>[] GetNullableValues(IArguments arguments, int index, Boolean ByRows)
    {
      return GetValues<Nullable<Double>>(arguments, index, ByRows, null, GetNullableNumberFromArgument);
    }

    protected static Double[] GetValues(IArguments arguments, int index, Boolean ByRows)
    {
      return GetValues<Double>(arguments, index, ByRows, 0, GetNumberFromArgument);
    }

    protected static Boolean[] GetBoolValues(IArguments arguments, int index, Boolean ByRows)
    {
      return GetValues(arguments, index, ByRows, false, GetBooleanFromArgument);
    }

    protected static String[] GetStringValues(IArguments arguments, int index, Boolean ByRows)
    {
      return GetValues<String>(arguments, index, ByRows, null, GetStringFromArgument);
    }

    /// <summary>
    /// Reads only the first column when ByRows is true, or the first row when it is false; other
    /// cells in a 2D range are ignored.
    /// </summary>
    private static T[] GetValues<T>(IArguments arguments, int index, Boolean ByRows, T defaultValue, Func<IValue, T, T> getValueOrDefault)
    {
      int Rows;
      int Columns;
      arguments.GetArrayDimensions(index, out Rows, out Columns);

      T[] Values;
      if (ByRows == true)
      {
        Values = new T[Rows];
        for (int r = 0; r < Rows; r++)
        {
          Values[r] = getValueOrDefault(arguments.GetArrayValue(index, r, 0),defaultValue);
        }
      }
      else
      {
        Values = new T[Columns];
        for (int c = 0; c < Columns; c++)
        {
          Values[c] = getValueOrDefault(arguments.GetArrayValue(index, 0, c),defaultValue);
        }
      }

      return Values;
    }

    private static Double GetNumberFromArgument(IValue val, Double DefaultValue)
    {
      if (val.IsNumber)
      {
        return val.Number;
      }
      else if (val.IsText)
      {
        Double val2;
        // Parses with the current culture, so the decimal separator follows the server's culture
        // settings.
        if (Double.TryParse(val.Text, out val2))
        {
          return val2;
        }
      }
      return DefaultValue;
    }

    private static Nullable<Double> GetNullableNumberFromArgument(IValue val, Nullable<Double> DefaultValue)
    {
      if (val.IsNumber)
      {
        return val.Number;
      }
      else if (val.IsEmpty)
      {
        return null;
      }
      else if (val.IsText)
      {
        Double val2;
        if (Double.TryParse(val.Text, out val2))
        {
          return val2;
        }
      }
      return DefaultValue;
    }


    private static Boolean GetBooleanFromArgument(IValue val, Boolean defaultValue = false)
    {
      if (val.IsLogical)
      {
        return val.Logical;
      }
      else if (val.IsNumber)
      {
        // Any non-zero number counts as true, as in spreadsheet logic.
        return (val.Number != 0);
      }
      return defaultValue;
    }

    private static String GetStringFromArgument(IValue val, string defaultValue = null)
    {
      var value = Function.GetStringValue(val);

      return value ?? defaultValue;
    }

    /// <summary>
    /// Returns the Qualititive Range specified by the range given in the arguments specified. If the range given has an error or isn't specified then the function returns the DefaultValues.
    /// </summary>
    /// <param name="arguments">The arguments to get the range from</param>
    /// <param name="index">Which argument index is the qualitative range</param>
    /// <param name="ByRows">True if the parameters are to be taken from a row</param>
    /// <param name="DefaultValues"></param>
    /// <returns></returns>
    protected static Double[][] GetQualititiveRanges(IArguments arguments, int index, Boolean ByRows, Double[] DefaultValues)
    {
      if (index >= arguments.Count)
      {
        return new Double[][] { DefaultValues };
      }

      Double[][] QualRanges = GetValuesInArrays(arguments, index, ByRows, true);
      // A band range with only one value per set cannot mark a band, so the defaults are used in
      // its place.
      if (QualRanges.Length == 0 || QualRanges[0].Length <= 1)
      {
        return new Double[][] { DefaultValues };
      }
      return QualRanges;
    }

    /// <summary>
    /// Returns the default qualititive ranges
    /// </summary>
    /// <returns></returns>
    protected static Double[] GetDefaultQualititiveRanges()
    {
      // Default band limits, as fractions of the target.
      return new Double[] { 0, 0.8, 1, 2 };
    }


		protected string GetArgument(string Formula, string FunctionName, int ArgumentIndex)
		{
			return Renderer.FuncRuntime.ParseFormulaLocalArgument(Formula, FunctionName, ArgumentIndex);
		}

		#endregion


		#region Argument Extraction
		/// <summary>
		///     Extract the Logical or Integer from the SpreadsheetGear argument.
		/// </summary>
		/// <param name="Args">Function Argument List.</param>
		/// <param name="Index">Index into the function argument list.</param>
		/// <param name="Default">Default value to return in case no argument is found.</param>
		/// <param name="Value">Static Output value.</param>
		/// <returns>True if found else False.</returns>
		protected static Boolean TryGetArgumentBool(IArguments Args, int Index, Boolean Default, out Boolean Value)
		{
      // Logical and numeric values are accepted; text, even "TRUE", falls back to Default.
      if (Index < Args.Count)
      {
        IValue val = Args[Index];
        if (val.IsLogical)
        {
          Value = val.Logical;
          return true;
        }
        else if (val.IsNumber)
        {
          Value = (val.Number == 0 ? false : true);
          return true;
        }
      }

      Value = Default;
      return false;
		}

		/// <summary>
		///     Extract the int from the SpreadsheetGear argument.
		/// </summary>
		/// <param name="Args">Function Argument List.</param>
		/// <param name="Index">Index into the function argument list.</param>
		/// <param name="Default">Default value to return in case no argument is found.</param>
		/// <param name="Value">Static Output value.</param>
		/// <returns>True if found else False.</returns>
		protected static Boolean TryGetArgumentInt(IArguments Args, int Index, int Default, out int Value)
		{
			if(Index < Args.Count && Args[Index].IsNumber)
			{
				// The cast cuts off the fraction, so 2.9 gives 2 and -2.9 gives -2.
				Value = (int)Args[Index].Number;
				return true;
			}
			else
			{
				Value = Default;
				return false;
			}
		}

		/// <summary>
		///     Looks in a two dimensional array for the max and min value
		/// </summary>
		/// <param name="data"></param>
		/// <param name="min"></param>
		/// <param name="max"></param>
		protected static void GetMinMax(Double?[][] data, out Double min, out Double max)
		{
			// With no values, min stays at Double.MaxValue and max at Double.MinValue, so callers
			// must check whether any value was found.
			min = Double.MaxValue;
			max = Double.MinValue;
			for (int i = 0; i < data.Length; i++)
			{
				Double? [] r = data[i];
				for (int j = 0; j < r.Length; j++)
				{
				  var dbl = r[j];
				  if(dbl.HasValue)
				  {
				    min = Math.Min(min, dbl.Value);
				    max = Math.Max(max, dbl.Value);
				  }
				}
			}
		}

		/// <summary>
		///     Extract the Color integer from the SpreadsheetGear argument.
		/// </summary>
		/// <param name="Args">Function Argument List.</param>
		/// <param name="Index">Index into the function argument list.</param>
		/// <param name="Default">Default value to return in case no argument is found.</param>
		/// <param name="Value">Static Output value.</param>
		/// <returns>True if found else False.</returns>
		protected static Boolean TryGetArgumentColorInt(IArguments Args, int Index, int Default, out int Value)
		{
      // 101+ = 100 RGB. Which is 101 = 1. 
			if(Index < Args.Count && Args[Index].IsNumber)
			{
        Value = (int)Args[Index].Number;
        // Values from 100 up are an RGB value offset by 100, e.g. 101 gives 1; values from 0 to 99
        // are moved above 16777216 (0xFFFFFF + 1) so that they can never be mistaken for an RGB
        // value; negative numbers pass through unchanged.
        if (Value >= 100)
        {
          Value = Value - 100;
        }
        else if (Value >= 0 && Value < 100)
        {
          Value = Value + 16777216;
        }

				return true;
			}
			else
			{
				Value = Default;
				return false;
			}
		}

		protected static Boolean TryGetArgumentLong(IArguments Args, int Index, long Default, out long Value)
		{
			if(Index < Args.Count && Args[Index].IsNumber)
			{
				Value = (long)Args[Index].Number;
				return true;
			}
			else
			{
				Value = Default;
			    return false;
			}
		}

		/// <summary>
		///     Extract the Double value from the SpreadsheetGear argument.
		/// </summary>
		/// <param name="Args">Function Argument List.</param>
		/// <param name="Index">Index into the function argument list.</param>
		/// <param name="Default">Default value to return in case no argument is found.</param>
		/// <param name="Value">Static Output value.</param>
		/// <returns>True if found else False.</returns>
		protected static Boolean TryGetArgumentDouble(IArguments Args, int Index, Double Default, out Double Value)
		{
			if (Index < Args.Count && Args[Index].IsNumber)
			{
				Value = Args[Index].Number;
				return true;
			}
			else
			{
			    Value = Default;
			    return false;
			}
		}

		/// <summary>
		///     Extract the Single/Float value from the SpreadsheetGear argument.
		/// </summary>
		/// <param name="Args">Function Argument List.</param>
		/// <param name="Index">Index into the function argument list.</param>
		/// <param name="Default">Default value to return in case no argument is found.</param>
		/// <param name="Value">Static Output value.</param>
		/// <returns>True if found else False.</returns>
		protected static Boolean TryGetArgumentFloat(IArguments Args, int Index, float Default, out float Value)
		{
			if(Index < Args.Count && Args[Index].IsNumber)
			{
				Value = (float)Args[Index].Number;
			    return true;
			}
			else
			{
			    Value = Default;
			    return false;
			}
		}

		/// <summary>
		///     Extract the string value from the SpreadsheetGear argument.
		/// </summary>
		/// <param name="Args">Function Argument List.</param>
		/// <param name="Index">Index into the function argument list.</param>
		/// <param name="Default">Default value to return in case no argument is found.</param>
		/// <param name="Value">Static Output value.</param>
		/// <returns>True if found else False.</returns>
		protected static Boolean TryGetArgumentString(IArguments Args, int Index, string Default, out string Value)
		{
			if(Index < Args.Count && Args[Index].IsText)
			{
				Value = Args[Index].Text;
			    return true;
			}
			else
			{
			    Value = Default;
			    return false;
			}
		}       

		/// <summary>
		///     Checks for the argument
		/// </summary>
		/// <param name="Args">Function Argument List.</param>
		/// <param name="Index">Index into the function argument list.</param>
		/// <returns>True if found else False.</returns>
		protected static Boolean IsArgumentPresent(IArguments Args, int Index)
		{
			// An argument that is present but empty counts as missing.
			if (Index < Args.Count && Args[Index].IsEmpty == false)
			{
				return true;
			}

			return false;
		}

    protected Boolean TryGetArgumentNormalBand(IArguments Args, int Index, out Boolean UseStdDev, out Double[] NormalValues)
    {
      if (Index < Args.Count)
      {
        int Rows;
        int Columns;
        Args.GetArrayDimensions(Index, out Rows, out Columns);
        NormalValues = new Double[Rows * Columns];

        // A single cell may be a number or an average marker; a range larger than one cell is read
        // as numbers, column by column.
        if (NormalValues.Length == 1)
        {
          switch (Args[Index].Type)
          {
            case SpreadsheetGear.CustomFunctions.ValueType.Number:
              UseStdDev = false;
              NormalValues[0] = Args[Index].Number;
              break;
            case SpreadsheetGear.CustomFunctions.ValueType.String:
              String s = Args[Index].Text;
              if (s.StartsWith("@AVG") || s.ToLower().StartsWith("average"))
              {
                UseStdDev = true;
                // A bare "@AVG" gives a band value of 0.
                if (s.Length == 4)
                {
                  NormalValues[0] = 0;
                  break;
                }
                // "@AVG1.5" leaves "1.5"; for "average2" the text after the seven characters is
                // taken instead.
                var val = s.Substring(4);

                if (s.ToLower().StartsWith("average") && s.Length > 7)
                {
                  val = s.Substring(7);
                }

                Double normalValue;
                // The number after the marker is parsed with the invariant culture, so "1.5" reads
                // the same on every server whatever its locale; if it does not parse, the value
                // stays 0.
                if (Double.TryParse(val, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out normalValue))
                {
                  NormalValues[0] = normalValue;
                  break;
                }
              }
              else
              {
                UseStdDev = false;
                break;
              }
              break;
            default:
              UseStdDev = false;
              break;
          }
        }
        else
        {
          UseStdDev = false;
          int index = 0;
          for (int c = 0; c < Columns; c++)
          {
            for (int r = 0; r < Rows; r++)
            {
              // Reads Number directly, so cells that are not numbers come out as whatever Number
              // holds for them.
              NormalValues[index] = Args.GetArrayValue(Index, r, c).Number;
              index++;
            }
          }
        }
        return true;
      }
      else
      {
        UseStdDev = false;
        NormalValues = null;
        return false;
      }
    }

    /// <summary>
    /// Same rules as TryGetArgumentNormalBand, but keeps the range's rows and columns as a jagged
    /// array with one inner array per row.
    /// </summary>
    protected Boolean TryGetArgumentNormalBandArray(IArguments Args, int Index, out Boolean UseStdDev, out Double[][] NormalValues)
    {
      if (Index < Args.Count)
      {
        Int32 Rows;
        Int32 Columns;
        Args.GetArrayDimensions(Index, out Rows, out Columns);
        NormalValues = new Double[Rows][];

        // Only a single cell can hold an average marker; any larger range is read as plain
        // numbers.
        if (NormalValues.Length == 1 && Columns == 1)
        {
          NormalValues[0] = new Double[1];
          switch (Args[Index].Type)
          {
            case SpreadsheetGear.CustomFunctions.ValueType.Number:
              UseStdDev = false;
              NormalValues[0][0] = Args[Index].Number;
              break;
            case SpreadsheetGear.CustomFunctions.ValueType.String:
              String s = Args[Index].Text;
              if (s.StartsWith("@AVG") || s.ToLower().StartsWith("average"))
              {
                UseStdDev = true;
                if (s.Length == 4)
                {
                  NormalValues[0][0] = 0;
                  break;
                }
                var val = s.Substring(4);

                if (s.ToLower().StartsWith("average") && s.Length > 7)
                {
                  val = s.Substring(7);
                }

                Double normalValue;
                if (Double.TryParse(val, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out normalValue))
                {
                  NormalValues[0][0] = normalValue;
                  break;
                }
              }
              else
              {
                UseStdDev = false;
                break;
              }
              break;
            default:
              UseStdDev = false;
              break;
          }
        }
        else
        {
          UseStdDev = false;
          int index = 0;
          for (int r = 0; r < Rows; r++)
          {
            NormalValues[r] = new Double[Columns];
            for (int c = 0; c < Columns; c++)
            {
              NormalValues[r][c] = Args.GetArrayValue(Index, r, c).Number;
              index++;
            }
          }
        }
        return true;
      }
      else
      {
        UseStdDev = false;
        NormalValues = null;
        return false;
      }
    }
		#endregion

    internal static double[][] CreateDoubleArray(double dbl)
    {
      // Wraps a single value in the jagged shape that the array readers return, one row of one
      // value.
      double[][] result = { new double[1] };
      result[0][0] = dbl;
      return result;
    }

    internal static double?[][] CreateNullableDoubleArray(double? dbl)
    {
      double?[][] result = { new double?[1] };
      result[0][0] = dbl;
      return result;
    }
	}
}
