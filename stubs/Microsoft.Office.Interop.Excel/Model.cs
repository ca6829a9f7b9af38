// Stand-in for the Excel object model (Microsoft.Office.Interop.Excel): the members the add-in's workbook model (053) calls
// on sheets, names, borders, query tables and the application, over the in-memory objects of Core.cs.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Office.Interop.Excel
{
    public delegate void RefreshEvents_BeforeRefreshEventHandler(ref bool Cancel);
    public delegate void RefreshEvents_AfterRefreshEventHandler(bool Success);

    public partial interface _Worksheet
    {
        string Name { get; set; }
        XlSheetVisibility Visible { get; set; }
        void Activate();
    }

    public partial interface _OLEObject
    {
        dynamic Object { get; }
    }

    public partial interface Application
    {
        XlMousePointer Cursor { get; set; }
    }

    public partial class ApplicationClass
    {
        public XlMousePointer Cursor { get; set; } = XlMousePointer.xlDefault;
    }

    public partial class GroupShapes
    {
        public dynamic Parent { get; set; }
    }

    public partial interface Name
    {
        dynamic RefersToR1C1 { get; set; }
        dynamic Value { get; set; }
    }

    /// <summary>Formulas are kept as text, so a name refers to the same text in either reference style.</summary>
    public partial class NameClass
    {
        public dynamic RefersToR1C1 { get => RefersTo; set => RefersTo = value; }
        public dynamic Value { get => RefersTo; set => RefersTo = value; }
    }

    /// <summary>The border of each edge of a range, held on its cells (Formats.cs).</summary>
    public partial class Borders
    {
        private readonly Range _range;
        internal Borders(Range range) { _range = range; }
        public Border this[XlBordersIndex Index] => new Border(_range, Index);
    }

    public delegate void ChartEvents_CalculateEventHandler();
    public delegate void ChartEvents_ResizeEventHandler();
    public delegate void ChartEvents_SeriesChangeEventHandler(int SeriesIndex, int PointIndex);

    public partial class Chart
    {
        public event ChartEvents_CalculateEventHandler Calculate;
        public event ChartEvents_ResizeEventHandler Resize;
        public event ChartEvents_SeriesChangeEventHandler SeriesChange;
    }

    public partial class QueryTable
    {
        public event RefreshEvents_BeforeRefreshEventHandler BeforeRefresh;
        public event RefreshEvents_AfterRefreshEventHandler AfterRefresh;
    }

    /// <summary>The query tables of a sheet, 1-based.</summary>
    public partial class QueryTables
    {
        public List<QueryTable> Items { get; } = new List<QueryTable>();
        public QueryTable this[object Index] => Items[Convert.ToInt32(Index) - 1];
        public System.Collections.IEnumerator GetEnumerator() => Items.GetEnumerator();
    }

    /// <summary>The parameters of a query table, 1-based.</summary>
    public partial class Parameters
    {
        public List<Parameter> Items { get; } = new List<Parameter>();
        public Parameter this[object Index] => Items[Convert.ToInt32(Index) - 1];
    }

    public partial class Range
    {
        /// <summary>Replaces text in the cells' values and formulas; whole-cell or part matches, optionally case-sensitive.</summary>
        public bool Replace(object What, object Replacement, object LookAt = null, object SearchOrder = null, object MatchCase = null, object MatchByte = null, object SearchFormat = null, object ReplaceFormat = null)
        {
            string what = Convert.ToString(What), with = Convert.ToString(Replacement);
            bool whole = LookAt is XlLookAt l && l == XlLookAt.xlWhole;
            var comparison = MatchCase is bool m && m ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            string Swap(object v)
            {
                if (!(v is string s) || what.Length == 0) return null;
                if (whole) return string.Equals(s, what, comparison) ? with : null;
                var found = false;
                for (int i = s.IndexOf(what, comparison); i >= 0; i = s.IndexOf(what, i + with.Length, comparison))
                {
                    s = s.Substring(0, i) + with + s.Substring(i + what.Length);
                    found = true;
                }
                return found ? s : null;
            }
            foreach (var cell in Worksheet.CellStore.Where(kv => kv.Key.Row >= R1 && kv.Key.Row <= R2 && kv.Key.Column >= C1 && kv.Key.Column <= C2).Select(kv => kv.Value))
            {
                var f = Swap(cell.Formula);
                if (f != null) cell.Formula = f;
                var v = Swap(cell.Value);
                if (v != null) cell.Value = v;
            }
            return true;
        }
    }
}
