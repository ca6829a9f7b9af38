using System;
using System.Collections.Generic;
using System.Linq;
using SpreadsheetGear;
using SpreadsheetGear.CustomFunctions;
using TalmeVio.SpreadsheetFunctions;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;


namespace TalmeVio.Web.SpreadsheetFunctions
{
    /// <summary>
    /// This is a shared base class for the other functions.  The base class includes some
    /// useful parameter checking methods, helpers to read argument values and arrays, and an implementation
    /// of IFunction.Evaluate that passes the call on to EvaluateImpl.
    /// </summary>
    internal abstract class Function : SpreadsheetGear.CustomFunctions.Function
    {
        /// <summary>
        /// Resolved lazily on first use from ServiceProvider.Current rather than in the
        /// constructor, so a function instance can be built before the service provider is ready.
        /// </summary>
        private TalmeVioLogger _logger;
        private bool m_RaiseEvents;
        private object _logCreateLock = new object();

        internal Function(string name, Volatility volatility, ValueType returnType)
            : base(name, volatility, returnType)
        {
            
        }

        public override void Evaluate(IArguments arguments, IValue result)
        {
            // All evaluation goes through EvaluateImpl, which derived functions must implement;
            // this override adds nothing before or after the call.
            EvaluateImpl(arguments, result);
            
        }

        protected abstract void EvaluateImpl(IArguments arguments, IValue result);

        /// <summary>
        /// Virtual so a derived function can supply its own logger instead of the one resolved from
        /// the service provider.
        /// </summary>
        protected virtual TalmeVioLogger Logger //so can be overriden
        {
            get
            {
                if (_logger == null)
                {
                    // Double-checked locking so concurrent evaluations create only one logger
                    // instance; the inner null test stops a second thread from replacing the
                    // logger the first one just set.
                    lock (_logCreateLock)
                    {
                        if (_logger == null)
                        {
                            _logger = ServiceProvider.Current.GetInstance<TalmeVioLogger>();
                        }
                    }
                }
                return _logger;
            }
        }

        public bool RaiseEvents
        {
            get { return m_RaiseEvents; }
            set { m_RaiseEvents = value; }
        }

        /// <summary>
        /// Returns a FormulaCell that references the cell where this function is being called from
        /// </summary>
        /// <param name="arguments"></param>
        /// <returns></returns>
        protected FormulaCell GetCaller(IArguments arguments)
        {
            // Captures the formula, sheet name, column and row of the calling cell at the time of
            // the call, so it must be read while the arguments are still current.
            return new FormulaCell(arguments.CurrentFormula, arguments.CurrentWorksheet.Name, arguments.CurrentColumn, arguments.CurrentRow);
        }

