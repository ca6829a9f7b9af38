/*
 * Extends a standard data connection with an XMLA session, schema rowset queries by name or by
 * GUID, and paged member retrieval. Paged retrieval yields each member as a dictionary of property
 * values.
 */
using System.Collections.Generic;
using System.Data;

namespace TalmeVio.Data.AnalysisServices.Xmla;
public interface IXmlaConnection : IDbConnection
{
    string ServerVersion { get; }

    void Close(bool endSession);

    string SessionID
    {
        get;
        set;
    }

    DataSet GetSchemaDataSet(string schemaName, IXmlaRestrictionCollection restrictions);

    DataSet GetSchemaDataSet(System.Guid schema, object[] restrictions);

    void SetUnderlyingConnection(IXmlaConnection c);

    IEnumerable<Dictionary<string, string>> GetMemberChildren(string UniqueName, long start, long count, string[] props);

    IEnumerable<Dictionary<string, string>> GetLevelMembers(string UniqueName, long start, long count);
}
