namespace TalmeVio.Data.TabularDefinition
{
  /// <summary>
  /// The positions that a column can sit in.
  /// </summary>
  public enum ColumnPositions
  {
    Select,
    Where,
    /// <summary>
    /// Unused is set apart at 99, so new positions can be added without renumbering it.
    /// </summary>
    Unused = 99
  }
}
