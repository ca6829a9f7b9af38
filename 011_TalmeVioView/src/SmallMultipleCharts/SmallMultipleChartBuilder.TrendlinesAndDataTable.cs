/*
 * Builds two kinds of chart data. A trendline calculator groups a chart's data series by chart
 * area and can fix up fitted coefficients, average values while skipping NaN, and read a series'
 * values for one animation frame. DataTableBuilder turns the chart's retrieved members and series
 * points into a DataTable: string columns for member captions come first, then double columns for
 * values. It also gives a number format string and a title for that table.
 */
using MathNet.Numerics.Distributions;
using MathNet.Numerics.LinearAlgebra.Double;
using MathNet.Numerics.Statistics;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.Model.Charting;
using TalmeVio.Resources;

namespace TalmeVio.View.SmallMultipleCharts {
	/// <summary>
	/// This class builds all/most of the SmallMultipleChart presenter and cache for the renderer
	/// </summary>
	public partial class SmallMultipleChartBuilder : ChartBuilder {

		public partial class TrendlineCalculator {
			/// <summary>
			/// Keys are chart area names from the series' y and x indices. Only Data series that
			/// UseSeries accepts are kept, and this sets FoundSeries and FoundYAxisType on the
			/// trendline as a side effect.
			/// </summary>
			private Dictionary<string, List<Series>> GetApplicableSeries(SmallMultipleChart chart, Trendline trendline) {
				bool ytype = true;
				var serNames = new Dictionary<string, List<Series>>();

				foreach (var s in chart.Chart.Series) {
					var asc = s as IAutoScaleSeries;
					if (asc is null || asc.SeriesType != SeriesTypes.Data)
						continue;

					SmallMultipleChart.ParseSeriesName(s.Name, out var yIndex, out var xIndex, out var seriesIndex);

					// RetrievedMembers[1] holds the series hierarchies; each one is indexed by the
					// series index parsed from the name.
					var serieses = chart.RetrievedMembers[1];

					string uniqueAttrName = "";
					string comma = "";
					// With no series hierarchies, the name stays empty and UseSeries sees an empty
					// string.
					if (serieses is not null && serieses.Count > 0 && serieses[0] is not null && serieses[0].Count > 0) {
						foreach (var series in serieses) {
							uniqueAttrName += comma + series[seriesIndex].UniqueName;
							comma = ",";
						}
					}

					if (!UseSeries(trendline, uniqueAttrName))
						continue;

					string chartArea = SmallMultipleChart.GetChartAreaName(yIndex, xIndex);
					if (!serNames.TryGetValue(chartArea, out var list)) {
						list = new List<Series>();
						serNames.Add(chartArea, list);
					}
					list.Add(s);
					// Stays true only while every accepted series is on the secondary axis; one
					// primary series among two makes the result Primary.
					ytype = ytype && (s.YAxisType == AxisType.Secondary);
				}

				trendline.FoundSeries = (serNames.Count > 0);
				// Secondary needs at least one series found and all of them secondary; with none
				// found, ytype is still true, so the FoundSeries check is needed.
				trendline.FoundYAxisType = trendline.FoundSeries && ytype ? AxisType.Secondary : AxisType.Primary;

				return serNames;
			}

			private void FixupCoefficients(Trendline tl, double[]? coefficients) {
				if (coefficients is null)
					return;

				switch (tl.Type) {
					case Trendline.TrendlineTypes.Exponential:
					case Trendline.TrendlineTypes.Power:
						// Index 1 becomes e raised to its value, so 0.6931 becomes about 2.0.
						// Other trendline types, and arrays with fewer than two entries, are left
						// unchanged.
						if (coefficients.Length is > 1)
							coefficients[1] = Math.Exp(coefficients[1]);
						break;
				}
			}

			private static double GetAverage(IEnumerable<double> nums) {
				double sum = 0;
				int count = 0;

				foreach (double val in nums) {
					if (!double.IsNaN(val)) {
						sum += val;
						count++;
					}
				}

				// NaN entries are skipped, so {1, NaN, 3} averages to 2. An empty or all-NaN input
				// gives NaN rather than dividing by zero.
				return count is 0 ? double.NaN : sum / count;
			}

			private static void GetValues(Series ser, int? animationFrame, out double?[]? yValues, out double?[]? xValues) {
				if (animationFrame is null) {
					// Series that lack the interface give null arrays.
					yValues = (ser as IAutoScaleSeries)?.YValues;
					xValues = (ser as IXYAutoScaleSeries)?.XValues;
				}
				else {
					// A direct cast, so a non-animated series given a frame throws
					// InvalidCastException.
					var animatedSeries = (SmallMultipleChart.IAnimatedSeries)ser;
					yValues = animatedSeries.YValues[animationFrame.Value];
					xValues = (ser is IXYAutoScaleSeries) ? animatedSeries.XValues[animationFrame.Value] : null;
				}
			}
		}

