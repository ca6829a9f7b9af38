/*
 * Builds the plotted extras of a small-multiple chart: comparison series, per-frame animation
 * values, trendline curves, cluster colouring of data points, reference bands per chart area and a
 * per-cell background colour grid. Reference values come either from a worksheet range clipped to
 * its used range or from a fixed two-row array; the first row gives minimums and an optional
 * second row gives maximums, and a single column is doubled so a line has two points. The nested
 * report builders line up the report's axes with the chart's axes, empty the axes left over, and
 * pick a query reader. They share one PositionMapping dictionary with whichever reader they
 * create. When an animation axis is defined, that reader is wrapped in an animation handler.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Linq;
using TalmeVio.Model;
using TalmeVio.Model.Charting;
using static TalmeVio.Model.SmallMultipleChart;
using Axis = TalmeVio.Data.ReportDefinition.Axis;
using System.Drawing;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Extensions;
using TalmeVio.View.Statistics;

namespace TalmeVio.View.SmallMultipleCharts
{
	public partial class SmallMultipleChartBuilder : ChartBuilder
	{
		/// <summary>
		/// A mutable static, so an assignment anywhere changes it for every builder.
		/// </summary>
		internal static Color NullColor = Color.Silver;

		/// <summary>
		/// Keeps nullable copies of the values on the wrapper and binds the points to the series.
		/// It then applies the template's chart type and settings, and puts the series at the front
		/// of the chart's collection, ahead of series already added.
		/// </summary>
		void PlotComparison(CustomSeriesTemplate template, IYSmallMultipleSeries ser, string areaName, System.Collections.IEnumerable xs, double[] ys)
		{
			ser.YValues = ToNullable(ys);
			var xyser = ser as IXYSmallMultipleSeries;
			// For XY series, xs must really be a double[], or this cast throws.
			if (xyser != null)
				xyser.XValues = ToNullable((double[])xs);
			ser.Series.ChartArea = areaName;

			ser.Series.Points.DataBindXY(xs, ys);

			ser.Series.ChartType = template.ChartType.Value;
			CopySettings(SmallMultipleChart.Template, template, ser.Series, ser.Series);

			Chart.Series.Insert(0, ser.Series);
		}

		/// <summary>
		/// ser must implement IAnimatedSeries. The per-frame arrays are allocated once, on the
		/// first call, sized by GetAnimationFrameCount, and animationframe must be below that
		/// count.
		/// </summary>
		void AddAnimationFrame(IYSmallMultipleSeries ser, int animationframe, System.Collections.IEnumerable xs, double[] ys)
		{
			var animser = ser as IAnimatedSeries;
			bool hasxvalues = ser is IXYSmallMultipleSeries;

			// Lazy allocation: later frames reuse these jagged arrays and only fill their own
			// slot.
			if (animser.YValues == null)
			{
				int afc = GetAnimationFrameCount();

				animser.YValues = new double?[afc][];
				if (hasxvalues)
					animser.XValues = new double?[afc][];
			}

			animser.YValues[animationframe] = ToNullable(ys);
			if (hasxvalues)
				animser.XValues[animationframe] = ToNullable((double[])xs);
		}

		/// <summary>
		/// Convert an Array ot type T struct, to an array of Nullable T, so that it can be consumed by IAnimatedSeries and IXYSmallMultipleSeries
		/// </summary>
		internal static T?[] ToNullable<T>(T[] arr) where T : struct
		{
			// Each element is wrapped, so no entry of the result is null. An empty input gives an
			// empty result.
			var result = new T?[arr.Length];
			for (int index = 0; index < arr.Length; index++)
				result[index] = arr[index];
			return result;
		}

		/// <summary>
		/// A double[] argument binds to the array overload above, because that overload is the
		/// better match.
		/// </summary>
		internal static T?[] ToNullable<T>(IEnumerable<T> items) where T : struct
		{
			return items.Cast<T?>().ToArray();
		}

		/// <summary>
		/// Applies the trendline's look and axis choice to the series that draws it.
		/// </summary>
		void CopySettings(Trendline trendline, IYSmallMultipleSeries ser)
		{
			ser.Series.ChartType = trendline.SeriesType;
			ser.Series.Color = trendline.Color;
			ser.Series.BorderWidth = trendline.BorderWidth;
			ser.Series.BorderDashStyle = trendline.BorderDashStyle;
			ser.Series.YAxisType = trendline.FoundYAxisType;
		}

		bool ValidateCoords(Trendline trendline, Tuple<double[], double[]> tuple)
		{
			// Needs a non-empty x array. XY charts also need x and y of equal length, while other
			// charts accept any y.
			return tuple.Item1 != null && tuple.Item1.Length != 0 && ((SmallMultipleChart.IsXYChart && tuple.Item1.Length == tuple.Item2.Length) || !SmallMultipleChart.IsXYChart);
		}

		bool ValidateCoeffs(Trendline trendline, double[] coefficients)
		{
			switch (trendline.Type)
			{
				case Trendline.TrendlineTypes.Polynomial:
					// The order is clamped to at least 1, so order 0 or 1 both need 2
					// coefficients, and order 3 needs 4.
					var order = Math.Max(1, trendline.EquationOrder);
					return coefficients.Length == order + 1;
				case Trendline.TrendlineTypes.Logarithmic:
				case Trendline.TrendlineTypes.Exponential:
				case Trendline.TrendlineTypes.Power:
					// These forms use exactly two coefficients: a multiplier or exponent first,
					// then the other term.
					return coefficients.Length == 2;
				default:
					// Any other trendline type is rejected with an exception rather than treated
					// as valid.
					throw new NotImplementedException();
			}
		}

		double CalcTrendlineValue(Trendline trendline, double[] coefficients, double x)
		{
			double value;
			switch (trendline.Type)
			{
				// Coefficients run from the highest power down. For order 2, coefficients [a,b,c]
				// and x=3, the loop adds a*9, b*3 and c*1, running order+1 times.
				case Trendline.TrendlineTypes.Polynomial:
					var order = Math.Max(1, trendline.EquationOrder);
					value = 0.0;
					for (var index = 0; order >= 0; order--, index++)
						value += coefficients[index] * MathExtensions.Pow(x, order);
					break;
				case Trendline.TrendlineTypes.Logarithmic:
					// c0*ln(x)+c1. With x=0 this gives negative infinity, which is turned into NaN
					// below.
					value = coefficients[0] * Math.Log(x) + coefficients[1];
					break;
				case Trendline.TrendlineTypes.Exponential:
					// c1*e^(c0*x). Overflow to infinity also ends as NaN.
					value = coefficients[1] * Math.Exp(coefficients[0] * x);
					break;
				case Trendline.TrendlineTypes.Power:
					value = coefficients[1] * Math.Pow(x, coefficients[0]);
					break;
				default:
					throw new NotImplementedException();
			}
			// Infinities are mapped to NaN, so every out-of-range result reaches callers as NaN.
			if (Double.IsInfinity(value))
				value = Double.NaN;
			return value;
		}

		/// <summary>
		/// Every series in Chart.Series must implement IYSmallMultipleSeries, because of the cast
		/// below. Only Data series contribute points, and each point must implement IClusterable.
		/// </summary>
		void ClusterPoints()
		{
			// A constant false, so every point lands under the single key "all" and clusters are
			// computed across all chart areas together.
			const bool onePerChartArea = false;
			Dictionary<string, List<DataPoint>> clusterdata_dict = new Dictionary<string, List<DataPoint>>();
			ClusterData clusterdata = new ClusterData(this.SmallMultipleChart);
			clusterdata.UseX = SmallMultipleChart.IsXYChart;
			clusterdata.UseY = true;

			//Breakup the points into different chart areas so that we calc the clusters per chartarea.
			foreach (Series ser in Chart.Series)
			{
				IYSmallMultipleSeries series = (IYSmallMultipleSeries)ser;
				if (series.SeriesType == SeriesTypes.Data)
				{
					List<DataPoint> clusterdata_points;
					// With per-area grouping, the key would combine page and section, e.g. "2:1".
					string key = onePerChartArea ? series.ChartAreaPage.ToString() + ":" + series.ChartAreaSection.ToString() : "all";
					if (!clusterdata_dict.TryGetValue(key, out clusterdata_points))
					{
						clusterdata_points = new List<DataPoint>();
						clusterdata_dict.Add(key, clusterdata_points);
					}
					clusterdata.AddValues(series, clusterdata_points);
				}
			}

			//Okay, now lets do the calcs
			Clustering cluster = new Clustering();
			// The clustering settings are copied once and then reused for each group.
			cluster.Clusters = this.SmallMultipleChart.ClusterInfo.Clusters;
			cluster.NormalizationMode = this.SmallMultipleChart.ClusterInfo.NormalizationMode;
			cluster.DistanceMode = this.SmallMultipleChart.ClusterInfo.DistanceMode;
			cluster.Iterations = this.SmallMultipleChart.ClusterInfo.Iterations;

			foreach (List<DataPoint> clusterdata_points in clusterdata_dict.Values)
			{
				// Cluster fills in each point's cluster id, which the loop below reads.
				cluster.Cluster(clusterdata_points);

				//Assign the cluster colors so the points/labels and whatever can pick the colors up
				foreach (DataPoint pt in clusterdata_points)
				{
					int cluster_id = ((TalmeVio.Model.Statistics.IClusterable)pt).Cluster;
					// The modulo wraps ids around the palette. With 3 colours, cluster 4 uses
					// colour index 1.
					Color color = this.SmallMultipleChart.Template.SeriesColors[cluster_id % this.SmallMultipleChart.Template.SeriesColors.Count];
					// Fill, border and marker all get the cluster colour, so each point is drawn
					// in one colour.
					pt.Color = pt.BorderColor = pt.MarkerColor = color;
				}
			}
		}

		public static bool HasXAxis(SmallMultipleChart smc)
		{
			// Pie-type series and tree maps have no X axis; every other chart has one.
			if (Chart.IsSeriesPie(smc.Template.ChartArea.AxisY.SeriesTemplate.Type))
				return false;

			if (smc.CustomChartType == SmallMultipleChart.CustomChartTypes.TreeMapChart)
				return false;

			return true;
		}

		public static bool HasYAxis(SmallMultipleChart smc)
		{
			// The same two conditions as HasXAxis, so the two methods always agree.
			if (Chart.IsSeriesPie(smc.Template.ChartArea.AxisY.SeriesTemplate.Type))
				return false;

			if (smc.CustomChartType == SmallMultipleChart.CustomChartTypes.TreeMapChart)
				return false;

			return true;
		}

		void AddReferences()
		{
			// Bar, pie and waterfall-bar charts get no reference series. Neither do charts that
			// have no fixed values and no valid range.
			if (Chart.IsBar || Chart.IsPie || SmallMultipleChart.CustomChartType == SmallMultipleChart.CustomChartTypes.WaterfallBar)
				return;
			if (SmallMultipleChart.ReferenceInfo.FixedValues == null &&
				(SmallMultipleChart.ReferenceInfo.Values == null || !SmallMultipleChart.ReferenceInfo.Values.IsValid))
				return;

			double?[] mins, maxs;
			GetReferenceValues(out mins, out maxs);

			// A null mins means the range fell outside the used range, or there was no source.
			if (mins == null) return;

			// Nulls and errors are interpolated so the reference line or band has no gaps.
			var myMins = ChartBuilder.TransformNullsAndErrors(mins, DisplayBlanksType.Interpolate);
			var myMaxs = maxs == null ? null : ChartBuilder.TransformNullsAndErrors(maxs, DisplayBlanksType.Interpolate);

			// The category labels are just indices, like "cat0" and "cat1", because the points are
			// placed on their own secondary X axis.
			string[] categories = new string[mins.Length];
			for (int index = 0; index < categories.Length; index++)
				categories[index] = "cat" + index.ToString(CultureInfo.InvariantCulture);

			// Without maxs each point has one Y value (a line); with maxs each point has two
			// values, a min and a max.
			double[][] vals = maxs == null ? new double[][] { myMins } : new double[][] { myMins, myMaxs };
			// Only mins gives a line, or a step line when the template asks for one. With maxs,
			// both branches give Area.
			SeriesChartType serTyp = maxs == null ? (SmallMultipleChart.ReferenceInfo.Template.Type == SeriesChartType.StepLine ? SeriesChartType.StepLine : SeriesChartType.Line) :
				(SmallMultipleChart.ReferenceInfo.Template.Type == SeriesChartType.StepLine ? SeriesChartType.Area : SeriesChartType.Area);
			foreach (ChartArea ca in Chart.ChartAreas)
			{
				int page, section;
				SmallMultipleChart.ParseChartAreaName(ca.Name, out page, out section);
				// One reference series is created per chart area, named from that area's page and
				// section.
				string refName = SmallMultipleChart.GetReferenceName(page, section);
				IYSmallMultipleSeries ser = SmallMultipleChart.CreateYSeries(refName, -1, page, section);
				// OnTop appends the series after the others; otherwise it goes to the front of the
				// collection.
				if (SmallMultipleChart.ReferenceInfo.OnTop)
					Chart.Series.Add(ser.Series);
				else
					Chart.Series.Insert(0, ser.Series);
				ser.SeriesType = SeriesTypes.Reference;
				ser.Series.ChartArea = ca.Name;
				ser.Series.ChartType = serTyp;
				ser.Series.XAxisType = AxisType.Secondary;
				// The secondary X range runs from 1 to the number of values, e.g. 5 values gives
				// 1..5, so the band spans the whole area.
				ca.AxisX2.Minimum = 1.0;
				ca.AxisX2.Maximum = myMins.Length;
				// An empty template colour becomes transparent instead of a default colour.
				ser.Series.BorderColor = SmallMultipleChart.ReferenceInfo.Template.BorderColor == Color.Empty ? Color.Transparent :
					SmallMultipleChart.ReferenceInfo.Template.BorderColor;
				ser.Series.Color = SmallMultipleChart.ReferenceInfo.Template.Color == Color.Empty ? Color.Transparent :
					SmallMultipleChart.ReferenceInfo.Template.Color;

				ser.Series.Points.DataBindXY(categories, vals);
			}
		}

		void GetReferenceValues(out double?[] mins, out double?[] maxs)
		{
			// A range takes precedence over fixed values. It is clipped to its worksheet's used
			// range, and no overlap yields null for both.
			if (SmallMultipleChart.ReferenceInfo.Values != null)
			{
				var validRange = SmallMultipleChart.ReferenceInfo.Values.Intersect(SmallMultipleChart.ReferenceInfo.Values.Worksheet.UsedRange);
				if (validRange == null)
				{
					mins = null;
					maxs = null;
					return;
				}
				GetReferenceValues(validRange, out mins, out maxs);
			}
			else if (SmallMultipleChart.ReferenceInfo.FixedValues != null)
			{
				// Columns are points and rows are min then max. Rows past the second are ignored.
				var dimcnt = SmallMultipleChart.ReferenceInfo.FixedValues.GetUpperBound(1) + 1;

				// A single column is doubled: {{5},{9}} gives mins [5,5] and maxs [9,9].
				mins = new double?[dimcnt == 1 ? 2 : dimcnt];
				for (int index = 0; index < dimcnt; index++)
					mins[index] = SmallMultipleChart.ReferenceInfo.FixedValues[0, index];
				if (dimcnt == 1)
					mins[1] = mins[0];

				if (SmallMultipleChart.ReferenceInfo.FixedValues.GetUpperBound(0) >= 1)
				{
					maxs = new double?[dimcnt == 1 ? 2 : dimcnt];
					for (int index = 0; index < dimcnt; index++)
						maxs[index] = SmallMultipleChart.ReferenceInfo.FixedValues[1, index];
					if (dimcnt == 1)
						maxs[1] = maxs[0];
				}
				else
					maxs = null;
			}
			else
			{
				mins = null;
				maxs = null;
			}
		}

		/// <summary>
		/// A single-cell value is not a 2-D array, so it is wrapped into a 1x1 array first. Bounds
		/// are read from the array, so lower bounds other than 0 work.
		/// </summary>
		static void GetReferenceValues(Range rng, out double?[] mins, out double?[] maxs)
		{
			object rngval = rng.Value;
			object[,] arr;
			if (rngval is object[,])
				arr = (object[,])rngval;
			else
			{
				arr = new object[1, 1];
				arr[0, 0] = rngval;
			}
			var dim0start = arr.GetLowerBound(0);
			var dim0end = arr.GetUpperBound(0);
			var dim1start = arr.GetLowerBound(1);
			var dim1end = arr.GetUpperBound(1);
			var dim0cnt = dim0end - dim0start + 1;
			var dim1cnt = dim1end - dim1start + 1;

			//if one dimension of the range is a 1, then we duplicate this dimension and use it as that for our chart.
			mins = new double?[dim1cnt == 1 ? 2 : dim1cnt];
			// A one-row range has no maxs. Rows past the second are never read.
			maxs = dim0cnt == 1 ? null : new double?[dim1cnt == 1 ? 2 : dim1cnt];

			// newIndex counts from 0 whatever the array's lower bound. Cells that are not doubles
			// become null.
			for (int index = dim1start, newIndex = 0; index <= dim1end && newIndex < mins.Length; index++, newIndex++)
			{
				mins[newIndex] = (arr[dim0start, index] is double) ? (double)arr[dim0start, index] : (double?)null;
				if (maxs != null)
					maxs[newIndex] = (arr[dim0start + 1, index] is double) ? (double)arr[dim0start + 1, index] : (double?)null;
			}
			// A 2x1 range holding 3 and 7 ends as mins [3,3] and maxs [7,7].
			if (dim1cnt == 1)
			{
				mins[1] = mins[0];
				if (maxs != null)
					maxs[1] = maxs[0];
			}
		}

		void AddBackground()
		{
			Color[,] backcolors;
			// With no valid grid range, the background grid is cleared to null in every area.
			if (SmallMultipleChart.Template.ChartArea.BackColorGridRange == null || !SmallMultipleChart.Template.ChartArea.BackColorGridRange.IsValid)
				backcolors = null;
			else
			{
				backcolors = new Color[SmallMultipleChart.Template.ChartArea.BackColorGridRange.RowCount,
					SmallMultipleChart.Template.ChartArea.BackColorGridRange.ColumnCount];

				for (int row = 0; row < SmallMultipleChart.Template.ChartArea.BackColorGridRange.RowCount; row++)
					for (int column = 0; column < SmallMultipleChart.Template.ChartArea.BackColorGridRange.ColumnCount; column++)
					{
						// Each cell's back colour is copied by row and column position.
						backcolors[row, column] = SmallMultipleChart.Template.ChartArea.BackColorGridRange[row, column].BackColor;
					}
			}
			// The same array instance is handed to every chart area.
			foreach (ChartArea ca in Chart.ChartAreas)
				ca.BackColorGrid = backcolors;
		}


		void FixupAxesAutoScale()
		{
			// An empty size is passed, and the auto-scale fixup then runs over every axis.
			var axcalc = CreateAxisCalculation(SmallMultipleChart, SizeF.Empty);
			axcalc.FixupAutoScaleAll();
		}

		public Dictionary<string, List<KeyValuePair<string, string>>> GetCalculatedMembers(DataEngine de)
		{
			// Delegates to the report builder that matches the chart type.
			return CreateChartTypeReportBuilder().GetCalculatedMembers(de);
		}

		/// <summary>
		/// The template is applied but the label's Enabled flag is kept, so a template cannot
		/// switch labels on or off.
		/// </summary>
		public override void CopySettings(LabelTemplate From, LabelStyle To)
		{
			bool enabled = To.Enabled;
			base.CopySettings(From, To);
			To.Enabled = enabled;
		}

		/// <summary>
		/// As above: Enabled survives the format copy.
		/// </summary>
		public override void CopyFormatSettings(LabelTemplate From, LabelStyle To)
		{
			bool enabled = To.Enabled;
			base.CopyFormatSettings(From, To);
			To.Enabled = enabled;
		}

		#region Setup and Restore Reports

		partial class StandardReportBuilder
		{
			protected readonly Workbook Workbook;
			protected readonly SmallMultipleChart SmallMultipleChart;

			/// <summary>
			/// The one map passed to every query reader this builder creates, so the reader and the
			/// builder see the same entries.
			/// </summary>
			internal Dictionary<int, Axes> PositionMapping { get; private set; }

			internal StandardReportBuilder(Workbook wb, SmallMultipleChart smc)
			{
				Workbook = wb;
				SmallMultipleChart = smc;
				PositionMapping = new Dictionary<int, Axes>();
			}

			/// <summary>
			/// Both outputs start as the same reader. With an animation axis, only queryHandler is
			/// replaced by a wrapper around that reader, while chartDataHandler stays the plain
			/// reader.
			/// </summary>
			internal virtual void CreateHandler(DataEngine de, ChartBuilder chartBuilder, out ValueQueryReader chartDataHandler, out QueryReaderHandler queryHandler)
			{
				queryHandler = chartDataHandler = CreateChartDataHandler(de, chartBuilder);

				if (SmallMultipleChart.AxisDefined(SmallMultipleChart.AnimationAxis))
				{
					queryHandler = new SmallMultipleChartBuilder.AnimationReaderHandler(SmallMultipleChart, chartDataHandler);
				}
			}

			/// <summary>
			/// The reader is chosen by two flags: XY versus Y only, and whether Z values are
			/// present.
			/// </summary>
			protected virtual ValueQueryReader CreateChartDataHandler(DataEngine de, ChartBuilder chartBuilder)
			{
				ValueQueryReader chartDataHandler;
				if (SmallMultipleChart.IsXYChart)
				{
					if (SmallMultipleChart.HasZValues)
						chartDataHandler = new XYZQueryReader(de, Workbook, SmallMultipleChart, PositionMapping, chartBuilder);
					else
						chartDataHandler = new XYQueryReader(de, Workbook, SmallMultipleChart, PositionMapping, chartBuilder);
				}
				else
				{
					if (SmallMultipleChart.HasZValues)
						chartDataHandler = new YZQueryReader(de, Workbook, SmallMultipleChart, PositionMapping, chartBuilder);
					else
						chartDataHandler = new YQueryReader(de, Workbook, SmallMultipleChart, PositionMapping, chartBuilder);
				}
				return chartDataHandler;
			}

			internal virtual void RestoreReport(DataEngine de)
			{
				// Fixed mapping: category to Columns, series to Rows, area column to Pages, area
				// row to Sections, animation to Chapters.
				MoveReportAxis(SmallMultipleChart.CategoryAxis, Axes.Columns);
				MoveReportAxis(SmallMultipleChart.SeriesAxis, Axes.Rows);
				MoveReportAxis(SmallMultipleChart.ChartAreaColumnAxis, Axes.Pages);
				MoveReportAxis(SmallMultipleChart.ChartAreaRowAxis, Axes.Sections);
				MoveReportAxis(SmallMultipleChart.AnimationAxis, Axes.Chapters);
			}

			/// <summary>
			/// Each saved axis is emptied, and then its saved dimensions are moved back in their
			/// saved order.
			/// </summary>
			internal virtual void RestoreReport(DataEngine de, Dictionary<Axes, IEnumerable<Dimension>> originalSetup)
			{
				foreach (var kvp in originalSetup)
				{
					var oldAxis = SmallMultipleChart.Report.Axes[kvp.Key];
					var newAxis = oldAxis.Dimensions;
					// This relies on Move taking the dimension out of this live collection;
					// otherwise the loop would not end.
					while (newAxis.Count > 0)
						((Dimension)newAxis[0]).Move(Axes.Unused);
					foreach (var dim in kvp.Value)
						dim.Move(kvp.Key);
				}
			}
			internal virtual void SetupReport(DataEngine de)
			{
				// A cursor over the report axes. The XYZ hierarchy and each chart axis get it by
				// ref.
				Axes axis = Axes.Columns;
				SetupXYZAxis(de, ref axis);
				SetupReportAxis(de, SmallMultipleChart.CategoryAxis, 0, ref axis);
				SetupReportAxis(de, SmallMultipleChart.SeriesAxis, 1, ref axis);
				SetupReportAxis(de, SmallMultipleChart.ChartAreaColumnAxis, 2, ref axis);
				SetupReportAxis(de, SmallMultipleChart.ChartAreaRowAxis, 3, ref axis);
				SetupReportAxis(de, SmallMultipleChart.AnimationAxis, 4, ref axis);

				// Every axis from the cursor onward is emptied. GetNextAxis must reach Axes.Unused
				// for the loop to end.
				for (; axis != Axes.Unused; axis = GetNextAxis(axis))
				{
					Axis report_axis = SmallMultipleChart.Report.Axes[axis];
					while (report_axis.Dimensions.Count > 0)
						report_axis.Dimensions[0].Move(Axes.Unused);
				}
			}

			protected virtual void SetupXYZAxis(DataEngine de, ref Axes axis)
			{
				// With multiple values, the XYZ hierarchy takes the current axis alone and the
				// cursor advances. Otherwise a named hierarchy is parked in Unused.
				if (SmallMultipleChart.HasMultipleValues)
					MoveReportAxis(SmallMultipleChart.XYZHierarchy, false, ref axis);
				else if (!String.IsNullOrEmpty(SmallMultipleChart.XYZHierarchy))
					SmallMultipleChart.Report.FindDimension(SmallMultipleChart.XYZHierarchy).Move(Axes.Unused);

			}

			/// <summary>
			/// Makes the report axis hold exactly the wanted hierarchies in order; an undefined
			/// chart axis leaves it empty and returns null.
			/// </summary>
			Axis MoveReportAxis(SmallMultipleChart.Axis smallmultaxis, Axes axis)
			{
				Axis reportaxis = SmallMultipleChart.Report.Axes[axis];

				if (!SmallMultipleChart.AxisDefined(smallmultaxis))
				{
					while (reportaxis.Dimensions.Count > 0)
						reportaxis.Dimensions[0].Move(Axes.Unused);
					return null;
				}

				int index = 0;
				while (index < smallmultaxis.Hierarchies.Count)
				{
					// Non-matching dimensions at this position are discarded. Report [A,X,B] with
					// wanted [A,B] drops X, leaving B at position 1.
					while (reportaxis.Dimensions.Count > index && ((Dimension)reportaxis.Dimensions[index]).UniqueName != smallmultaxis.Hierarchies[index])
					{
						((Dimension)reportaxis.Dimensions[index]).Move(Axes.Unused);
					}

					if (reportaxis.Dimensions.Count > index && ((Dimension)reportaxis.Dimensions[index]).UniqueName == smallmultaxis.Hierarchies[index])
					{
						Dimension dim = (Dimension)reportaxis.Dimensions[index];
					}
					else
					{
						// A wanted hierarchy that is not already at this position is looked up and
						// moved onto the axis.
						SmallMultipleChart.Report.FindDimension(smallmultaxis.Hierarchies[index]).Move(axis);
					}

					index++;
				}
				// Extra trailing dimensions beyond the wanted count go to Unused.
				while (reportaxis.Dimensions.Count > smallmultaxis.Hierarchies.Count)
					reportaxis.Dimensions[reportaxis.Dimensions.Count - 1].Move(Axes.Unused);
				return reportaxis;
			}

			void MoveReportAxis(string Hierarchy, bool nonEmpty, ref Axes axis)
			{
				// An empty name leaves the axis and the cursor unchanged.
				if (String.IsNullOrEmpty(Hierarchy))
					return;
				var report_axis = SmallMultipleChart.Report.Axes[axis];
				report_axis.NonEmpty = nonEmpty;
				while (report_axis.Dimensions.Count > 0 && ((Dimension)report_axis.Dimensions[0]).UniqueName != Hierarchy)
					report_axis.Dimensions[0].Move(Axes.Unused);
				if (!(report_axis.Dimensions.Count > 0 && ((Dimension)report_axis.Dimensions[0]).UniqueName == Hierarchy))
					SmallMultipleChart.Report.FindDimension(Hierarchy).Move(axis);
				// Only the one hierarchy stays on the axis. The cursor then moves on, so the next
				// setup step uses the following axis.
				while (report_axis.Dimensions.Count > 1)
					report_axis.Dimensions[report_axis.Dimensions.Count - 1].Move(Axes.Unused);

				axis = SmallMultipleChartBuilder.GetNextAxis(axis);
			}

			internal virtual Dictionary<string, List<KeyValuePair<string, string>>> GetCalculatedMembers(DataEngine de)
			{
				// The base builder defines no calculated members and returns an empty dictionary.
				return new Dictionary<string, List<KeyValuePair<string, string>>>();
			}
		}

		partial class BumpChartReportBuilder : StandardReportBuilder
		{
			bool _hadNoXYZHierarchy;

			bool _hadNoXYZMember;

			internal BumpChartReportBuilder(Workbook wb, SmallMultipleChart smc) : base(wb, smc)
			{ }

			/// <summary>
			/// Bump charts always use the YZ reader, whatever the XY and Z flags say.
			/// </summary>
			protected override ValueQueryReader CreateChartDataHandler(DataEngine de, ChartBuilder chartBuilder)
			{
				return new YZQueryReader(de, Workbook, SmallMultipleChart, PositionMapping, chartBuilder);
			}
		}
		#endregion

		static TalmeVio.Model.Charting.AxisType GetXAxisType(SmallMultipleChart smc)
		{
			// When the template's X axis is disabled, the secondary X axis is reported instead.
			if (!smc.Template.ChartArea.AxisX.Enabled)
				return AxisType.Secondary;
			else
				return AxisType.Primary;
		}
	}
}
