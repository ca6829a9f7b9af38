/*
 * Reuses the XL3Lookup evaluation path but queries through LookupRW. When it fires the event, it
 * also passes a leaf flag. The flag is false when workbook writeback is disabled. When
 * CheckLeafData is set, the query decides the flag, and it is false if the query can't tell.
 * Otherwise the flag is true.
 */
using TalmeVio.Data.Access;
using TalmeVio.SpreadsheetFunctions;
using SpreadsheetGear;
using SpreadsheetGear.CustomFunctions;

namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
    internal class XL3LookupRW : XL3Lookup
    {
        /// <summary>
        /// Return the lookup for this cell
        /// </summary>
        protected override LookupReturnTypes Lookup (IArguments arguments, int ConnectionID, string[] hiers, string[] mems, out double? val, out string strVal)
        {
            return Queries.LookupRW(GetCaller(arguments), ConnectionID, hiers, mems, out val, out strVal);
        }

        protected override void FireEvent (IArguments arguments, int ConnectionID)
        {
            // Activate fire event
            if (RaiseEvents)
            {
                bool bIsLeaf;
                // With writeback disabled, leaf status is not queried at all.
                if(!FuncRuntime.Workbook.FormulaOptions.EnabledWriteback)
                    bIsLeaf = false;
                else if (FuncRuntime.Workbook.CheckLeafData)
                {
                    // A failed leaf query is treated as not a leaf.
                    if(!Queries.TryGetIsLeaf(ConnectionID, GetCaller(arguments), out bIsLeaf))
                        bIsLeaf = false;
                }
                else
                    bIsLeaf = true;
                // The three-argument overload carries the leaf flag that the base class event does
                // not send.
                FuncRuntime.SignalFunctionCalled(this, arguments, bIsLeaf);
            }
        }


        #region Construction
        /// <summary>
        /// Constructs an instance of this class
        /// </summary>
        /// <param name="FuncRuntime">the owner</param>
        /// <param name="Prefix">Function name prefix</param>
        internal XL3LookupRW (FunctionRuntime FuncRuntime, string Prefix) : this(FuncRuntime, Prefix, nameof(XL3LookupRW))
        {
        }

        /// <summary>
        /// Forwards the name to the protected XL3Lookup constructor, which adds the prefix.
        /// </summary>
        internal XL3LookupRW (FunctionRuntime FuncRuntime, string Prefix, string Name) : base(FuncRuntime, Prefix, Name)
        {
        }
        #endregion
    }
}
