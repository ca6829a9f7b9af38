/*
 * Syntax provider that adds nothing to ActiveQueryBuilder's AutoSyntaxProvider.
 */
using ActiveQueryBuilder.Core;

namespace TalmeVio.Data.Sql.Lordanor
{
    public class LordanorSyntaxProvider : AutoSyntaxProvider
    {
        public LordanorSyntaxProvider()
        {
        }
    }
}
