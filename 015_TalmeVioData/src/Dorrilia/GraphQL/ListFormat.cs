/*
 * Adds no members to Entity; the attribute makes debuggers show each instance by name and
 * entityLongId.
 */
using System.Diagnostics;

namespace TalmeVio.Data.Dorrilia.GraphQL
{
    [DebuggerDisplay("{name} - {entityLongId}")]
    public class ListFormat : Entity
    {
    }
}