		/// <summary>
		/// Where to put chart static elements after the animated report completes
		/// </summary>
		public enum ReportFinalState {
			/// <summary>
			/// Leave in the last rendered position
			/// </summary>
			Leave,
			/// <summary>
			/// Return the animatable elements to their original position / state
			/// </summary>
			ReturnToOriginal,
			/// <summary>
			/// Move elements like axes to logical final position - can mean can't animate back to original state
			/// </summary>
			MoveToLogicalPositions
		}
	}

	/// <summary>
	/// Utility class for getting the underlying data of the chart to a data table for divisive normalisation and data tooltip
	/// </summary>
	public class DataTableBuilder {
		/// <summary>
		/// The engine is used only for cube metadata lookups; the chart supplies members and
		/// series.
		/// </summary>
		private DataEngine _de;
		private TalmeVio.Model.SmallMultipleChart _smc;

		/// <summary>
		/// Create a data table builder
		/// </summary>
		public DataTableBuilder(DataEngine de, TalmeVio.Model.SmallMultipleChart smc) {
			_de = de;
			_smc = smc;
		}

		/// <summary>
		/// Build a model DataTable from the chart couched in terms of the double data in the chart. Used for divisive normalisation and data tooltip
		/// </summary>
		public DataTable BuildTable(Point? chartArea = null) {
			DataTable result = new DataTable();

			bool xAxisMembers = false, yAxisMembers = false, seriesMembers = false;
			if (chartArea == null) {
				// X and y axis member columns are included only for the whole chart; with one
				// chart area given, rows carry only series captions.
				xAxisMembers = _smc.RetrievedMembers[3].Count > 0;
				yAxisMembers = _smc.RetrievedMembers[2].Count > 0;
			}
			seriesMembers = _smc.RetrievedMembers[1].Count > 0;
			bool xyChart = _smc.IsXYChart;
			// Always true, so y is always the second value after x on XY charts.
			bool yValues = true;
			bool hasZValues = _smc.HasZValues;
			bool hasMultipleValues = _smc.HasMultipleValues;

			bool[] outputMembers = new bool[] { hasMultipleValues, seriesMembers, yAxisMembers, xAxisMembers };
			// Columns are made in axis order 3, 2, 1, then 0, which matches the AddMembers calls
			// below. Axis 0 appears only when there are multiple values.
			for (int axis = 3; axis >= 0; axis--) {
				if (outputMembers[axis]) {
					var hiers = _smc.RetrievedMembers[axis];
					for (int i = 0; i < hiers.Count; i++) {
						var hier = hiers[i];
						CreateHierarchyColumns(result, hier, typeof(string));
					}
				}
			}
			if (hasMultipleValues) {
				if (xyChart) {
					CreateMemberColumn(result, "x", typeof(double));
				}
				if (yValues) {
					CreateMemberColumn(result, "y", typeof(double));
				}
				if (hasZValues) {
					CreateMemberColumn(result, "z", typeof(double));
				}
			}
			else {
				var members = _smc.RetrievedMembers[0];
				// With no value members, the table keeps only its hierarchy columns and gets no
				// rows.
				if (members.Count == 0 || members[0].Count == 0)
					return result;
				for (int p = 0; p < members[0].Count; p++) {
					string comma = "";
					// Captions from every value hierarchy at position p are joined with ", ",
					// skipping empty ones. If all are empty, null is passed as the caption.
					string valueCaption = null;
					for (int i = 0; i < members.Count; i++) {
						string caption = members[i][p].Caption;
						if (!caption.IsNullOrEmpty()) {
							valueCaption += comma + caption;
							comma = ", ";
						}
					}
					CreateMemberColumn(result, valueCaption, typeof(double));
				}
			}

			foreach (TalmeVio.Model.Charting.Series ser in _smc.Chart.Series) {
				if (ser is not TalmeVio.Model.Charting.ITypedSeries ts || ts.SeriesType != TalmeVio.Model.Charting.SeriesTypes.Data)
					continue;

				List<string> newRow = new List<string>();

				SmallMultipleChart.ParseSeriesName(ser.Name, out int yNum, out int xNum, out int valueNum);

				if (chartArea != null) {
					// chartArea.X is compared to the y index and chartArea.Y to the x index.
					if (chartArea.Value.X != yNum)
						continue;
					if (chartArea.Value.Y != xNum)
						continue;
				}

				AddMembers(3, outputMembers, xNum, newRow);
				AddMembers(2, outputMembers, yNum, newRow);
				AddMembers(1, outputMembers, valueNum, newRow);

				// The row is sized to every column. The member captions are copied to the start,
				// and the value slots after them stay null until filled.
				object?[] row = new object?[result.Columns.Count];
				Array.Copy(newRow.ToArray(), row, newRow.Count);

				var asc = ser as TalmeVio.Model.Charting.IAutoScaleSeries;
				var xydc = ser as TalmeVio.Model.SmallMultipleChart.IXYSmallMultipleSeries;
				var zdc = ser as TalmeVio.Model.SmallMultipleChart.IZSmallMultipleSeries;

				for (int i = 0; i < ser.Points.Count; i++) {
					// Each point reuses the same row and starts writing again just after the
					// member captions.
					int idx = newRow.Count; //we always process the measures in order, skipping when we don't have that measure type

					if (outputMembers[0]) {
						// put in the show hierarchies
						var hiers = _smc.RetrievedMembers[0];
						for (int j = 0; j < hiers.Count; j++) {
							// Measure captions are read at the point index, so there must be as
							// many measure members as points.
							row[idx] = hiers[j][i].Caption;
							idx++;
						}
					}

					if (hasMultipleValues) {
						if (xyChart && xydc is not null) {
							AddValue(row, ref idx, xydc.XValues, i);
						}
						if (yValues && asc is not null) {
							AddValue(row, ref idx, asc.YValues, i);
						}
						if (hasZValues && zdc is not null) {
							AddValue(row, ref idx, zdc.ZValues, i);
						}
						// Rows.Add copies the array's values into a new DataRow, so reusing the
						// row array for the next point is fine.
						result.Rows.Add(row);
					}
					else if (yValues && asc is not null) {
						// In single-value mode, point i goes to its own column and the whole
						// series becomes one row.
						row[newRow.Count + i] = asc.YValues[i];
					}
				}
				if (!hasMultipleValues) {
					result.Rows.Add(row);
				}
			}
			return result;
		}

