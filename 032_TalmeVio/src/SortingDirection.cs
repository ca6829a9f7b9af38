namespace TalmeVio
{
    /// <summary>
    /// The direction of a sort. Stored as its number (SortingDirectionVariable).
    /// </summary>
    public enum SortingDirection
    {
        None,
        Ascending,
        Descending
    }
}
