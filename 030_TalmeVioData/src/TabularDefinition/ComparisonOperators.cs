/*
 * Filter comparison operators with implicit values, from EqualTo at zero to IsNotEmpty at ten.
 */
namespace TalmeVio.Data.TabularDefinition
{
    public enum ComparisonOperators
    {
        EqualTo,
        BeginsWith,
        EndsWith,
        Contains,
        LessThan,
        LessThanOrEqualTo,
        NotEqualTo,
        GreaterThan,
        GreaterThanOrEqualTo,
        IsEmpty,
        IsNotEmpty
    }
}
