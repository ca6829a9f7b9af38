namespace TalmeVio.Collections
{
    /// <summary>
    /// Which way the cells beyond a range move when the range's cells are deleted.
    /// </summary>
    public enum DeleteShiftDirection
    {
        Up,
        Left
    }
}
