/*
 * Builds the MDX select for a lookup whose hierarchies are split by dimension. Members that vary
 * per tuple go on axis 0. Hierarchies flagged for rows go on axis 1, taken from the tuple at
 * StartIndex. The remaining common hierarchies go to the where clause. Tuple counting,
 * common-member detection, WITH clauses and cell handling come from the base lookup executor; only
 * the select layout differs.
 */
namespace TalmeVio.SpreadsheetFunctions.AnalysisServices.Queries {
  using System.Collections.Generic;
  using System.Linq;
  using System.Text;
  using TalmeVio.Data;
  using TalmeVio.Data.AnalysisServices;
  using TalmeVio.Model;
  using TalmeVio.SpreadsheetFunctions.AnalysisServices.CalcMemberFunctions;
  using TalmeVio.SpreadsheetFunctions.Queries;

  internal class LookupQueryByDimensionExecutor : LookupQueryExecutor {
    private readonly LookupQueryByDimension m_lqbd;

    /// <summary>
    /// Initializes a new instance of the LookupQueryByDimensionExecutor class.
    /// </summary>
    /// <param name="wb">XL3 ERP Workbook</param>
    /// <param name="lqbd">The lookup query by dimension which will be executed</param>
    internal LookupQueryByDimensionExecutor(Workbook wb, LookupQueryByDimension lqbd) : base(wb, lqbd) {
      m_lqbd = lqbd;
    }

    #region Properties

    internal LookupQueryByDimension LookupQueryByDimension { get { return m_lqbd; } }

    #endregion

    internal override MdxSelectInstruction BuildMdx(DataEngine de, Connection conn, IDictionary<string, List<WithMember>> WithMembersByHier, IDictionary<string, SpreadsheetFunctions.CalcMemberFunctionBase> CalcMeasures) {
      CalculateTupleCount();

      bool[] CommonMembers = IdentifyCommonMembers();
      // remove identical members for the query and move to where clause instead
      if (TwoPassQuery<string>.AllHiersCommon(CommonMembers)) {
        // With every hierarchy common, axis 0 would be empty, so the splitter turns one member
        // back into a per-tuple one.
        LookupQueryByDimension.QuerySplitter.MakeMemberNonCommon(CommonMembers, WithMembersByHier);
      }

      // RowPosition and WhereClausePosition are per-hierarchy flags, and HasWhereClause says
      // whether any hierarchy goes to the slicer.
      LookupQueryByDimension.QuerySplitterByDimension.GetHierarchyPositions(CommonMembers,
        out bool[] RowPosition, out bool[] WhereClausePosition, out bool HasWhereClause);

      //Initialise anything we need to
      Initialise(de, conn, CommonMembers);

      //If query measure == "" then we are lookuping up the default measure of the cube
      //therefore MDX is of custom format
      int hierToCrossjoin = 0;
      // Counts the per-tuple hierarchies; this count only sizes the builder below.
      for (int i = 0; i < CommonMembers.Length; i++) {
        if (!CommonMembers[i]) {
          hierToCrossjoin += 1;
        }
      }
      List<CalcMemberFunctionBase> CalcsRequired = GetCalcMeasuresRequired(de, conn, CommonMembers, CalcMeasures);

      string WithMembersMdx = GetWithMembersMdx(de, conn, WithMembersByHier, CalcsRequired);

      string sbSelectString;

      // With no hierarchies, the default-measure query is used, but the WITH members built above
      // are still returned.
      if (LookupQueryByDimension.Hierarchies.Length == 0) {
        sbSelectString = BuildDefaultMeasureMdx(de, conn);
      } else {
        // The capacity is a rough estimate at 50 characters per member: with 2 varying
        // hierarchies, 10 tuples and 3 hierarchies, it gives (2*10+1)*50 = 1050.
        StringBuilder sbSelect = new StringBuilder((hierToCrossjoin * TupleCount + (LookupQueryByDimension.Hierarchies.Length - hierToCrossjoin)) * 50);

        sbSelect.Append(" select ");

        WriteTuples(CommonMembers, sbSelect);

        WriteDimensionProperties(de, conn, sbSelect, CommonMembers);

        sbSelect.Append(" on 0 ");

        WriteRows(RowPosition, sbSelect);

        sbSelect.Append("from [" + GetCubeName(conn) + "]");

        // where clause when something is common
        if (HasWhereClause && GetWhereClauseMembers(CommonMembers).Any()) {
          sbSelect.Append(" where ");
          // WhereClausePosition is passed instead of CommonMembers, so hierarchies placed on rows
          // are kept out of the slicer.
          WriteWhereTuple(de, conn, WhereClausePosition, sbSelect);
        }

        WriteCellProperties(de, conn, sbSelect);

        sbSelectString = sbSelect.ToString();
      }

      return new MdxSelectInstruction(sbSelectString, WithMembersMdx);
    }

    /// <summary>
    /// Writes ", { (b,c) } on 1 " for flags [false,true,true] and a tuple [a,b,c]. If no flag is
    /// set, nothing is written and the query keeps a single axis.
    /// </summary>
    private void WriteRows(bool[] CommonMemForRows, StringBuilder sbSelect) {
      bool HasRows = false;
      string[] rowMems = TwoPassQuery.Tuples[StartIndex];
      for (int i = 0; i < CommonMemForRows.Length; i++) {
        if (CommonMemForRows[i]) {
          if (!HasRows) {
            sbSelect.Append(", { (");
          } else {
            sbSelect.Append(",");
          }
          sbSelect.Append(rowMems[i]);
          HasRows = true;
        }
      }
      if (HasRows) {
        sbSelect.Append(") } on 1 ");
      }
    }
  }
}
