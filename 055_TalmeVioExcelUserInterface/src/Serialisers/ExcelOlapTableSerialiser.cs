/*
 * Adapts the generic OLAP table serialiser to Excel by forwarding every overridden hook to one
 * ExcelTableSerialiserCommon helper. The helper is built once in the constructor with the workbook
 * set and a reference back to this serialiser. Where base-class behaviour is needed, it receives
 * base methods as delegates, so the helper decides when serialisation and table clearing run.
 */
using System;
using System.Drawing;
using TalmeVio.Data;
using TalmeVio.Model;
using TalmeVio.View.Tabular;

namespace TalmeVio.Excel.UserInterface.Serialisers
{
  public class ExcelOlapTableSerialiser : OlapTableSerialiser
  {
    #region Constructors / Destructor
    protected ExcelTableSerialiserCommon _helper;

    public ExcelOlapTableSerialiser(DataEngine de, Excel.Model.Workbook book, Excel.Model.Worksheet sheet, TalmeVio.Model.Table tbl, Excel.Model.WorkbookSet wbs)
      : base(de, book, sheet, tbl)
    {
      this._helper = new ExcelTableSerialiserCommon(wbs, book, sheet, tbl, this);
    }

    #endregion

    #region Public methods

    public override void Serialise()
    {
      // Passing base.Serialise as a delegate lets the helper wrap the core serialisation in its
      // own steps and decide when it runs.
      _helper.Serialise(base.Serialise);
    }
    #endregion

    protected override void OnBeforeSerialise(out bool cancelled)
    {
      // base.ClearTable is handed over the same way, and the helper sets cancelled, which returns
      // to the base class through the out parameter.
      _helper.OnBeforeSerialise(base.ClearTable, out cancelled);
    }

    protected override void OnAfterData()
    {
      // first run-through has refreshed client calcs - now re-run to update
      _helper.RecalculateFormulaClientCalculations();
    }

    #region Tabular display abstract methods

    protected override void OnFormatRangeBegin() { _helper.OnFormatRangeBegin(); }
    protected override void OnFormatRangeEnd() { _helper.OnFormatRangeEnd(); }
    protected override void FormatRange(Rectangle oRect, TalmeVio.Model.Range CellFmtSource)
    {
      _helper.FormatRange(oRect, CellFmtSource);
    }


    protected override void FormatRange(Rectangle oRect, CellFormat CellFmt)
    {
      _helper.FormatRange(oRect, CellFmt);
    }

    protected override void FormatRangeAlternate(Rectangle oRect, TalmeVio.Model.Range CellFmtSource, TableDisplayHelper displayHelper, bool even)
    {
      _helper.FormatRangeAlternate(oRect, CellFmtSource, displayHelper, even);
    }

    protected override void UpdateTableCharts()
    {
      _helper.UpdateTableCharts();
    }
    #endregion
  }
}
