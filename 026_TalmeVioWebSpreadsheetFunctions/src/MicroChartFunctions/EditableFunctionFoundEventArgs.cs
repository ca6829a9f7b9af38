using System;

namespace TalmeVio.Web.SpreadsheetFunctions.MicroChartFunctions
{
  /// <summary>
  /// Event Arguments for an editable function found event
  /// </summary>
  public class EditableFunctionFoundEventArgs : EventArgs
  {
    /// <summary>
    /// Immutable after construction; the values are exposed only through read-only properties.
    /// </summary>
    private string m_SheetName;
    private int m_Column;
    private int m_Row;
    private string m_Formula;

    /// <summary>
    /// Constructs an instance of the EditableFunctionFoundEventArgs class
    /// </summary>
    /// <param name="sheetname">Name of sheet function found on</param>
    /// <param name="Column">Column of the cell containing the Editable function</param>
    /// <param name="Row">Row of the cell containing the Editable function</param>
    /// <param name="formula">Edit formula</param>
    internal EditableFunctionFoundEventArgs(string sheetname, int Column, int Row, string formula)
    {
      // The values are stored exactly as passed, without any check for null or range.
      m_SheetName = sheetname;
      m_Column = Column;
      m_Row = Row;
      m_Formula = formula;
    }

    /// <summary>Name of Sheet where function found</summary>
    public string SheetName { get { return m_SheetName; } }
    /// <summary>Column of the cell containing the Editable function</summary>
    public int Column { get { return m_Column; } }
    /// <summary>Row of the cell containing the Editable function</summary>
    public int Row { get { return m_Row; } }
    /// <summary>Edit formula</summary>
    public string Formula { get { return m_Formula; } }
  }
}
