namespace TalmeVio
{
    /// <summary>
    /// Whether text comparisons are case sensitive; Database leaves it to the data source. Stored as its number (CaseSensitivityVariable).
    /// </summary>
    public enum CaseSensitivities
    {
        Database,
        Sensitive,
        Insensitive
    }
}
