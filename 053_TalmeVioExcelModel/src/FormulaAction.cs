/*
 * Plain data holders: one pairs a worksheet, cell location and value with an Action; the other
 * tracks string-keyed pending Actions and two flags.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using TalmeVio.Model;

namespace TalmeVio.Excel.Model
{
    public class FormulaAction
    {
        public TalmeVio.Model.Worksheet ResetWorksheet { get; set; }
        public Point ResetLocation { get; set; }
        public object ResetValue { get; set; }

        public Action Action { get; set; }

    }

    public class InCellChartFormulaCollection
    {
        public InCellChartFormulaCollection()
        {
            // Created here so the dictionary is never null; its private setter stops callers
            // replacing it.
            PendingInsertions = new Dictionary<string, Action>();
        }

        public bool InsertionsExecuting { get; set; }

        public bool CalculateCausedByInsertions { get; set; }


        public Dictionary<string, Action> PendingInsertions { get; private set; }

    }
}
