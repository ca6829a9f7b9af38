/*
 * Chooses the aggregate syntax provider from the connection type: Qlik connections get the Qlik
 * variant, all others the default one.
 */
using TalmeVio.Data.TabularDefinition;

namespace TalmeVio.Data.AnalysisServices.Dax.SyntaxProviders;

internal static class SyntaxProviderFactory
{
    internal static ISyntaxProvider Create(TalmeVio.Data.Connection conn)
    {
        if (conn.Type.IsQlik())
        {
            return new QlikSyntaxProvider();
        }
        else
        {
            return new AnalysisServicesSyntaxProvider();
        }
    }
}
