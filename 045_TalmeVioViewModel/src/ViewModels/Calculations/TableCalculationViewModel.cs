/*
 * Wraps a table's client-side calculation for editing and keeps the table alongside it to resolve
 * the column the calculation is linked to.
 */
using System;

using TalmeVio.Model;
using TalmeVio.Data.Access;

namespace TalmeVio.ViewModel.ViewModels.Calculations {
  public class TableCalculationViewModel : SerialisableObjectViewModelBase {

    public TableCalculationViewModel(Table table, Table.ClientCalculation calculation) {
      this.EditingObject = calculation;
      this.Table = table;
    }

    public Table Table { get; private set; }
    public Table.ClientCalculation Calculation { get { return this.EditingObject as Table.ClientCalculation; } }

    public string AttachedTo {
      get {
        // Looks up the display column whose field name matches the linked column and returns its
        // caption, falling back to the raw linked column name when none matches.
        RowsetColumn column = this.Table.DisplayColumns.Find(c => c.FieldName == this.Calculation.LinkedColumn);
        if (column != null) {
          return column.Caption;
        } else {
          return this.Calculation.LinkedColumn;
        }
      }
    }

    public override String HelpUrl {
      get { return "https://docs.example/table-calculations"; }
    }
  }
}