        protected  void SetResultToValue(IValue result, IValue value)
        {
                        // Copies by the source type; any type not listed here falls to the default
                        // branch and leaves result untouched.
                        switch (value.Type)
            {
                case ValueType.Number:
                    result.Number = value.Number;
                    break;

                case ValueType.Text:
                    result.Text = value.Text;
                    break;

                case ValueType.Logical:
                    result.Logical = value.Logical;
                    break;

                case ValueType.Error:
                    result.Error = value.Error;
                    break;

                case ValueType.Empty:
                    result.SetEmpty();
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Checks the arguments for NA! #DIV/0! and others and sets result to the text provided if any values are an error.
        /// </summary>
        /// <param name="arguments"></param>
        /// <param name="result"></param>
        /// <param name="ErrorText">The value to set result to if an error is found</param>
        /// <param name="allowArrayArguments">set this to true if your code can accept arguments as an array value</param>
        /// <returns></returns>
        protected static bool CheckForErrors(IArguments arguments, IValue result, string ErrorText, bool allowArrayArguments)
        {
            // Checks every argument, from position 0 to Count - 1, with no error types allowed;
            // when there are no arguments the loop never runs and the method returns true.
            return CheckForErrors(arguments, result, ErrorText, 0, arguments.Count - 1, allowArrayArguments);
        }

        /// <summary>
        /// Returns false and sets result to ErrorText on the first error not in
        /// allowableErrorTypes; a null list means every error fails. Both from and to are inclusive
        /// positions.
        /// </summary>
        protected static bool CheckForErrors(IArguments arguments, IValue result, string ErrorText, int from, int to, bool allowArrayArguments, ValueError[] allowableErrorTypes = null)
        {
            HashSet<ValueError> allowedErrorHash = null;
            if (allowableErrorTypes != null)
                allowedErrorHash = new HashSet<ValueError>(allowableErrorTypes);
            for (int pos = from; pos <= to; pos++)
            {
                if (allowArrayArguments)
                {
                    int col, rows;
                    // The out parameters come back in the order rows then columns, so the local
                    // names here are swapped from what the call order suggests.
                    arguments.GetArrayDimensions(pos, out rows, out col);
                    for (int row = 0; row < rows; row++)
                        for (int c = 0; c < col; c++)
                        {
                            IValue a = arguments.GetArrayValue(pos, row, c);
                            if (a.IsError)
                            {
                                // ClearError runs before the allowed-error test, so an allowed
                                // error is also cleared and the scan goes on to the next cell.
                                arguments.ClearError();
                                if (allowedErrorHash == null || !allowedErrorHash.Contains(a.Error))
                                {
                                    result.Text = ErrorText;
                                    return false;
                                }
                            }
                        }
                }
                else
                {
                    // Reading a multi-cell argument by index gives a single value only, so errors
                    // in other cells of a range are seen only when allowArrayArguments is true.
                    IValue a = arguments[pos];
                    if (a.IsError)
                    {
                        arguments.ClearError();
                        if (allowedErrorHash == null || !allowedErrorHash.Contains(a.Error))
                        {
                            result.Text = ErrorText;
                            return false;
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Checks that the arguments are of the correct type.  An empty value will set the function to fail.
        /// </summary>
        /// <param name="arguments"></param>
        /// <param name="result"></param>
        /// <param name="ArgumentPositions"></param>
        /// <param name="Types"></param>
        /// <returns></returns>
        protected static bool CheckMandatoryArguments(IArguments arguments, IValue result, int[] ArgumentPositions, ValueType[] Types)
        {
            return CheckArgumentTypes(arguments, result, ArgumentPositions, Types, false);
        }


        /// <summary>
        /// Checks that the argument if supplied is of the correct type.  Sets result to '#args!' for a type mismatch but an
        /// empty value is allowed
        /// </summary>
        /// <param name="arguments"></param>
        /// <param name="result"></param>
        /// <param name="ArgumentPosition"></param>
        /// <param name="Type"></param>
        /// <returns></returns>
        protected static bool CheckOptionalArgument(IArguments arguments, IValue result, int ArgumentPosition, ValueType Type)
        {
            return CheckArgumentTypes(arguments, result, new int[] { ArgumentPosition }, new ValueType[] { Type }, true);
        }


        /// <summary>
        /// Checks that the arguments are of the correct type if supplied. Sets result to '#args!' for a type mismatch but empty
        /// values are allowed.
        /// </summary>
        /// <param name="arguments"></param>
        /// <param name="result"></param>
        /// <param name="ArgumentPositions"></param>
        /// <param name="Types"></param>
        /// <returns></returns>
        protected static bool CheckOptionalArguments(IArguments arguments, IValue result, int[] ArgumentPositions, ValueType[] Types)
        {
            return CheckArgumentTypes(arguments, result, ArgumentPositions, Types, true);
        }

        /// <summary>
        /// This overload checks each argument from a given argument up to the end of the arguments list and checks
        /// that each argument is of a given type.
        /// </summary>
        /// <param name="arguments"></param>
        /// <param name="result"></param>
        /// <param name="StartPos"></param>
        /// <param name="Type"></param>
        /// <returns></returns>
        protected bool CheckOptionalArguments(IArguments arguments, IValue result, int StartPos, ValueType Type)
        {
            // If StartPos equals Count the arrays are empty and the result is true. If StartPos is
            // beyond Count the method also returns true without checking anything.
            if (arguments.Count >= StartPos)
            {
                int[] argPositions = new int[arguments.Count - StartPos];
                ValueType[] types = new ValueType[argPositions.Length];
                for (int i = 0; i < argPositions.Length; i++)
                {
                    argPositions[i] = i + StartPos;
                    types[i] = Type;
                }
                return CheckArgumentTypes(arguments, result, argPositions, types, true);
            }
            return true;
        }

        /// <summary>
        /// Checks that the arguments are of the types defined by Types.  If an argument is not valid sets result to
        /// the text '#args!'.  requires Argumentpositions and Types be the same length
        /// </summary>
        /// <param name="arguments"></param>
        /// <param name="result"></param>
        /// <param name="ArgumentPositions">the 0 based arguments to check</param>
        /// <param name="Types"></param>
        /// <param name="AllowMissing">Whether to check empty values</param>
        /// <returns></returns>
        private static bool CheckArgumentTypes(IArguments arguments, IValue result, int[] ArgumentPositions, SpreadsheetGear.CustomFunctions.ValueType[] Types, bool AllowMissing)
        {
            int count = arguments.Count;
            for (int i = 0; i < ArgumentPositions.Length; i++)
            {
                int position = ArgumentPositions[i];
                // A position past the end of the argument list counts the same as an empty value.
                // For example, with 2 arguments, position 3 is treated as missing.
                if (position >= count || arguments[position].IsEmpty)
                {
                    if (!AllowMissing)
                    {
                        result.Text = "#args!";
                        return false;
                    }
                }
                else if (arguments[position].Type != Types[i])
                {
                    result.Text = "#args!";
                    return false;
                }
            }
            return true;

        }

        /// <summary>
        /// Retrieves a boolean value from a value either value or converting it
        /// </summary>
        /// <param name="val"></param>
        /// <returns></returns>
        protected static bool GetBoolValue(IValue val)
        {
            switch (val.Type)
            {
                case ValueType.Empty:
                    return false;

                case ValueType.Logical:
                    return val.Logical;

                case ValueType.Number:
                    // Any non-zero number gives true; 0 gives false.
                    return Convert.ToBoolean(val.Number);

                case ValueType.Error:
                    return false;
                
                default:
                    // Only the text "True" or "False" in any case converts; any other text throws
                    // FormatException.
                    return Convert.ToBoolean(val.Text);
            }
        }

        protected static double GetDoubleValue(IValue val)
        {
            switch (val.Type)
            {
                case ValueType.Empty:
                    return 0;
                case ValueType.Logical:
                    return val.Logical ? 1 : 0;
                case ValueType.Number:
                    return val.Number;
                case ValueType.Error:
                    // An error becomes the numeric value of its ValueError member, not 0, so an
                    // error still converts to a number instead of throwing.
                    return (int)val.Error;
                default:
                    // The text is parsed with the current culture, and text that is not a number
                    // throws FormatException.
                    return Convert.ToDouble(val.Text);
            }
        }

        protected static string GetStringValue(IValue val)
        {
            switch (val.Type)
            {
                case ValueType.Empty:
                    return "";
                case ValueType.Logical:
                    return val.Logical.ToString();
                case ValueType.Number:
                    // Uses the current culture, so the decimal separator in the output depends on
                    // the server locale.
                    return val.Number.ToString();
                case ValueType.Error:
                    return val.Error.ToString();
                default:
                    return val.Text;
            }
        }

        protected static object GetObjectValue(IArguments args, int idx)
        {
            int rows, cols;
            args.GetArrayDimensions(idx, out rows, out cols);
            // A single cell reads the plain argument; for a range, only the top-left cell is used.
            if (rows == 1 && cols == 1)
            {
                return Function.GetObjectValue(args[idx]);
            }
            else
            {
                return Function.GetObjectValue(args.GetArrayValue(idx, 0, 0)); //we only want the first cell
            }
        }

        protected static object GetObjectValueOrArray(IArguments args, int idx)
        {
            int rows, cols;
            args.GetArrayDimensions(idx, out rows, out cols);
            if (rows == 1 && cols == 1)
            {
                return Function.GetObjectValue(args[idx]);
            }
            else
            {
                // A multi-cell range becomes an object[rows, cols] array, with empty cells stored
                // as null.
                var array = new object[rows, cols];
                for (int i = 0; i < rows; i++)
                    for (int j = 0; j < cols; j++)
                        array[i, j] = Function.GetObjectValue(args.GetArrayValue(idx, i, j));
                return array;
            }
        }

        protected static object[,] GetArray(IArguments args, int idx)
        {
            object a = Function.GetObjectValueOrArray(args, idx);
            // A single value is wrapped in a 1x1 array so callers always get an object[,] back.
            object[,] arr = a as object[,];
            if (arr == null)
            {
                arr = new object[1, 1];
                arr[0, 0] = a;
            }
            return arr;
        }

        /// <summary>
        /// Empty becomes null, and an error becomes the boxed ValueError value, so callers can tell
        /// an error apart from its text.
        /// </summary>
        protected static object GetObjectValue(IValue val)
        {
            switch (val.Type)
            {
                case ValueType.Empty:
                    return null;
                case ValueType.Logical:
                    return val.Logical;
                case ValueType.Number:
                    return val.Number;
                case ValueType.Error:
                    return val.Error;
                default:
                    return val.Text;
            }
        }

        protected static void CopyValue(IValue from, IValue to)
        {
            switch (from.Type)
            {
                case ValueType.Empty:
                    to.SetEmpty();
                    break;

                case ValueType.Number:
                    to.Number = from.Number;
                    break;

                case ValueType.Logical:
                    to.Logical = from.Logical;
                    break;

                case ValueType.Error:
                    to.Error = from.Error;
                    break;

                default:
                    // Any type not listed above is written as text.
                    to.Text = Function.GetStringValue(from);
                    break;
            }
        }

        protected static string[] GetAllStrings(IArguments args, int from, int to, bool allowBlanks)
        {
            var list = new List<string>();
            string s;
            // from and to are inclusive, and ranges are flattened row by row, left to right.
            for (int i = from; i <= to; i++)
            {
                int rows, cols;
                args.GetArrayDimensions(i, out rows, out cols);
                if (rows == 1 && cols == 1)
                {
                    s = Function.GetStringValue(args[i]);
                    // With allowBlanks false, both empty cells and cells holding empty text are
                    // dropped, because both give "".
                    if (allowBlanks || !string.IsNullOrEmpty(s))
                        list.Add(s);
                }
                else
                {
                    for (int j = 0; j < rows; j++)
                        for (int k = 0; k < cols; k++)
                        {
                            s=Function.GetStringValue(args.GetArrayValue(i, j, k));
                            if (allowBlanks || !string.IsNullOrEmpty(s))
                                list.Add(s);
                        }
                }
            }

            return list.ToArray();
        }

        protected static object[] GetAllObjects(IArguments args, int from, int to, bool allowBlanks)
        {
            var list = new List<object>();
            object o;
            for (int i = from; i <= to; i++)
            {
                int rows, cols;
                args.GetArrayDimensions(i, out rows, out cols);
                if (rows == 1 && cols == 1)
                {
                    o = Function.GetObjectValue(args[i]);
                    // Only empty cells become null here, so with allowBlanks false an empty-text
                    // cell is still kept, unlike in GetAllStrings.
                    if (allowBlanks || o != null)
                        list.Add(o);
                }
                else
                {
                    for (int j = 0; j < rows; j++)
                        for (int k = 0; k < cols; k++)
                        {
                            o = Function.GetObjectValue(args.GetArrayValue(i, j, k));
                            if (allowBlanks || o != null)
                                list.Add(o);
                        }
                }
            }

            return list.ToArray();
        }

    }
}
