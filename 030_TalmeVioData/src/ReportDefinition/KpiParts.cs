namespace TalmeVio.Data.ReportDefinition
{
    /// <summary>
    ///     The selected part of the Kpi to relate to the dimension.
    /// </summary>
    public enum KpiParts
    {
        /// <summary>
        /// Values start at zero, so an unset KpiParts field means Value.
        /// </summary>
        Value = 0,
        Goal = 1,
        Status = 2,
        Trend = 3
    }
}
