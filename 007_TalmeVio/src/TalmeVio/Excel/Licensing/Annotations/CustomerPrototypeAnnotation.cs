/*
 * Both static methods have empty bodies, so calling them has no effect.
 */
namespace TalmeVio.Excel.Licensing.Annotations
{
    internal class CustomerPrototypeAnnotation
    {
        private static bool _Mock;

        internal static void Initialize()
        {
        }

        internal static void ExcludeDispatcher(string value)
        {
        }
    }
}
