/*
 * Declares a Lordanor syntax provider that adds nothing to AutoSyntaxProvider's behaviour.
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
