/*
 * Implements the cube worksheet functions as SpreadsheetGear custom functions that pass their
 * arguments to a shared Queries object and write its answer into the cell. Each EvaluateImpl
 * follows the same order. It rejects error arguments, checks the types of the mandatory and
 * optional arguments, and reads whichever optional arguments were supplied. It then calls Queries
 * with the caller from GetCaller and signals the function runtime when RaiseEvents is set. Any
 * exception along the way is logged at verbose level and turned into #N/A. The KPI member function
 * skips all of this and always yields #N/A.
 */
using System;
using System.Linq;
using SpreadsheetGear;
using SpreadsheetGear.CustomFunctions;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;

#pragma warning disable 1591
namespace TalmeVio.Web.SpreadsheetFunctions.ExcelFunctions
{
    internal class CubeKpiMember : ExcelCubeFunctionBase
    {
        private const string funcName = "CubeKpiMember";

        /// <summary>
        /// When prefixName is true the registered name becomes "_xlfn.CubeKpiMember", the form
        /// newer Excel functions take in saved formulas; otherwise the bare name is used. Every
        /// constructor in this file builds its name the same way.
        /// </summary>
        internal CubeKpiMember(FunctionRuntime FuncRuntime, bool prefixName) : base(FuncRuntime, (prefixName ? "_xlfn." : "") + funcName, Volatility.NonVolatile, ValueType.Text)
        {
        }

        // No KPI member query exists, so the cell shows #N/A as the base class's failed checks do.
        protected override void EvaluateImpl(IArguments arguments, IValue result) => result.Error = ValueError.NA;
    }

    internal class CubeMember : ExcelCubeFunctionBase
    {
        private const string funcName = "CubeMember";

        protected override void EvaluateImpl(IArguments arguments, IValue result)
        {
            try
            {
                if (!CheckForErrors(arguments, result, false))
                    return;

                // Arguments 0 and 1 must both be text; on a failed check the method returns
                // without writing result itself.
                if (!CheckMandatoryArguments(arguments, result, new int[] { 0, 1 }, new ValueType[] { ValueType.Text, ValueType.Text }))
                    return;

                if (!CheckOptionalArguments(arguments, result, new int[] { 2 }, new ValueType[] { ValueType.Text }))
                    return;

                // The third argument is optional; when it is absent, GetMember receives null
                // rather than an empty string.
                string arg = null;
                if (arguments.Count >= 3)
                    arg = arguments[2].Text;

                // Argument order differs from the other Queries calls here: connection and
                // expression come first and the caller last, with no function name passed.
                result.Text = Queries.GetMember(arguments[0].Text, arguments[1].Text, arg, GetCaller(arguments));

                // The event is signalled only after the result is set, so an early return or an
                // exception never raises it.
                if (this.RaiseEvents)
                    this.FuncRuntime.SignalFunctionCalled(this, arguments);
            }
            catch (Exception ex)
            {
                // Exceptions from Queries or the argument checks end here: the cell shows #N/A and
                // the detail goes only to the verbose log.
                Logger.Verbose(ex, "Exception in function {Name}", Name);
                result.Error = ValueError.NA;
            }
        }


        internal CubeMember(FunctionRuntime FuncRuntime, bool prefixName) : base(FuncRuntime, (prefixName ? "_xlfn." : "") + funcName, Volatility.NonVolatile, ValueType.Text)
        {
        }

    }

    internal class CubeMemberProperty : ExcelCubeFunctionBase
    {
        private const string funcName = "CubeMemberProperty";

        protected override void EvaluateImpl(IArguments arguments, IValue result)
        {
            try
            {
                if (!CheckForErrors(arguments, result, false))
                    return;
                if (!CheckMandatoryArguments(arguments, result, new int[] { 0, 1, 2 }, new ValueType[] { ValueType.Text, ValueType.Text, ValueType.Text }))
                    return;

                // The caller and the function name as written in the formula go ahead of the three
                // text arguments.
                result.Text = Queries.GetMemberProp(GetCaller(arguments), arguments.CurrentFunctionName, arguments[0].Text, arguments[1].Text, arguments[2].Text);

                if (this.RaiseEvents)
                    this.FuncRuntime.SignalFunctionCalled(this, arguments);
            }
            catch (Exception ex)
            {
                Logger.Verbose(ex, "Exception in function {Name}", Name);
                result.Error = ValueError.NA;
            }
        }

