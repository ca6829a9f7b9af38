namespace TalmeVio.Controller
{
    /// <summary>
    /// Which way a search along a row or column of formula cells walks from its start cell.
    /// </summary>
    public enum SearchDirections
    {
        Forward,
        Backward
    }
}
