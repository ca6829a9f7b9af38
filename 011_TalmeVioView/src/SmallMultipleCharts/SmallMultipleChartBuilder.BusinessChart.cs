/*
 * Turns off the series axis's non-empty setting while a business chart's report is built, so empty
 * series stay in the result, and writes the saved setting back after the base restore. SetupReport
 * must run before either RestoreReport overload, because both overloads write back the value that
 * setup stored.
 */
using System.Collections.Generic;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.View.SmallMultipleCharts
{
    public partial class SmallMultipleChartBuilder
    {
        /// <summary>
        /// The base ReportBuilder for Business Charts.
        /// </summary>
        private class BusinessChartReportBuilder : StandardReportBuilder
        {
            /// <summary>
            /// The series axis NonEmpty value as it was before SetupReport; it has meaning only
            /// after SetupReport has run.
            /// </summary>
            private bool _seriesNonEmpty;

            internal BusinessChartReportBuilder(Model.Workbook wb, Model.SmallMultipleChart smc) : base(wb, smc)
            {
            }

            internal override void SetupReport(DataEngine de)
            {
                // Business charts need the empty series too.
                _seriesNonEmpty = SmallMultipleChart.SeriesAxis.NonEmpty;
                // Cleared before the base setup so the report the base builds already includes the
                // empty series.
                SmallMultipleChart.SeriesAxis.NonEmpty = false;

                base.SetupReport(de);
            }

            internal override void RestoreReport(DataEngine de)
            {
                // The base restore runs first and the saved flag is written afterwards, the
                // reverse of the order used in SetupReport.
                base.RestoreReport(de);

                SmallMultipleChart.SeriesAxis.NonEmpty = _seriesNonEmpty;
            }

            internal override void RestoreReport(DataEngine de, Dictionary<Axes, IEnumerable<Dimension>> originalSetup)
            {
                base.RestoreReport(de, originalSetup);

                SmallMultipleChart.SeriesAxis.NonEmpty = _seriesNonEmpty;
            }
        }
    }
}