        internal CubeMemberProperty(FunctionRuntime FuncRuntime, bool prefixName) : base(FuncRuntime, (prefixName ? "_xlfn." : "") + funcName, Volatility.NonVolatile, ValueType.Text)
        {
        }
    }

    internal class CubeRankedMember : ExcelCubeFunctionBase
    {

        private const string funcName = "CubeRankedMember";

        protected override void EvaluateImpl(IArguments arguments, IValue result)
        {
            try
            {
                if (!CheckForErrors(arguments, result, false))
                    return;

                // Argument 2 is the rank and must be a number; argument 3 is an optional text.
                if (!CheckMandatoryArguments(arguments, result, new int[] { 0, 1, 2 }, new ValueType[] { ValueType.Text, ValueType.Text, ValueType.Number }))
                    return;

                if (!CheckOptionalArguments(arguments, result, new int[] { 3 }, new ValueType[] { ValueType.Text }))
                    return;

                string arg = null;
                if (arguments.Count >= 4)
                    arg = arguments[3].Text;

                // The rank is cast to int, which truncates toward zero: 2.9 becomes 2 and -0.5
                // becomes 0.
                result.Text = Queries.GetRankedMember(GetCaller(arguments), arguments.CurrentFunctionName, arguments[0].Text, arguments[1].Text, (int)arguments[2].Number, arg);

                if (RaiseEvents)
                    FuncRuntime.SignalFunctionCalled(this, arguments);
            }
            catch (Exception ex)
            {
                Logger.Verbose(ex, "Exception in function {Name}", Name);
                result.Error = ValueError.NA;
            }
        }

        internal CubeRankedMember(FunctionRuntime FuncRuntime, bool prefixName) : base(FuncRuntime, (prefixName ? "_xlfn." : "") + funcName, Volatility.NonVolatile, ValueType.Text)
        {
        }
    }

    internal class CubeSet : ExcelCubeFunctionBase
    {

        private const string funcName = "CubeSet";

        protected override void EvaluateImpl(IArguments arguments, IValue result)
        {
            try
            {
                if (!CheckForErrors(arguments, result, false))
                    return;

                if (!CheckMandatoryArguments(arguments, result, new int[] { 0, 1 }, new ValueType[] { ValueType.Text, ValueType.Text }))
                    return;

                // Optional positions 2, 3 and 4 are checked as text, number and text.
                if (!CheckOptionalArguments(arguments, result, new int[] { 2, 3, 4 }, new ValueType[] { ValueType.Text, ValueType.Number, ValueType.Text }))
                    return;

                // Values used for missing optional arguments: null for the texts and 0 for the
                // number.
                string arg3 = null;
                int arg4 = 0;
                string arg5 = null;

                // Optional values are filled by position, so a later one is never read without the
                // earlier ones; with 4 arguments, arg3 and arg4 are set and arg5 stays null.
                if (arguments.Count >= 5)
                {
                    arg3 = arguments[2].Text;
                    arg4 = (int)arguments[3].Number;
                    arg5 = arguments[4].Text;
                }
                else if (arguments.Count == 4)
                {
                    arg3 = arguments[2].Text;
                    arg4 = (int)arguments[3].Number;
                }
                else if (arguments.Count == 3)
                {
                    arg3 = arguments[2].Text;
                }

                result.Text = Queries.GetSet(GetCaller(arguments), arguments.CurrentFunctionName, arguments[0].Text, arguments[1].Text, arg3, arg4, arg5);

                if (RaiseEvents)
                    FuncRuntime.SignalFunctionCalled(this, arguments);
            }
            catch (Exception ex)
            {
                Logger.Verbose(ex, "Exception in function {Name}", Name);
                result.Error = ValueError.NA;
            }
        }


        internal CubeSet(FunctionRuntime FuncRuntime, bool prefixName) : base(FuncRuntime, (prefixName ? "_xlfn." : "") + funcName, Volatility.NonVolatile, ValueType.Text)
        {
        }
    }

    internal class CubeSetCount : ExcelCubeFunctionBase
    {

