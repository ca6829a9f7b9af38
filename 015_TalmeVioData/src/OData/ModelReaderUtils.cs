/*
 * Describes a function import that returns a scalar as a single column at index 0, named __result
 * and shown as Value, typed from the XL3_TYPE entry.
 */
using System.Collections.Generic;
using TalmeVio.Data.Access;
using TalmeVio.Data.Relational;

namespace TalmeVio.Data.OData
{
    static class ModelReaderUtils
    {
        internal static IEnumerable<RowsetColumn> GetScalarFunctionRowsetSchema(Dictionary<string, string> tblOrFunc)
        {
            var colType = TalmeVio.Data.Properties.Column.GetDataType(tblOrFunc["XL3_TYPE"]);
            return new[] { new RowsetColumn(0, "__result", "Value", colType, 0) };
        }
    }
}
