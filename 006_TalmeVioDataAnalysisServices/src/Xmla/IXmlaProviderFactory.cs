/*
 * Creates the XMLA connections, commands, properties and restrictions through one interface, so
 * callers need not name a concrete provider, and reports the provider's version.
 */
using System;

namespace TalmeVio.Data.AnalysisServices.Xmla
{
    public interface IXmlaProviderFactory
    {
        IXmlaConnection CreateConnection();

        IXmlaConnection CreateConnection(string connectionString);

        IXmlaCommand CreateCommand(string commandText, IXmlaConnection connection);

        IXmlaProperty CreateProperty(string name, string propertyNamespace, object propertyValue);

        IXmlaRestrictionCollection CreateRestrictionCollection();

        IXmlaRestriction CreateRestriction(string name, object value);

        Version GetProviderVersion();
    }
}
