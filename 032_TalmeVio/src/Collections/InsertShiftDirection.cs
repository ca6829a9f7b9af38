namespace TalmeVio.Collections
{
    /// <summary>
    /// Which way the cells already in a range move when cells are inserted there.
    /// </summary>
    public enum InsertShiftDirection
    {
        Down,
        Right
    }
}
