namespace TalmeVio
{
    /// <summary>
    /// How a search text is matched against a caption or value. Stored as its number (SearchStringTypeVariable).
    /// </summary>
    public enum SearchStringTypes
    {
        Unknown,
        Contains,
        NotContains,
        StartsWith,
        NotStartsWith,
        EndsWith,
        NotEndsWith,
        Exact,
        NotExact,
        RegularExpression
    }
}
