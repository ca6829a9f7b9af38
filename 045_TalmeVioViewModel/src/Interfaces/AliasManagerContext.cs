namespace TalmeVio.ViewModel.Interfaces
{
    /// <summary>
    /// Carries the level, connection and row needed to look up aliases for one cell.
    /// </summary>
    public class AliasManagerContext
    {
        /// <summary>
        /// Hierarchy that level is within.
        /// </summary>
        public string HierarchyId { get; set; }

        /// <summary>
        /// Level identifier to show aliases for.
        /// </summary>
        public string LevelId { get; set; }

        /// <summary>
        /// Connection to use to look up aliases.
        /// </summary>
        public int? ConnectionId { get; set; }

        /// <summary>
        /// Row to show aliases for.
        /// </summary>
        public int RowIndex { get; set; }

        /// <summary>
        /// Existing value to query against.
        /// </summary>
        public string ExistingTemplate { get; set; }
    }
}
