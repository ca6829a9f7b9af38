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

  internal class LookupQueryExecutor : MdxTwoPassQueryExecutor {
    private readonly LookupQuery m_lq;
    /// <summary>
    /// A cell holds an entry in at most one of these two dictionaries; each callback removes the
    /// entry from the other one.
    /// </summary>
    private Dictionary<string, double?> m_numbericresults;
    private Dictionary<string, string> m_textresults;
    private int m_LastCellIndex;

    /// <summary>
    /// Initializes a new instance of the LookupQueryExecutor class.
    /// </summary>
    /// <param name="wb">XL3 ERP Workbook</param>
    /// <param name="lq">The lookup query which will be executed</param>
    internal LookupQueryExecutor(Workbook wb, LookupQuery lq) : base(wb, lq) {
      m_lq = lq;
    }

    #region Properties

    internal LookupQuery LookupQuery { get { return m_lq; } }

    public Dictionary<string, double?> NumericResults {
      get { return m_numbericresults; }
      set { m_numbericresults = value; }
    }

    public Dictionary<string, string> TextResults {
      get { return m_textresults; }
      set { m_textresults = value; }
    }

    //always use the MDX string for the lookup functions
    internal override bool GenerateReportObject => false;

    #endregion Properties

    #region Execution methods

    internal override Report BuildReport(DataEngine de, Connection conn, IDictionary<string, List<WithMember>> WithMembersByHier, IDictionary<string, SpreadsheetFunctions.CalcMemberFunctionBase> CalcMeasures) {
      throw new NotImplementedException();
    }

    internal override MdxSelectInstruction BuildMdx(DataEngine de, Connection conn, IDictionary<string, List<WithMember>> WithMembersByHier, IDictionary<string, SpreadsheetFunctions.CalcMemberFunctionBase> CalcMeasures) {
      CalculateTupleCount();

      bool[] CommonMembers = IdentifyCommonMembers();
      // remove identical members for the query and move to where clause instead
      if (TwoPassQuery<string>.AllHiersCommon(CommonMembers)) {
        // A query with every hierarchy common would leave axis 0 empty, so one member is moved
        // back into the tuples.
        LookupQuery.QuerySplitter.MakeMemberNonCommon(CommonMembers, WithMembersByHier);
      }
      bool AllHiersDifferent = TwoPassQuery<string>.AllHiersDifferent(CommonMembers);

      //Initialise anything we need to
      Initialise(de, conn, CommonMembers);

      //If query measure == "" then we are lookuping up the default measure of the cube
      //therefore MDX is of custom format
      int hierToCrossjoin = 0;
      for (int i = 0; i < CommonMembers.Length; i++) {
        if (!CommonMembers[i]) {
          hierToCrossjoin += 1;
        }
      }
      List<CalcMemberFunctionBase> CalcsRequired = GetCalcMeasuresRequired(de, conn, CommonMembers, CalcMeasures);

      string WithMembersMdx = GetWithMembersMdx(de, conn, WithMembersByHier, CalcsRequired);

      string sbSelectString;

      // When there are no hierarchies, the default measure is repeated once per tuple so that the
      // cell indexes still match the tuples.
      if (LookupQuery.Hierarchies.Length == 0) {
        sbSelectString = BuildDefaultMeasureMdx(de, conn);
      } else {
        // Rough capacity of about 50 characters per member written, so that appends rarely
        // reallocate.
        StringBuilder sbSelect = new StringBuilder((hierToCrossjoin * TupleCount + (LookupQuery.Hierarchies.Length - hierToCrossjoin)) * 50);

        sbSelect.Append(" select ");

        WriteTuples(CommonMembers, sbSelect);

        //hierarchy properties
        WriteDimensionProperties(de, conn, sbSelect, CommonMembers);
        sbSelect.AppendLine(" on 0");

        //Tack on any extra axes
        WriteExtraAxes(de, conn, sbSelect);

        sbSelect.AppendLine("from [" + GetCubeName(conn) + "]");
        // where clause when something is common
        if (!AllHiersDifferent && GetWhereClauseMembers(CommonMembers).Any()) {
          sbSelect.Append(" where ");
          WriteWhereTuple(de, conn, CommonMembers, sbSelect);
        }

        WriteCellProperties(de, conn, sbSelect);
        sbSelectString = sbSelect.ToString();
      }

      return new MdxSelectInstruction(sbSelectString, WithMembersMdx);
    }

    protected virtual void Initialise(DataEngine de, Connection conn, bool[] CommonMembers) { }

    protected virtual void WriteDimensionProperties(DataEngine de, Connection conn, StringBuilder sb, bool[] CommonMembers) { }

    protected virtual void WriteExtraAxes(DataEngine de, Connection conn, StringBuilder sb) { }

    protected bool SupportsCellProperties(DataEngine de, Connection conn) => de.GetProviderSupportsProp(conn, "CELLPROPERTIES");

    protected virtual bool WriteCellProperties(DataEngine de, Connection conn, StringBuilder sb) {
      if (!SupportsCellProperties(de, conn))
        return false;

      sb.Append(" Cell Properties VALUE");
      return true;
    }

    /// <summary>
    /// Gets the MDX to evaluates the default measure. Used if the measure cell ref is blank.
    /// </summary>
    /// <returns>Returns the MDX query string to run.</returns>
    protected string BuildDefaultMeasureMdx(DataEngine de, Connection Conn) {
      string MeasuresHier = de.GetCubeProp(Conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");
      string DefaultName = de.GetHierProp(Conn, MeasuresHier, "DEFAULT_MEMBER");
      StringBuilder sb = new StringBuilder();
      string Delimiter = "";

      sb.Append("select {");
      for (int j = 0; j < TupleCount; j++) {
        sb.Append(Delimiter + DefaultName);
        Delimiter = ",";
      }
      // The cube name comes from GetCubeName, as in the other queries.
      sb.Append("} on 0 from [" + GetCubeName(Conn) + "]");

      return sb.ToString();
    }
    #endregion

    #region Query Reader Handler events

    public override bool ReadCellData => true;

    public override void OnBeforeCells() {
      // The value -1 makes the gap fill in CheckNullCells start from cell 0.
      m_LastCellIndex = -1;
    }

    public override void OnCell(int CellIndex, double? Value, string FormatString, OrderedDictionary<string, string> Properties) {
      CheckNullCells(CellIndex);
      // Provider cell indexes are relative to this batch; StartIndex maps them onto the full list
      // of cell references.
      string strCell = TwoPassQuery.CellRefs[StartIndex + CellIndex];

      //update results dictionaries
      m_numbericresults[strCell] = Value;
      m_textresults.Remove(strCell);

      m_LastCellIndex = CellIndex;
    }

    public override void OnCell(int CellIndex, string Text, OrderedDictionary<string, string> Properties) {
      CheckNullCells(CellIndex);
      string strCell = TwoPassQuery.CellRefs[StartIndex + CellIndex];

      //update results dictionaries
      m_textresults[strCell] = Text;
      m_numbericresults.Remove(strCell);

      m_LastCellIndex = CellIndex;
    }

    public override void OnCell(int CellIndex, long ErrorNumber, string ErrorDescription, OrderedDictionary<string, string> Properties) {
      CheckNullCells(CellIndex);
      string strCell = TwoPassQuery.CellRefs[StartIndex + CellIndex];

      //update results dictionaries
      m_textresults[strCell] = ErrorDescription;
      m_numbericresults.Remove(strCell);

      m_LastCellIndex = CellIndex;
    }

    private void CheckNullCells(int CellIndex) {
      //Spare cells that because of empty/null values aren't returned by the provider
      for (int i = m_LastCellIndex + 1; i < CellIndex; i++) {
        string cell = TwoPassQuery.CellRefs[StartIndex + i];

        //update results dictionaries
        m_numbericresults[cell] = null;
        m_textresults.Remove(cell);
      }
    }

    /// <summary>
    /// The final bound is the count of remaining references, so every trailing skipped cell is
    /// nulled as well.
    /// </summary>
    public override void OnAfterCells() => CheckNullCells(TwoPassQuery.CellRefs.Count - StartIndex);

    #endregion
  }
}
