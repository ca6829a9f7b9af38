/*
 * Kinds of dimension; no values are set, so Other is 0 and the default.
 */
using Newtonsoft.Json;

namespace TalmeVio.Data.Lordanor
{
    enum DimensionType
    {
        Other,
        Measure,
        Account,
        Time,
        Entity,
        Currency,
        Movement,
        DataView,
        Audit,
        Scenario,
        Intercompany
    }
}
