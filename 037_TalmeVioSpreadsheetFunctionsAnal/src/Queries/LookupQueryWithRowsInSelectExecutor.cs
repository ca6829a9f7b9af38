/*
 * Adds a second axis holding one rows member to a lookup query. When the query names a rows
 * hierarchy, that member goes on axis 1 and its hierarchy is removed from the where clause.
 * Otherwise the default member of the first cube hierarchy the query does not use fills axis 1.
 */
namespace TalmeVio.SpreadsheetFunctions.AnalysisServices.Queries {
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Text;
  using TalmeVio.Data;
  using TalmeVio.Data.AnalysisServices;
  using TalmeVio.Model;
  using TalmeVio.SpreadsheetFunctions.Queries;

  internal class LookupQueryWithRowsInSelectExecutor : LookupQueryExecutor {
    private readonly LookupQueryWithRowsInSelect m_lqwr;

    /// <summary>
    /// Initializes a new instance of the LookupQueryWithRowsInSelectExecutor class.
    /// </summary>
    /// <param name="wb">XL3 ERP Workbook</param>
    /// <param name="lqwr">The lookup query in which the rows are specificed in the select line</param>
    internal LookupQueryWithRowsInSelectExecutor(Workbook wb, LookupQueryWithRowsInSelect lqwr) : base(wb, lqwr) {
      m_lqwr = lqwr;
    }

    #region Properties

    internal LookupQueryWithRowsInSelect LookupQueryWithRowsInSelect { get { return m_lqwr; } }

    #endregion

    #region Method overrides

    protected override void WriteExtraAxes(DataEngine de, Connection conn, StringBuilder sb) {
      string RowsHierMem = null;
      // An index of -1 means no rows hierarchy was given, so the engine's hierarchies are searched
      // in order for one absent from the query.
      if (LookupQueryWithRowsInSelect.RowsHierarchyIndex == -1) {
        foreach (Dictionary<string, string> hier in de.GetHierarchies(conn)) {
          if (Array.IndexOf(TwoPassQuery.Hierarchies, hier["HIERARCHY_UNIQUE_NAME"]) == -1) {
            RowsHierMem = hier["DEFAULT_MEMBER"];
            break;
          }
        }
      } else {
        RowsHierMem = LookupQueryWithRowsInSelect.RowsHierarchyMember;
      }

      sb.AppendLine(", {" + RowsHierMem + "} on 1");
    }

    protected override IEnumerable<(string Hierarchy, string Tuple)> GetWhereClauseMembers(bool[] CommonMembers) {
      var CommonMembs = base.GetWhereClauseMembers(CommonMembers);
      // filter out common member if it's in the rows position
      if (LookupQueryWithRowsInSelect.RowsHierarchyIndex != -1) {
        // Dropping the rows hierarchy keeps its member from appearing on axis 1 and in the slicer
        // at once.
        string rowsHier = TwoPassQuery.Hierarchies[LookupQueryWithRowsInSelect.RowsHierarchyIndex];
        CommonMembs = CommonMembs.Where(pair => pair.Hierarchy != rowsHier);
      }
      return CommonMembs;
    }
    #endregion
  }
}
