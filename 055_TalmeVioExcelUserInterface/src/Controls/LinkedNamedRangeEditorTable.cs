/*
 * Adds table-specific behaviour to the generic linked named range editor. Init stores the table
 * and then hands its NamedRanges to the base Init. UpdateItem builds each item's text from a
 * localized string chosen by the range type. The three column types append the column's caption,
 * which is looked up in the table's client calculations when the column option holds a GUID.
 * EditNamedRange opens a modal TableNamedRangeForm and reports whether it closed with OK.
 */
using TalmeVio.Data;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface.Forms;
using TalmeVio.Resources;
using TalmeVio.Model;
using Workbook = TalmeVio.Excel.Model.Workbook;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.Controls
{
    public class LinkedNamedRangeEditorTable : LinkedNamedRangeEditor<TalmeVio.Model.Table.NamedRangeTypes>
    {
        /// <summary>
        /// Assigned before the base Init is called, so it is already set if that call builds items.
        /// </summary>
        private TalmeVio.Model.Table _tbl;

        public void Init(WorkbookSet wbs, Workbook wb, TalmeVio.Model.Table tbl)
        {
            _tbl = tbl;
            Init(wbs, wb, _tbl.NamedRanges);
        }

        protected override void UpdateItem(NamedRangeItem nr)
        {
            // Recomputes the item's display text from its current type and options; _wbs is not
            // declared here and comes from the base class.
            nr.Update(GenerateDescription(nr.NamedRange, _wbs.DataEngine, _tbl));
        }

        private string GenerateDescription(LinkedNamedRange<TalmeVio.Model.Table.NamedRangeTypes> nr,
            DataEngine de, TalmeVio.Model.Table tbl)
        {
            string description;
            // Each type maps to one resource key. The three column types reuse the whole-table key
            // and add " - " plus the column caption; for example, ColumnData for a column titled
            // Sales gives the rdData text followed by " - Sales".
            switch (nr.Type)
            {
                case TalmeVio.Model.Table.NamedRangeTypes.TableHeaderAndData:
                    description = TextResources.GetString("rdHeadersAndData");
                    break;
                case TalmeVio.Model.Table.NamedRangeTypes.TableHeader:
                    description = TextResources.GetString("rdHeaders");
                    break;
                case TalmeVio.Model.Table.NamedRangeTypes.TableData:
                    description = TextResources.GetString("rdData");
                    break;
                case TalmeVio.Model.Table.NamedRangeTypes.LastDataCell:
                    description = TextResources.GetString("rdLastDataCell");
                    break;
                case TalmeVio.Model.Table.NamedRangeTypes.ColumnHeaderAndData:
                    // The "column" option must hold an IVariable<string>, because any other object
                    // makes the cast throw InvalidCastException.
                    description = TextResources.GetString("rdHeadersAndData") + " - "
                                                                              + GetColumnCaption(tbl,
                                                                                  TryGetVariableValue<string>(
                                                                                      (IVariable<string>)nr.Options["column"]));
                    break;
                case TalmeVio.Model.Table.NamedRangeTypes.ColumnHeader:
                    description = TextResources.GetString("rdHeaders") + " - "
                                                                       + GetColumnCaption(tbl,
                                                                           TryGetVariableValue<string>(
                                                                               (IVariable<string>)nr.Options["column"]));
                    break;
                case TalmeVio.Model.Table.NamedRangeTypes.ColumnData:
                    description = TextResources.GetString("rdData") + " - "
                                                                    + GetColumnCaption(tbl,
                                                                        TryGetVariableValue<string>(
                                                                            (IVariable<string>)nr.Options["column"]));
                    break;
                // Any type without a case here throws, so a new enum member needs a case before it
                // can be shown.
                default:
                    throw new System.NotImplementedException();
            }

            return description;
        }

        /// <summary>
        /// Falls back to the raw id when it is not a GUID or when the client calculation found for
        /// it is null. A null id comes back as null, which the string concatenation above renders
        /// as nothing.
        /// </summary>
        private string GetColumnCaption(TalmeVio.Model.Table tbl, string columnId)
        {
            if (System.Guid.TryParse(columnId, out System.Guid id))
            {
                if (tbl.ClientCalculations[id] != null)
                {
                    return tbl.ClientCalculations[id].Title;
                }
            }

            return columnId;
        }

        protected override bool EditNamedRange(LinkedNamedRange<TalmeVio.Model.Table.NamedRangeTypes> nr)
        {
            // The using block disposes the form once the dialog closes, and only an OK result
            // counts as an edit.
            using (TableNamedRangeForm f = new TableNamedRangeForm(_wbs, _tbl, nr))
            {
                return f.ShowDialog(this) == System.Windows.Forms.DialogResult.OK;
            }
        }
    }
}
