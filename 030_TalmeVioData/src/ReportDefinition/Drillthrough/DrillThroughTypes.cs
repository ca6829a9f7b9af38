/*
 * Drill-through kinds; Standard is zero, so an unset value means Standard.
 */
namespace TalmeVio.Data.ReportDefinition.Drillthrough
{
  public enum DrillThroughTypes
  {
    Standard,
    LordanorDrillback
  }
}
