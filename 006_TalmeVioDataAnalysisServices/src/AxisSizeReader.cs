/*
 * Turns cell values from a query result into axis sizes: each cell index picks an axis of the
 * report, and the cell's number becomes that axis's paging total.
 */
using System.Collections.Generic;
using TalmeVio.Data.ReportDefinition;


namespace TalmeVio.Data.AnalysisServices
{
    internal class AxisSizeReader : TalmeVio.Data.Access.QueryReaderHandler
    {
        private TalmeVio.Data.ReportDefinition.Report _rep;

        internal AxisSizeReader(TalmeVio.Data.ReportDefinition.Report rep)
        {
            _rep = rep;
        }

        public override bool ReadCellData
        {
            get { return true; }
        }

        /// <summary>
        /// Value must be non-null, and the int cast truncates, so 12.9 gives 12.
        /// </summary>
        public override void OnCell(int CellIndex, double? Value, string FormatString, TalmeVio.Collections.OrderedDictionary<string, string> Properties)
        {
            ((TalmeVio.Data.PagingBase)_rep.Axes[TalmeVio.Data.ReportDefinition.Axis.GetAxisEnum(CellIndex)].Paging).TotalSize = new TalmeVio.IntVariable((int)Value.Value);
        }
    }
}
