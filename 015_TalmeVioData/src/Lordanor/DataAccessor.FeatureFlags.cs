/*
 * Adds to the partial DataAccessor a private nested class holding one constant flag name, so only
 * DataAccessor's own code can refer to it.
 */
using TalmeVio.Core;
using TalmeVio.Data.Access;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.MultidimensionalQuery;


namespace TalmeVio.Data.Lordanor
{
    /// <summary>
    /// Data Accessor for Lordanor
    /// </summary>
    public partial class DataAccessor : HttpJsonDataAccessorBase, IRelationalAccessor, IMdqDataAccessor<MemberInfo, int>
    {
        private static class FeatureFlags
        {
            internal const string CellUpdateable = "RAD-680-AXL_UpdatableCell";
        }
    }
}
