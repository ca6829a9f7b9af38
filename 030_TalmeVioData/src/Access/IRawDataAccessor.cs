/*
 * Declares low-level server access by connection: a version string, schema rowsets as lists of
 * string dictionaries, query results as streams, and non-query execution; a separate interface
 * exposes a single liveliness-probe switch.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace TalmeVio.Data.Access;

public interface IRawDataAccessor : IDisposable
{
    string GetServerVersionString(Connection Conn);

    List<Dictionary<string, string>> RetrieveOlapRowset(Connection Conn, Guid Schema, object[] Restrictions);

    /// <summary>
    /// Unlike the Guid overload's bare object array, each restriction here pairs a value with a
    /// string name.
    /// </summary>
    List<Dictionary<string, string>> RetrieveOlapRowset(Connection Conn, string Schema, Tuple<string, object>[] Restrictions);

    Dictionary<string, string> RetrieveOlapRow(Connection Conn, Guid Schema, object[] Restrictions);

    Stream ExecuteQueryReader( Connection Conn, string Mdx);

    Stream ExecuteQueryRowsetReader(Connection Conn, string Mdx);

    object ExecuteNonQuery( Connection Conn, string Mdx);
}
public interface ILivelinessProbeAccessor
{
    bool UseLivelinessProbes { get; set; }
}
