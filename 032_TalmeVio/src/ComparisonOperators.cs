namespace TalmeVio
{
    /// <summary>
    /// How a value is compared with one bound (or two, for Between). Stored as its number (ComparisonOperatorVariable).
    /// </summary>
    public enum ComparisonOperators
    {
        None,
        EqualTo,
        NotEqualTo,
        GreaterThan,
        GreaterThanOrEqualTo,
        LessThan,
        LessThanOrEqualTo,
        Between,
        NotBetween,
        BetweenExclusive,
        IsBlank
    }
}
