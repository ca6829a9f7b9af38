/*
 * Adapts the ADOMD accessor to a provider that the connection string names "AdaptivOLAP". The
 * connection string is built by the base class and then edited: two properties are removed and a
 * Provider property is offered. Schema requests that TryConvertRestrictions can map go straight to
 * the XMLA connection under the converted message name and restrictions, and every other request
 * goes to the base. Queries always use the rowset reader, and member property unique names are
 * built from the property name alone.
 */
using Serilog;
using System;
using System.Runtime.CompilerServices;
using System.Text;
using TalmeVio.Data.Access;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.AnalysisServices.Settings;
using TalmeVio.Data.AnalysisServices.Xmla;
using static TalmeVio.Data.AnalysisServices.QueryReader;

namespace TalmeVio.Data.XmlaDataAccessors
{
    public class AdaptivArtiQDataAccessor : AdomdDataAccessor
    {
        public AdaptivArtiQDataAccessor(System.Globalization.CultureInfo currentCulture, IXmlaProviderFactory factory) : base(currentCulture, factory)
        {
        }

        protected override void AddStandardConnectionProperties(Connection Conn, StringBuilder sb)
        {
            // The base runs first so that the removals below can act on properties it added.
            base.AddStandardConnectionProperties(Conn, sb);

            // Remove the App name
            RemoveProperty(sb, "Application Name");

            // Remove the MDX Compatibility
            RemoveProperty(sb, "MDX Compatibility");

            TryAddPropToConnectionString(Conn, sb, "Provider", "AdaptivOLAP");
        }

        protected override System.Data.DataSet GetSchemaDataSet(Connection conn, IXmlaConnection connection, Guid Schema, object[] Restrictions)
        {
            if (!TryConvertRestrictions(Schema, Restrictions, out var messageName, out var rc))
            {
                // When no conversion applies, the base schema path handles the request unchanged.
                return base.GetSchemaDataSet(conn, connection, Schema, Restrictions);
            }

            return connection.GetSchemaDataSet(messageName, rc);
        }

        protected override void ExecuteQueryReader(Connection Conn, string Mdx, RowsetReaderHandler Handler, bool isDrillthrough)
        {
            // The drillthrough flag is ignored, so drillthrough and normal queries take the same
            // rowset path.
            ExecuteQueryRowsetReader(Conn, Mdx, Handler);
        }

        protected override string GetMemberPropertyUniqueName(Connection conn, string dimension, string level, string mempropname)
        {
            // Dimension and level are ignored; a property "Color" becomes "[Color]".
            return "[" + mempropname + "]";
        }
    }

}
