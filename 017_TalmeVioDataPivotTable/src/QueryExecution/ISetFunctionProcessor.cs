/*
 * Contract for reordering or filtering members, or tuples of members, during query execution.
 */
using System.Collections.Generic;

namespace TalmeVio.Data.PivotTable.QueryExecution
{
    interface ISetFunctionProcessor
    {
        IEnumerable<object> Process(IEnumerable<object> members);

        IEnumerable<object[]> Process(IEnumerable<object[]> tuples);
    }
}
