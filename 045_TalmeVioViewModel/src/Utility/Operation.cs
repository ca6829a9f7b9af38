/*
 * Enumerates three operations: delete, insert and equal.
 */
namespace TalmeVio.ViewModel.Utility
{
    public enum Operation
    {
        DELETE,
        INSERT,
        EQUAL
    }
}
