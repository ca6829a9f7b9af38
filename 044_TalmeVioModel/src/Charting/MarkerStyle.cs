namespace TalmeVio.Model.Charting
{
    /// <summary>
    /// The marker drawn at each point of a series. Stored as its number.
    /// </summary>
    public enum MarkerStyle
    {
        None,
        Automatic,
        Square,
        Circle,
        Diamond,
        Triangle,
        Star,
        X,
        Plus,
        Dash,
        Dot,
        Cross
    }
}
