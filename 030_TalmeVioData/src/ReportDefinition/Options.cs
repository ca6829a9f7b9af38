namespace TalmeVio.Data.ReportDefinition
{
    /// <summary>
    /// Report option values (see <see cref="Report.Option_ExpandRowMemberSet"/>).
    /// </summary>
    public static class Options
    {
        /// <summary>
        /// How far a report axis's member set is expanded; None leaves it as selected.
        /// </summary>
        public enum ExpandSet
        {
            None,
            Full
        }
    }
}
