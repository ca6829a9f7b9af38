namespace TalmeVio.SpreadsheetFunctions.AnalysisServices.Queries {
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Text;
  using System.Text.RegularExpressions;
  using TalmeVio.Collections;
  using TalmeVio.Data;
  using TalmeVio.Data.Access;
  using TalmeVio.Data.AnalysisServices;
  using TalmeVio.Data.ReportDefinition;
  using TalmeVio.Model;
  using TalmeVio.SpreadsheetFunctions.AnalysisServices.CalcMemberFunctions;
  using TalmeVio.SpreadsheetFunctions.AnalysisServices.Queries;
  using TalmeVio.SpreadsheetFunctions.Queries;

  /// <summary>
  /// Base for the formula executors. Subclasses build either an MDX string or a report object, and
  /// receive the results through the reader callbacks.
  /// </summary>
  internal abstract class FormulaQueryBaseExecutor : QueryReaderHandler {
    #region Fields

    protected readonly Workbook m_workbook;
    protected readonly FormulaQueryBase m_fqb;
    protected IHierarchyNameFixer m_hierNameFixer;
    private Dictionary<string, string> _daxMeasureTable;

    #endregion

    /// <summary>
    /// Gets a value indicating whether the formula query builds a MDXReport object or a MDX string.
    /// <para/>
    /// MDXReportObject is used when the calculation logic is not possible in straight MDX.
    /// </summary>
    internal abstract bool GenerateReportObject { get; }

    #region Methods

    /// <summary>
    /// Builds the MDX string of a query. Only called when GenerateReportObject is false.
    /// </summary>
    internal virtual MdxSelectInstruction BuildMdx(DataEngine de, Connection conn, IDictionary<string, List<WithMember>> WithMembersByHier, IDictionary<string, SpreadsheetFunctions.CalcMemberFunctionBase> CalcMeasures) => throw new NotSupportedException();

    /// <summary>
    /// Builds the MDXReport object of a query. Only called when GenerateReportObject is true.
    /// </summary>
    internal virtual Report BuildReport(DataEngine de, Connection conn, IDictionary<string, List<WithMember>> WithMembersByHier, IDictionary<string, SpreadsheetFunctions.CalcMemberFunctionBase> CalcMeasures) => throw new NotSupportedException();

    #endregion

    #region Constructor

    /// <summary>
    /// Initializes a new instance of the FormulaQueryBaseExecutor class.
    /// </summary>
    /// <param name="wb">XL3 ERP Workbook</param>
    /// <param name="fqb">The formula query base query which will be executed</param>
    public FormulaQueryBaseExecutor(Workbook wb, FormulaQueryBase fqb) {
      m_workbook = wb;
      m_fqb = fqb;
    }

    #endregion

    #region Properties

    internal Workbook Workbook { get { return m_workbook; } }

    internal FormulaQueryBase FormulaQuery { get { return m_fqb; } }

    protected virtual string[] Hierarchies => null;

    #endregion

    #region Methods

    /// <summary>
    /// Gets the cube name from the XL3_Proxy_CubeName alias if the connection is XLC DataProxy.
    /// </summary>
    /// <param name="conn">The connection to search against</param>
    /// <returns>The name of the cube</returns>
    protected string GetCubeName(Connection conn) {
      // Data proxy connections take a fixed placeholder instead of the real cube name.
      return conn.Type == ConnectionType.TalmeVioDataProxy ? "__xl3_dataproxy_cubename__" : conn.Cube.Value;
    }

    /// <summary>
    /// Builds the WITH clauses which are used for the formulas and returns them as a string.
    /// Logic includes reducing overhead of set and adding existing swich
    /// </summary>
    /// <param name="de">Data engine instance.</param>
    /// <param name="conn">The connection to search against</param>
    /// <param name="WithMembersByHier">Dictionary containing the WITH clauses that need to be defined</param>
    protected string GetWithMembersMdx(DataEngine de, Connection conn, IDictionary<string, List<WithMember>> WithMembersByHier, List<CalcMemberFunctionBase> CalcsRequired = null) {
      StringBuilder sb = new StringBuilder();
      if (WithMembersByHier != null && WithMembersByHier.Count > 0) {
        foreach (KeyValuePair<string, List<WithMember>> kvp in WithMembersByHier) {
          string hier = kvp.Key;
          List<WithMember> members = kvp.Value;
          if (members.Count > 0) {
            // Existing is applied only when another hierarchy of this query shares the same
            // dimension as the with member's hierarchy.
            bool requiresExisting = false;
            //If OtherTuples has the same dimension as any of the dimension using in parent formula then condition to add existing, 
            //otherwise this would result in the empty members being filtered out in calc measure calculations
            //such as ParentFormulas or Formulas
            if (Workbook.FormulaOptions.WhereClauseUseExisting) {
              if (Hierarchies != null) {
                string dim = de.GetHierProp(conn, hier, "DIMENSION_UNIQUE_NAME");
                requiresExisting = Hierarchies.Where(h => h != hier).Where(h => de.GetHierProp(conn, h, "DIMENSION_UNIQUE_NAME") == dim).Any();
              }
            }
            foreach (WithMember member in members) {
              sb.AppendLine(" " + GetFullMdxWithStatement(de, conn, member, requiresExisting));
            }
          }
        }
      }

      // These members are appended verbatim after the per-hierarchy members, so they can refer to
      // them.
      if (FormulaQuery.MdxColonWithMembers != null && FormulaQuery.MdxColonWithMembers.Count > 0) {
        foreach (String withMember in FormulaQuery.MdxColonWithMembers) {
          sb.AppendLine(" " + withMember);
        }
      }

      if (CalcsRequired != null && CalcsRequired.Count > 0) {
        foreach (CalcMemberFunctionBase cmf in CalcsRequired) {
          sb.AppendLine(" " + cmf.ResolveWithMemberDefinition(de, conn));
        }
      }

      return sb.ToString();
    }

    private Dictionary<string, string> GetDaxWithMeasureTable(DataEngine de, Connection Conn) {
      if (_daxMeasureTable == null) {
        // Resolved once per executor and cached; the first table returned is taken as the home of
        // DAX measures.
        _daxMeasureTable = de.GetTables(Conn, false).First();
      }
      return _daxMeasureTable;
    }

    private string GetFullMdxWithStatement(DataEngine de, Connection Conn, WithMember wm, bool requiresExisting) {
      if (wm.IsDax) {
        Dictionary<string, string> dict = GetDaxWithMeasureTable(de, Conn);
        // DAX measures are declared against the measure table by caption and are not quoted or
        // given Existing.
        return " measure " + dict["XL3_TABLE_QUERY_NAME"] + "[" + wm.Caption + "] = " + wm.Mdx;
      } else {
        //Add Existing Modifier to all agg functions if option is enabled on formula options 
        string strMdx = !wm.IsSet && requiresExisting ? AddExisting(wm.Mdx) : wm.Mdx;
        return (wm.IsSet ? " set " : " member ") + wm.UniqueName + " as " + WrapWithExpression(de, Conn, strMdx);
      }
    }

    private string AddExisting(string mdx) {
      // Only an aggregate call at the very start of the expression gets Existing. For example,
      // "Sum(x)" becomes "Sum( Existing x)", while "1+Sum(x)" is left unchanged.
      return Regex.Replace(mdx, @"^\s*(AGGREGATE|SUM|COUNT|MIN|MAX)\s*\(", match => match.Value + " Existing ", RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Wraps the given expression in single quotes if the provider supports use of single quotes for with expressions.
    /// </summary>
    private string WrapWithExpression(DataEngine de, Connection Conn, string Expression) {
      if (de.GetProviderSupportsProp(Conn, "NOAPOSTROPHEINWITHCLAUSE")) {
        return Expression;
      }

      // Embedded apostrophes are doubled so the quoted literal stays intact. For example, a'b
      // becomes 'a''b'.
      return "\'" + Expression.Replace("\'", "\'\'") + "\'";
    }

    /// <summary>
    /// Executes the formula query.
    /// </summary>
    /// <param name="de">Data engine instance.</param>
    /// <param name="conn">The connection</param>
    /// <param name="WithMembersByHier">Pre-defined WITH clauses to the query</param>
    /// <param name="CalcMeasures">List of 'CalcMeasures' (aka Formulas and Combos)</param>
    public void ExecuteReader(DataEngine de, Connection conn, IDictionary<string, List<WithMember>> WithMembersByHier, IDictionary<string, SpreadsheetFunctions.CalcMemberFunctionBase> CalcMeasures, IHierarchyNameFixer hierNameFixer) {
      m_hierNameFixer = hierNameFixer;

      Report MDXObject = null;
      string SQL = null;
      try {
        if (GenerateReportObject) {
          MDXObject = BuildReport(de, conn, WithMembersByHier, CalcMeasures);
          de.ExecuteQueryReader(MDXObject, this);
        } else {
          MdxSelectInstruction mdxPair = BuildMdx(de, conn, WithMembersByHier, CalcMeasures);
          SQL = mdxPair.With + " " + mdxPair.Select;
          de.ExecuteQueryReader(conn, mdxPair, this);
        }
      } catch (DataException e) {
        if (GenerateReportObject) {
          try {
            // The command text serves only for reporting the error, so a failure to render it is
            // ignored and SQL stays null.
            SQL = de.GetCommandText(MDXObject);
          } catch {
          }
        }

        FormulaQuery.OnExecutionException(de, conn, WithMembersByHier, CalcMeasures, SQL, e, m_hierNameFixer);
      }
    }

    #endregion
  }
}
