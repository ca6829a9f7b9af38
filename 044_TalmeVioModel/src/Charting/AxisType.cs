namespace TalmeVio.Model.Charting
{
    /// <summary>
    /// The value axis a series is plotted on; RowPrimary is the primary axis of a row of small multiples. Stored as its number.
    /// </summary>
    public enum AxisType
    {
        Primary,
        Secondary,
        RowPrimary
    }
}
