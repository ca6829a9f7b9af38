namespace TalmeVio.Data.ReportDefinition
{
    /// <summary>
    /// TalmeVio is zero, so an unset field means this style.
    /// </summary>
    public enum QueryStyles
    {
        TalmeVio,
        PivotTable,
        Filter
    }
}
