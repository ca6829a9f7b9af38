/*
 * Kinds of session calculation; Member is zero, so an unset value reads as Member.
 */
namespace TalmeVio.Data.ReportDefinition
{
  public enum SessionCalculationType
  {
    Member,
    Set,
    Script,
    DaxMeasure
  }
}
