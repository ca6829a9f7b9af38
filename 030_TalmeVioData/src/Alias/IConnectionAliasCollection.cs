/*
 * Try-style lookup of schema aliases by connection and schema GUID.
 */
using System;

namespace TalmeVio.Data.Alias
{
    public interface IConnectionAliasCollection
    {
        bool HasAliases(Connection conn, Guid schema);
        bool TryGetAliases(Connection conn, Guid schema, out SchemaAlias sa);
    }
}
