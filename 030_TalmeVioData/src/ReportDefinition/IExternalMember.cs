/*
 * Records where a member was found: its axis, a single index and a list of positions.
 */
using System.Collections.Generic;

namespace TalmeVio.Data.ReportDefinition
{
  public interface IExternalMember
  {
    Axes FoundOnAxis { get; set; }
    int FoundAtIndex { get; set; }
    List<int> FoundAtPositions { get; }
  }
}
