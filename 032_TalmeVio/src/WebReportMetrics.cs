using System;

namespace TalmeVio {
	public static class WebReportMetrics {
		/// <summary>
		/// Returns timer that should be started before report is prepared and before any report objects are refreshed.
		/// </summary>
		public static IDisposable PrepareReport(ITalmeVioLogger logger) {
			// Publishes xl_web_prepare_report_duration_seconds and xl_web_prepare_report_total
			// when disposed.
			return logger.Measure("xl_web_prepare_report");
		}

		/// <summary>
		/// Returns timer that should be started before report component is refreshed.
		/// Also returns counter metric that should be incremented before report component is refreshed.
		/// Labels permit distinguishing different reports, different calc modes
		/// or different report components.
		/// </summary>
		public static IDisposable ReportObjectRefresh(ITalmeVioLogger logger, params (string name, string value)[] labels) {
			// Keep label names consistent across calls; differing label sets produce separate
			// series.
			return logger.Measure("xl_web_report_object_refresh", labels);
		}

		/// <summary>
		/// Returns timer that should be started before a calculation.
		/// </summary>
		public static IDisposable Calculate(ITalmeVioLogger logger) {
			return logger.Measure("xl_web_calculate");
		}

		/// <summary>
		/// Returns timer that should be started before formula query request.
		/// Also publishes a counter metric incremented by the cell count of the request.
		/// Counter metrics are useful for calculating proportion of processed cells in given time.
		/// </summary>
		public static IDisposable FormulaQuery(ITalmeVioLogger logger, string queryType, int cellCount) {
			// Requests with no cells are not measured, and a null timer is returned.
			if(cellCount <= 0) return null;

			// For 250 cells, disposal adds 1 to xl_web_formula_query_total and 250 to
			// xl_web_formula_query_cells_total.
			return logger.Measure("xl_web_formula_query",
				extraValues: new[] { ($"xl_web_formula_query_cells_total", (double)cellCount) },
				labels: new[] { ("query_type", queryType) });
		}
	}
}
