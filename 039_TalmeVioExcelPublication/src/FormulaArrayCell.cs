/*
 * Wraps one Excel cell so its formula can be switched into an array formula and back while keeping
 * any merge the cell belongs to. Setting Cell records the merge area's A1 address. SetToArray
 * unmerges the area and re-enters the formula as an array formula, and SetToNormal reverses both
 * steps.
 */
using Microsoft.Office.Interop.Excel;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace TalmeVio.Excel.Publication
{
    public class FormulaArrayCell
    {
        private Range m_Cell;
        private string m_OriginalMerge;

        public Range Cell
        {
            get
            {
                return m_Cell;
            }

            set
            {
                m_Cell = value;
                // The merge is read at assignment time, so Cell must be set while the original
                // merge is still in place; setting it after SetToArray stores no merge.
                StoreMerge();
            }
        }

        private string OriginalMerge
        {
            get
            {
                return m_OriginalMerge;
            }
            set
            {
                m_OriginalMerge = value;
            }
        }

        private bool HasOriginalMerge
        {
            get
            {
                return Strings.Len(OriginalMerge) > 0;
            }
        }

        private void StoreMerge()
        {
            if (Cell is null)
            {
                OriginalMerge = "";
            }
            else if ((bool)System.Runtime.CompilerServices.RuntimeHelpers.GetObjectValue(Cell.MergeCells))
            {
                OriginalMerge = Cell.MergeArea.get_Address(System.Runtime.CompilerServices.RuntimeHelpers.GetObjectValue(Missing.Value), System.Runtime.CompilerServices.RuntimeHelpers.GetObjectValue(Missing.Value), XlReferenceStyle.xlA1, System.Runtime.CompilerServices.RuntimeHelpers.GetObjectValue(Missing.Value), System.Runtime.CompilerServices.RuntimeHelpers.GetObjectValue(Missing.Value));
            }
            else
            {
                OriginalMerge = "";
            }

        }

        public void SetToArray()
        {
            if (HasOriginalMerge)
            {
                // Excel rejects array formulas in merged cells, so the merge is removed first.
                Cell.MergeCells = false;
            }

            Cell.FormulaArray = System.Runtime.CompilerServices.RuntimeHelpers.GetObjectValue(Cell.Formula);
        }

        public void SetToNormal()
        {
            Cell.Formula = System.Runtime.CompilerServices.RuntimeHelpers.GetObjectValue(Cell.FormulaArray);
            if (HasOriginalMerge)
            {
                // The stored address, for example "$A$1:$C$1", is merged again on the cell's
                // worksheet after the formula is restored.
                Cell.Worksheet.Range[OriginalMerge].Merge();
            }

        }
    }
}
