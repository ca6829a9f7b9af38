namespace TalmeVio.Data.ReportDefinition
{
  /// <summary>
  /// System is zero and therefore the default; values follow declaration order.
  /// </summary>
  public enum MemberPropertyTypes
  {
    //if this is changed the editor plugin code that uses this enum collection must be reviewed
    System,
    Custom,
    Unknown,
  }
}
