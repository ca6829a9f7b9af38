using System;
using System.Collections.Generic;
using System.IO;

namespace TalmeVio.Data.Access;

/// <summary>
/// The raw rowset and query-text calls of <see cref="IRawDataAccessor"/>, routed by the engine to the accessor of each connection.
/// </summary>
public interface IRawDataEngine
{
    string GetServerVersionString(Connection Conn);

    List<Dictionary<string, string>> RetrieveOlapRowset(Connection Conn, Guid Schema, object[] Restrictions);

    List<Dictionary<string, string>> RetrieveOlapRowset(Connection Conn, string Schema, Tuple<string, object>[] Restrictions);

    Dictionary<string, string> RetrieveOlapRow(Connection Conn, Guid Schema, object[] Restrictions);

    Stream ExecuteQueryReader(Connection Conn, string Mdx);

    Stream ExecuteQueryRowsetReader(Connection Conn, string Mdx);

    object ExecuteNonQuery(Connection Conn, string Mdx);
}
