/*
 * Event data carrying the Report that a change notification refers to, fixed in the constructor
 * and exposed read-only.
 */
using System;

namespace TalmeVio.Data.ReportDefinition
{
    public class ReportChangedEventArgs : EventArgs
    {
        private Report m_Report;

        public ReportChangedEventArgs(Report Rep)
        {
            m_Report = Rep;
        }

        public Report Report
        {
            get
            {
                return m_Report;
            }
        }
    }
}
