/*
 * Column kinds as bit flags; All combines the four positive flags into 15.
 */
using System;

namespace TalmeVio.Data.TabularDefinition
{
  [Flags]
  public enum TableColumnTypes
  {
    /// <summary>
    /// -1 has every bit set, so masking it matches every flag.
    /// </summary>
    RowNumber=-1,
    Standard = 1,
    Measure = 2,
    Kpi = 4,
    Metric = 8,
    All = Standard | Measure | Kpi | Metric
  }
}
