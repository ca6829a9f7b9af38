/*
 * Adapts a model-level IFunction so SpreadsheetGear can call it as a custom function. The
 * constructor copies the function's name, volatility and return type, casting between the two enum
 * sets. Each Evaluate wraps SpreadsheetGear's arguments and result in thin adapters that forward
 * their members to the underlying objects. The Workbook given to the constructor is shared by all
 * calls, and the arguments adapter uses it to resolve the current worksheet by name and to record
 * two-pass cells. The unwrap methods recover the SpreadsheetGear objects from adapters built here.
 */
using System;
using TalmeVio.Extensions;
using TalmeVio.Model;
using TalmeVio.Web.Extensions.Functions;
using ValueType = TalmeVio.Web.Extensions.Functions.ValueType;

namespace TalmeVio.Web.SpreadsheetFunctions.Extensions
{
  /// <summary>
  /// Delegates calls in the <see cref="TalmeVio.Extensions" /> namespace to the truly extensible functions
  /// </summary>
  public class FunctionWrapper : SpreadsheetGear.CustomFunctions.Function
  {
    /// <summary>
    /// Model workbook handed to every arguments adapter; set once in the constructor.
    /// </summary>
    private Workbook _book;
    private IFunction _func;

    /// <summary>
    /// Constructs an instance of FunctionWrapper.
    /// </summary>
    /// <param name="book">Model Workbook</param>
    /// <param name="func">Formula function</param>
    public FunctionWrapper(Workbook book, IFunction func)
      : base(func.Name, TranslateEnum(func.Volatility), TranslateEnum(func.ReturnType))
    {
      _book = book;
      _func = func;
    }

    /// <inheritdoc />
    public override void Evaluate(SpreadsheetGear.CustomFunctions.IArguments arguments, SpreadsheetGear.CustomFunctions.IValue result)
    {
      // New adapters are built for every call, and with no try/catch here, exceptions from the
      // wrapped function propagate out of Evaluate.
      _func.Evaluate(WrapArguments(_book, arguments), WrapValue(result));
    }

    internal static IArguments WrapArguments(Workbook book, SpreadsheetGear.CustomFunctions.IArguments arguments)
    {
      return new ArgumentsWrapper(book, arguments);
    }

    internal static IValue WrapValue(SpreadsheetGear.CustomFunctions.IValue value)
    {
      return new ValueWrapper(value);
    }

    internal static SpreadsheetGear.CustomFunctions.IArguments UnwrapArguments(IArguments arguments)
    {
      // The cast succeeds only for adapters built by WrapArguments; any other IArguments
      // implementation throws InvalidCastException, and UnwrapValue behaves the same for
      // ValueWrapper.
      return ((ArgumentsWrapper)arguments).Arguments;
    }

    internal static SpreadsheetGear.CustomFunctions.IValue UnwrapValue(IValue value)
    {
      return ((ValueWrapper)value).Value;
    }

    /// <summary>
    /// The six overloads are chosen by parameter type, one per direction for volatility, value type
    /// and error.
    /// </summary>
    private static SpreadsheetGear.CustomFunctions.Volatility TranslateEnum(Volatility val)
    {
      // They're both exactly the same
      return (SpreadsheetGear.CustomFunctions.Volatility)val;
    }

    private static SpreadsheetGear.CustomFunctions.ValueType TranslateEnum(ValueType val)
    {
      // They're both exactly the same
      return (SpreadsheetGear.CustomFunctions.ValueType)val;
    }

    private static SpreadsheetGear.ValueError TranslateEnum(ValueError val)
    {
      // They're both exactly the same
      return (SpreadsheetGear.ValueError)val;
    }

    private static Volatility TranslateEnum(SpreadsheetGear.CustomFunctions.Volatility val)
    {
      // They're both exactly the same
      return (Volatility)val;
    }

    private static ValueType TranslateEnum(SpreadsheetGear.CustomFunctions.ValueType val)
    {
      // They're both exactly the same
      return (ValueType)val;
    }

    private static ValueError TranslateEnum(SpreadsheetGear.ValueError val)
    {
      // They're both exactly the same
      return (ValueError)val;
    }