        private const string funcName = "CubeSetCount";
        protected override void EvaluateImpl(IArguments arguments, IValue result)
        {
            try
            {
                if (!CheckForErrors(arguments, result, false))
                    return;

                if (!CheckMandatoryArguments(arguments, result, new int[] { 0 }, new ValueType[] { ValueType.Text }))
                    return;

                // Unlike the other cube functions here, the answer is a number from GetSetCount,
                // written through result.Number.
                result.Number = Queries.GetSetCount(GetCaller(arguments), arguments.CurrentFunctionName, arguments[0].Text);

                if (RaiseEvents)
                    FuncRuntime.SignalFunctionCalled(this, arguments);
            }
            catch (Exception ex)
            {
                Logger.Verbose(ex, "Exception in function {Name}", Name);
                result.Error = ValueError.NA;
            }
        }

        internal CubeSetCount(FunctionRuntime FuncRuntime, bool prefixName) : base(FuncRuntime, (prefixName ? "_xlfn." : "") + funcName, Volatility.NonVolatile, ValueType.Text)
        {
        }
    }

    internal class CubeValue : ExcelCubeFunctionBase
    {
        private const string funcName = "CubeValue";
        protected override void EvaluateImpl(IArguments arguments, IValue result)
        {
            try
            {
                // In metadata-only mode the method returns before any check or query, leaving
                // result unwritten.
                if (FuncRuntime.MetadataOnly)
                    return;

                // Passing true for allowArrayArguments lets array arguments through the error
                // check; every other cube function here passes false.
                if (!CheckForErrors(arguments, result, true))
                    return;

                if (!CheckMandatoryArguments(arguments, result, new int[] { 0 }, new ValueType[] { ValueType.Text }))
                    return;

                string connection = arguments[0].Text;

                // Every argument after the connection (start index 1, count Count - 1) is gathered
                // as a string, so any number of member expressions can follow.
                string[] parameters = GetAllStrings(arguments, 1, arguments.Count - 1, false);
                double? qvalue;
                string qtext;
                // The return value tells which out value to use: qvalue for Number, qtext for any
                // type other than Working.
                TalmeVio.SpreadsheetFunctions.LookupReturnTypes type = Queries.Lookup(GetCaller(arguments), arguments.CurrentFunctionName, connection, parameters, out qvalue, out qtext);

                if (type == TalmeVio.SpreadsheetFunctions.LookupReturnTypes.Working)
                {
                    // Working means no answer yet; the cell gets whatever SetResultToWorking
                    // writes instead of a value.
                    SetResultToWorking(result);
                }
                else if (type == TalmeVio.SpreadsheetFunctions.LookupReturnTypes.Number)
                {
                    // A Number result with no value is shown as an empty string, not as 0.
                    if (!qvalue.HasValue)
                        result.Text = "";
                    else
                        result.Number = qvalue.Value;
                }
                else
                    result.Text = qtext;

                if (RaiseEvents)
                    FuncRuntime.SignalFunctionCalled(this, arguments);
            }
            catch (Exception ex)
            {
                Logger.Verbose(ex, "Exception in function {Name}", Name);
                result.Error = ValueError.NA;
            }
        }

        /// <summary>
        /// Registered with ValueType.Number, while the other cube functions in this file are
        /// registered as text.
        /// </summary>
        internal CubeValue(FunctionRuntime FuncRuntime, bool prefixName) : base(FuncRuntime, (prefixName ? "_xlfn." : "") + funcName, Volatility.NonVolatile, ValueType.Number)
        {
        }
    }

    /// <summary>
    /// Shared base for the cube functions, adding an error check that reports #N/A.
    /// </summary>
    internal abstract class ExcelCubeFunctionBase : FunctionWithFuncRuntime
    {
        internal ExcelCubeFunctionBase(FunctionRuntime FuncRuntime, string name, Volatility volatility, ValueType returnType) :
            base(FuncRuntime, name, volatility, returnType)
        {
        }

        /// <summary>
        /// Calls the base CheckForErrors with an empty string as its third argument and, on
        /// failure, overwrites result with #N/A so every cube function reports the same error.
        /// </summary>
        protected bool CheckForErrors(IArguments arguments, IValue result, bool allowArrayArguments)
        {
            bool rv = CheckForErrors(arguments, result, "", allowArrayArguments);
            if (!rv)
                result.Error = ValueError.NA;
            return rv;
        }
    }
}
