namespace TalmeVio.SpreadsheetFunctions.AnalysisServices.Queries {
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Text;
  using TalmeVio.Collections;
  using TalmeVio.Data;
  using TalmeVio.Data.Access;
  using TalmeVio.Data.AnalysisServices;
  using TalmeVio.Data.ReportDefinition;
  using TalmeVio.Model;
  using TalmeVio.SpreadsheetFunctions.AnalysisServices.CalcMemberFunctions;
  using TalmeVio.SpreadsheetFunctions.Queries;

  internal abstract class DataSeriesQueryExecutor : MdxTwoPassQueryExecutor {
    private readonly DataSeriesQuery m_dsq;
    /// <summary>
    /// Keyed by cell reference; each value is one row of the returned series, indexed by column
    /// position.
    /// </summary>
    private Dictionary<string, double?[]> m_Results;
    private int m_Columns;
    private int m_Rows;
    private int[] m_AxisSizes;
    private int[] m_AxisTotalSizes;
    private double?[][] m_ResultsArray;

    /// <summary>
    /// Build an expression that returns the required members for the header dimension.
    /// </summary>
    /// <example>members([Products].[Products])</example>
    /// <param name="de">Data engine instance.</param>
    /// <param name="conn">The connection to search against</param>
    /// <returns>A user set</returns>
    protected abstract string BuildSetExpression(DataEngine de, Connection conn);

    /// <summary>
    /// Initializes a new instance of the DataSeriesQueryExecutor class.
    /// </summary>
    /// <param name="wb">XL3 ERP Workbook</param>
    /// <param name="dsq">The DataSeriesQuery to be executed</param>
    internal DataSeriesQueryExecutor(Workbook wb, DataSeriesQuery dsq) : base(wb, dsq) {
      m_dsq = dsq;
    }

    #region Properties

    internal DataSeriesQuery DataSeriesQuery { get { return m_dsq; } }

    /// <summary>
    /// Gets/sets the results dictionary
    /// </summary>
    public Dictionary<string, double?[]> Results { get => m_Results; set => m_Results = value; }

    internal override bool GenerateReportObject => false;
    #endregion

    #region Public Methods

    /// <summary>
    /// This method is not implemented for DataSeriesQuery because an Execute plan is not generated.
    /// </summary>
    internal override Report BuildReport(DataEngine de, Connection conn, IDictionary<string, List<WithMember>> WithMembersByHier, IDictionary<string, SpreadsheetFunctions.CalcMemberFunctionBase> CalcMeasures) {
      throw new NotImplementedException();
    }

    /// <summary>
    /// Columns come from the subclass set expression; rows hold one tuple per cell. Fully common
    /// hierarchies go to the where clause.
    /// </summary>
    internal override MdxSelectInstruction BuildMdx(DataEngine de, Connection conn, IDictionary<string, List<WithMember>> WithMembersByHier, IDictionary<string, SpreadsheetFunctions.CalcMemberFunctionBase> CalcMeasures) {
      CalculateTupleCount();

      bool[] CommonMembers = IdentifyCommonMembers();
      bool AllHiersCommon = TwoPassQuery<string>.AllHiersCommon(CommonMembers);

      //if all hiers are common, then we cannot use common dimension as a row axis
      //in that case pick one and make it a non useless common member
      if (AllHiersCommon && CommonMembers.Length > 0) {
        // With every hierarchy common there would be nothing left to put on axis 1, so the first
        // hierarchy is forced back into the tuples.
        CommonMembers[0] = false;
        //recalculate after the change
        AllHiersCommon = TwoPassQuery<string>.AllHiersCommon(CommonMembers);
      }
      bool AllHiersDifferent = TwoPassQuery<string>.AllHiersDifferent(CommonMembers);

      //Build the select
      StringBuilder sbSelect = new StringBuilder();

      List<CalcMemberFunctionBase> CalcsRequired = GetCalcMeasuresRequired(de, conn, CommonMembers, CalcMeasures);

      string WithMembersMdx = GetWithMembersMdx(de, conn, WithMembersByHier, CalcsRequired);

      sbSelect.Append("select ");

      sbSelect.Append(BuildSetExpression(de, conn));

      sbSelect.Append(" on 0 ");

      // Axis 1 is written only when some hierarchy differs between tuples; otherwise the result
      // has columns alone.
      if (!AllHiersCommon) {
        sbSelect.Append(", ");
        WriteTuples(CommonMembers, sbSelect);
        sbSelect.Append(" on 1 ");
      }

      sbSelect.Append(" from [" + GetCubeName(conn) + "]");
      // where clause when something is common
      if (!AllHiersDifferent && GetWhereClauseMembers(CommonMembers).Any()) {
        sbSelect.Append(" where ");
        WriteWhereTuple(de, conn, CommonMembers, sbSelect);
      }

      sbSelect.Append(" Cell Properties VALUE");

      return new MdxSelectInstruction(sbSelect.ToString(), WithMembersMdx);
    }

    #endregion

    #region Query Reader Handler events

    public override bool ReadAxes => true;

    public override void OnBeforeAxes() {
      m_Columns = 0;
      m_Rows = 0;
    }

    public override void OnAxes(int Axis, int DimensionIndex, string UniqueName, string Caption, string LevelName, int LevelNumber, MemberDisplayInfo DisplayInfo, PropertyCollection Properties) {
      // Only the first dimension of each axis position is counted, so crossjoined tuples still
      // count once. For example, 3 positions of 2 dimensions give 3, not 6.
      if (DimensionIndex == 0) {
        if (Axis == 0) {
          m_Columns++;
        } else {
          m_Rows++;
        }
      }
    }

    public override bool ReadCellData => true;

    public override void OnBeforeCells() {
      // A select with no axis 1 still returns one row of cells, so the row count is raised to 1 to
      // give that row a slot.
      if (m_Rows == 0 && m_Columns > 0) {
        m_Rows = 1;
      }

      m_AxisSizes = new int[] { m_Columns, m_Rows };
      m_AxisTotalSizes = GetTotalSizes(m_AxisSizes);

      m_ResultsArray = new double?[m_Rows][];
      for (int i = 0; i < m_Rows; i++) {
        m_ResultsArray[i] = new double?[m_Columns];
      }
    }

    public override void OnCell(int CellIndex, double? Value, string FormatString, OrderedDictionary<string, string> Properties) {
      int[] coOrds = GetCoordinatesFromTotalSizes(m_AxisTotalSizes, CellIndex);
      // The coordinates come back as column then row, matching the order of m_AxisSizes.
      m_ResultsArray[coOrds[1]][coOrds[0]] = Value;
    }

    public override void OnAfterCells() {
      // Row i is assumed to belong to the tuple at StartIndex + i, so the row axis must keep tuple
      // order.
      for (int i = 0; i < DataSeriesQuery.Tuples.Count; i++) {
        Results[DataSeriesQuery.CellRefs[StartIndex + i]] = m_ResultsArray[i];
      }

      m_AxisSizes = null;
      m_ResultsArray = null;
    }

    #endregion
  }
}