    private class ArgumentsWrapper : IArguments
    {
      private Workbook _book;
      private SpreadsheetGear.CustomFunctions.IArguments _arguments;

      internal SpreadsheetGear.CustomFunctions.IArguments Arguments { get { return _arguments; } }

      internal ArgumentsWrapper(Workbook book, SpreadsheetGear.CustomFunctions.IArguments arguments)
      {
        _book = book;
        _arguments = arguments;
      }

      public int Count { get { return _arguments.Count; } }

      public int CurrentColumn { get { return _arguments.CurrentColumn; } }
      public string CurrentFormula { get { return _arguments.CurrentFormula; } }
      public string CurrentFunctionName { get { return _arguments.CurrentFunctionName; } }
      public int CurrentRow { get { return _arguments.CurrentRow; } }

      public IWorksheet CurrentWorksheet
      {
        // Maps SpreadsheetGear's current sheet to the model workbook's sheet with the same name,
        // so the lookup depends on both workbooks sharing sheet names.
        get { return _book.Worksheets[_arguments.CurrentWorksheet.Name]; }
      }

      public IValue this[int index]
      {
        // Each index access builds a new ValueWrapper around the SpreadsheetGear value.
        get { return WrapValue(_arguments[index]); }
      }

      public void ClearError()
      {
        _arguments.ClearError();
      }

      public void GetArrayDimensions(int index, out int rows, out int columns)
      {
        _arguments.GetArrayDimensions(index, out rows, out columns);
      }

      public bool GetArrayFormulaInfo(ref int row1, ref int col1, ref int row2, ref int col2)
      {
        return _arguments.GetArrayFormulaInfo(ref row1, ref col1, ref row2, ref col2);
      }

      public IValue GetArrayValue(int index, int row, int column)
      {
        return WrapValue(_arguments.GetArrayValue(index, row, column));
      }

      public bool GetLogical(int index)
      {
        return _arguments.GetLogical(index);
      }

      public double GetNumber(int index)
      {
        return _arguments.GetNumber(index);
      }

      public string GetText(int index)
      {
        return _arguments.GetText(index);
      }

      public void RegisterTwoPassFunction()
      {
        // Records the calling cell with the model workbook by sheet name, row and column, passing
        // false as the last flag, rather than registering anything with SpreadsheetGear.
        _book.AddTwoPassCell(_arguments.CurrentWorksheet.Name, _arguments.CurrentRow, _arguments.CurrentColumn, false);
      }
    }

    private class ValueWrapper : IValue
    {
      private SpreadsheetGear.CustomFunctions.IValue _value;

      internal SpreadsheetGear.CustomFunctions.IValue Value { get { return _value; } }

      internal ValueWrapper(SpreadsheetGear.CustomFunctions.IValue value)
      {
        _value = value;
      }

      public ValueError Error
      {
        // Errors are translated in both directions, so code using the adapter never handles
        // SpreadsheetGear's error type.
        get { return TranslateEnum(_value.Error); }
        set { _value.Error = TranslateEnum(value); }
      }

      public bool IsEmpty { get { return _value.IsEmpty; } }
      public bool IsError { get { return _value.IsError; } }
      public bool IsLogical { get { return _value.IsLogical; } }
      public bool IsNumber { get { return _value.IsNumber; } }
      public bool IsText { get { return _value.IsText; } }

      public bool Logical
      {
        get { return _value.Logical; }
        set { _value.Logical = value; }
      }

      public double Number
      {
        get { return _value.Number; }
        set { _value.Number = value; }
      }

      public string Text
      {
        get { return _value.Text; }
        set { _value.Text = value; }
      }

      /// <summary>
      /// Type is translated to the model ValueType; the setters above write straight through to the
      /// SpreadsheetGear value.
      /// </summary>
      public ValueType Type { get { return TranslateEnum(_value.Type); } }

      public void SetArray(double[,] numbers)
      {
        _value.SetArray(numbers);
      }

      public void SetArray(object[,] values)
      {
        _value.SetArray(values);
      }

      public void SetEmpty()
      {
        _value.SetEmpty();
      }
    }
  }
}