		private void AddMembers(int axis, bool[] outputMembers, int position, List<string> members) {
			if (!outputMembers[axis])
				return;

			var hiers = _smc.RetrievedMembers[axis];
			if (hiers.Count > 0) {
				foreach (var hier in hiers) {
					var mem = hier[position];
					members.Add(mem.Caption);
				}
			}
		}

		private void AddValue(object?[] row, ref int idx, double?[]? values, int pt) {
			// Writes the slot and then moves idx on, so the x, y and z values land in order.
			row[idx++] = values[pt];
		}


		private void CreateHierarchyColumns(DataTable dt, MemberInfoList hier, Type type) {
			string name = hier.UniqueName;
			if (_smc.DataSourceType == TalmeVio.Model.DataSourceTypes.Cube)
				name = _de.GetHierProp(_smc.Report.Connection, name, "HIERARCHY_CAPTION");

			DataColumn hierCol;
			// The internal name "col" plus the column count stays unique. The readable name goes
			// in Caption.
			hierCol = new DataColumn("col" + dt.Columns.Count, type);
			hierCol.Caption = name;
			dt.Columns.Add(hierCol);
		}

		private void CreateMemberColumn(DataTable dt, string mem, Type type) {
			DataColumn memCol;
			// The caption comes from GetNextUniqueOrdinal, checked against existing column names.
			string name = StringExtensions.GetNextUniqueOrdinal(mem, null, s => !dt.Columns.Contains(s));

			memCol = new DataColumn("col" + dt.Columns.Count, type);
			memCol.Caption = name;
			dt.Columns.Add(memCol);
		}

		public string GetNumberFormatString() {
			if (_smc.DataSourceType == TalmeVio.Model.DataSourceTypes.Cube) {
				try {
					var dim = _smc.Report.MeasuresDimension;
					if (dim is not null) {
						var sel = dim.MemberSelections.FirstOrDefault();
						// Uses the first selected measure, or the dimension's default member when
						// nothing is selected. Its OLAP format string is converted for the
						// engine's current culture.
						string member = sel is null ? _de.GetHierProp(_smc.Report.Connection, dim.UniqueName, "DEFAULT_MEMBER") : sel.Item.UniqueName;
						return NumberFormatConvertor.ConvertOlapFormatStringToDotNet(_de.GetMeasureProp(_smc.Report.Connection, member, "DEFAULT_FORMAT_STRING"), _de.CurrentCulture);
					}
				}
				catch (TalmeVio.Data.Access.MetadataException) {
					// measure may no longer be available
				}
			}
			// Used for non-cube sources, when there is no measures dimension, and after a
			// MetadataException.
			return "0.00";
		}

		public string GetTitle(Point? chartArea = null) {
			string articles;
			if (chartArea is null) {
				articles = TextResources.GetString("AllChartData");
			}
			else {
				List<string> desc = new List<string>();
				// Axis 2 is read with chartArea.X and axis 3 with chartArea.Y, which matches the
				// pairing BuildTable uses.
				string? xAxis = GetMemberFromAxis(2, chartArea.Value.X);
				string? yAxis = GetMemberFromAxis(3, chartArea.Value.Y);
				if (xAxis is not null) {
					desc.Add(xAxis);
				}
				if (yAxis is not null) {
					desc.Add(yAxis);
				}
				// When neither axis gives a caption, this falls back to the all-data text, the
				// same as for the whole chart.
				articles = desc.Count is 0 ? TextResources.GetString("AllChartData") : string.Join(", ", desc);
			}
			return string.Format(TextResources.GetString("DataTableWithDescription"), articles);
		}

		private string? GetMemberFromAxis(int axis, int pos) {
			var hiers = _smc.RetrievedMembers[axis];
			// Only the first hierarchy's caption is used. An out-of-range position or an empty
			// axis gives null, so that part is left out of the title.
			if (hiers.Count > 0 && pos >= 0 && pos < hiers[0].Count)
				return hiers[0][pos].Caption;
			return null;
		}
	}
}
