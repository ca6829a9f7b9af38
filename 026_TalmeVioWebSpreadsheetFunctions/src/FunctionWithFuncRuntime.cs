using System;

using TalmeVio.SpreadsheetFunctions.Client;

using SSG = SpreadsheetGear;

namespace TalmeVio.Web.SpreadsheetFunctions
{
    /// <summary>
    /// A base class for functions with access to the FunctionRuntime
    /// </summary>
    abstract class FunctionWithFuncRuntime : Function
    {
        internal FunctionRuntime FuncRuntime { get; private set; }
        internal QueryEngine Queries { get { return FuncRuntime.Queries; } }

        protected override TalmeVioLogger Logger => FuncRuntime.Logger;

        internal FunctionWithFuncRuntime(FunctionRuntime funcRuntime, string name, SSG.CustomFunctions.Volatility volatility, SSG.CustomFunctions.ValueType returnType)
            : base(name, volatility, returnType)
        {
            FuncRuntime = funcRuntime;
        }

        /// <summary>
        /// Update the TaskThreadContext while this Custom Function is running
        /// </summary>
        public override void Evaluate(SSG.CustomFunctions.IArguments arguments, SSG.CustomFunctions.IValue result)
        {
            // The query engine's thread context is in force only while the base evaluation runs.
            // Disposing the using block restores it, even if evaluation throws.
            using (TaskThreadContext.Update(Queries.TaskThreadContext))
                base.Evaluate(arguments, result);
        }

        /// <summary>
        /// Set the return result to the Working value
        /// </summary>
        protected void SetResultToWorking(SSG.CustomFunctions.IValue result)
        {
            result.Number = FuncRuntime.GetWorkingReturnValue();
        }

        /// <summary>
        /// Set the result array size to something correct and then set all elements to the Working value
        /// </summary>
        protected void SetResultArrayToWorking(SSG.CustomFunctions.IValue result, SSG.CustomFunctions.IArguments arguments)
        {
            int rowFirst = -1, columnFirst = -1, rowLast = -1, columnLast = -1;
            // This reports whether the call sits in an array formula. The bounds are inclusive, so
            // rows 2 to 4 give an array of 3 rows.
            if (arguments.GetArrayFormulaInfo(ref rowFirst, ref columnFirst, ref rowLast, ref columnLast))
            {
                // Every element of the array is set to the working value.
                double[,] shape = new double[rowLast - rowFirst + 1, columnLast - columnFirst + 1];
                for (int r = 0; r < shape.GetLength(0); r++)
                    for (int c = 0; c < shape.GetLength(1); c++)
                        shape[r, c] = FuncRuntime.GetWorkingReturnValue();
                result.SetArray(shape);
            }
            else
            {
                // Outside an array formula, a single working value is returned instead.
                SetResultToWorking(result);
            }
        }

    }
}
