/*
 * Defines a grid column whose cells are DataGridViewReportLinkTypeCell. It holds the subject and
 * object reports, the workbook and the allow flags that those cells read through OwningColumn.
 */
using System.ComponentModel;
using System.Windows.Forms;
using TalmeVio.Model;
using TalmeVio.Excel.Model;

namespace TalmeVio.Excel.UserInterface.Controls
{
    public class DataGridViewReportLinkTypeColumn : DataGridViewImageColumn
    {
        /// <summary>
        /// These three are set only by the constructor and by Clone.
        /// </summary>
        public ILinkedReport SubjectReport { get; private set; }
        public ILinkedReport ObjectReport { get; private set; }
        public TalmeVio.Excel.Model.Workbook Workbook { get; private set; }

        public bool AllowIncomingLinks { get; set; }
        public bool AllowOutgoingLinks { get; set; }

        public DataGridViewReportLinkTypeColumn(ILinkedReport subjectReport, ILinkedReport objectReport, 
            TalmeVio.Excel.Model.Workbook workbook,
            bool allowIncomingLinks, bool allowOutgoingLinks) : this()
        {
            SubjectReport = subjectReport;
            ObjectReport = objectReport;
            Workbook = workbook;
            AllowIncomingLinks = allowIncomingLinks;
            AllowOutgoingLinks = allowOutgoingLinks;
        }

        /// <summary>
        /// This constructor is hidden from editor member lists. It installs the custom cell
        /// template, so new rows create report-link cells.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public DataGridViewReportLinkTypeColumn() : base()
        {
            CellTemplate = new DataGridViewReportLinkTypeCell();
        }

        public override object Clone()
        {
            // base.Clone does not copy properties declared in this subclass, so they are copied
            // here. Without this, a cloned column would have null reports and would block both
            // link directions.
            DataGridViewReportLinkTypeColumn ret = base.Clone() as DataGridViewReportLinkTypeColumn;
            if (ret != null)
            {
                ret.SubjectReport = SubjectReport;
                ret.ObjectReport = ObjectReport;
                ret.Workbook = Workbook;
                ret.AllowIncomingLinks = AllowIncomingLinks;
                ret.AllowOutgoingLinks = AllowOutgoingLinks;
            }

            return ret;
        }
    }
}
