namespace TalmeVio.Collections
{
    /// <summary>
    /// What inserted cells take: their values and formats.
    /// </summary>
    public enum InsertedValueHandling
    {
        Automatic,
        Clear,
        UseBeforeValues,
        SmartValue,
        Shift,
        NoShift,
        ShiftCells,
        AllFormatting,
        NumberFormatOnly,
        DefaultFormat,
        FormatFromPrevious
    }
}
