using System;
using System.Drawing;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.Relational;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.Model.Charting;
using TalmeVio.Resources;
using TalmeVio.View.Charting;
using static TalmeVio.Model.SmallMultipleChart;

namespace TalmeVio.View.SmallMultipleCharts
{
	public partial class SmallMultipleChartBuilder
	{
		private static string GetDefaultNumberFormatFromScale(AxisName axisName, ChartArea chartArea)
		{
			var axis = chartArea.GetAxis(axisName);
			var max = axis.Maximum;
			var min = axis.Minimum;

			var range = 0.0;
			var isMillions = false;
			var isThousands = false;

			// Double.Equals treats NaN as equal to NaN, unlike ==, so this detects an unset axis
			// limit. In that case range stays 0 and the method returns null.
			if (!max.Equals(double.NaN) && !min.Equals(double.NaN))
			{
				//calculate the range from the min and max
				range = max - min;

				if (range > MillionThreshold)
				{
					isMillions = true;
				}
				else if (range > ThousandThreshold)
				{
					isThousands = true;
				}
			}

			if (isMillions)
			{
				// Each comma right before the end of the digits divides by 1,000, so 4,200,000
				// shows as "4M".
				return "0,,M";
			}
			else if (isThousands)
			{
				// A single scaling comma divides by 1,000, so 12,345 shows as "12K".
				return "0,K";
			}
			// Null means no scaling is applied, either because the range is small or because an
			// axis limit is NaN.
			return null;
		}

		internal string GetMeasure(DataEngine de, AxisName axisName)
		{
			string measure = null;

			// Find if there are multiple measures from the results object:
			if ((SmallMultipleChart.HasMultipleValues) && (SmallMultipleChart.XYZHierarchy == SmallMultipleChart.Report.MeasuresHierarchyUniqueName))
			{
				// The X axis reads the second retrieved member and every other axis reads the
				// first. If there are too few members, measure stays null.
				var ind = axisName == AxisName.X ? 1 : 0;
				if (SmallMultipleChart.RetrievedMembers.XYZMembers.Count > ind)
				{
					measure = SmallMultipleChart.RetrievedMembers.XYZMembers[ind].UniqueName;
				}
			}
			else
			{
				// Find what the current measures are based on the data source type:
				if (TryGetRetrievedMeasures(de, out var retrievedAxis, out var retrievedHier, out var measures))
				{
					// Have results...

					if (measures.Count > 0)
					{
						if (retrievedAxis == 1)
						{
							// On the series axis...
							// Need to find the relevant measure. Assumption is that there will be a custom tuple specifically for this measure
							// and that this will be on the chart area axis (that is not the one this series axis is on)
							var axis = 1;
							// The first measure whose mapped axis equals the numeric value of
							// axisName wins. If a measure has no standard custom tuple, the
							// mapping from the previous iteration carries over.
							foreach (var meas in measures)
							{
								var ct = SmallMultipleChart.CustomisedTuples.FirstOrDefault(tup => tup.Type == CustomisedTuple.Types.Series && tup.Tuple.Selections.Any(mem => mem.UniqueName == meas.UniqueName));
								if (ct != null)
								{
									// A measure whose custom tuple sits on the column axis maps to
									// 3, and every other tuple maps to 1. Both values are compared
									// against the enum value of axisName.
									axis = ct.Axis == AxisType.Primary ? 3 : 1;
								}

								if (axis == (int)axisName)
								{
									measure = meas.UniqueName;
									break;
								}
							}
						}
						else
						{
							// On the category, row, column or animation axis...
							// Just take the first measure
							measure = measures[0].UniqueName;
						}
					}
				}
				else if (SmallMultipleChart.Report != null)
				{
					// No results...

					// Must be using OLAP. Take the first measure from the measures dimension of the report
					var measDimension = SmallMultipleChart.Report.MeasuresDimension;
					// A measure is read from the selection only when the measures dimension is on
					// no physical axis and has at least one selection. Otherwise the hierarchy's
					// DEFAULT_MEMBER is used.
					if (measDimension.Dimensions.Axis.ID == Axes.Filters && measDimension.MemberSelections.Count > 0)
					{
						var mem = measDimension.MemberSelections[0];
						if (mem.Item is Member)
						{
							measure = ((Member)mem.Item).UniqueName;
						}
						else if (mem.Item is DefaultMember)
						{
							measure = de.GetHierProp(SmallMultipleChart.Report.Connection, measDimension.UniqueName, "DEFAULT_MEMBER");
						}
						else if (mem.Item is TabularAggregateMeasure agg)
						{
							var txt = de.GetCommandText(SmallMultipleChart.Report.Connection, agg);
							measure = de.CreateDaxColonMeasure(SmallMultipleChart.Report.Connection, agg.Caption, txt);
						}
						else if (mem.IsCustom)
						{
							// A custom selection contributes only its first member. If there are
							// none, measure stays null.
							var custUN = ((CustomSelectionItem)mem.Item).GetMembers().FirstOrDefault();
							if (!string.IsNullOrEmpty(custUN))
							{
								measure = de.FixMemberName(SmallMultipleChart.Report.Connection, custUN, measDimension.UniqueName);
							}
						}
					}
					else
					{
						measure = de.GetHierProp(SmallMultipleChart.Report.Connection, measDimension.UniqueName, "DEFAULT_MEMBER");
					}
				}
			}

			return measure;
		}

		private string GetMeasureNumberFormat(DataEngine de, AxisName axisName)
		{
			var measureUn = GetMeasure(de, axisName);
			return GetMeasureNumberFormat(de, measureUn);
		}

		private string GetMeasureNumberFormat(DataEngine de, string measureUn)
		{
			string fmt = null;
			// A null measure, or a provider without DEFAULT_FORMAT_STRING, leaves fmt null and the
			// method returns null.
			if (measureUn != null && de.GetProviderSupportsProp(SmallMultipleChart.Report.Connection, "DEFAULT_FORMAT_STRING"))
			{
				if (de.IsDaxColonMeasure(SmallMultipleChart.Report.Connection, measureUn, out var cap, out _))
				{
					// Look for the format string in the custom measures collection:
					var cust = SmallMultipleChart.Report.FindMemberSelections(s => s.Item is TabularAggregateMeasure m && m.Caption == cap).FirstOrDefault();
					// If no custom measure has this caption, the null-conditional chain leaves fmt
					// null and no exception is raised.
					fmt = ((TabularAggregateMeasure)cust?.Item)?.FormatString;
				}
				else
				{
					// A MetadataException is swallowed so that a measure without the property
					// falls back to a null format.
					try
					{
						fmt = de.GetMeasureProp(SmallMultipleChart.Report.Connection, measureUn, "DEFAULT_FORMAT_STRING");
					}
					catch (MetadataException)
					{
					}
				}
			}

			if (fmt != null)
			{
				return NumberFormatConvertor.ConvertOlapFormatStringToDotNet(fmt, Workbook.CurrentCulture);
			}
			return null;
		}

		private bool TryGetRetrievedMeasures(DataEngine de, out int retrievedAxis, out int retrievedHier, out System.Collections.Generic.List<MemberInfo> members)
		{
			if (SmallMultipleChart.DataSourceType == DataSourceTypes.Cube)
			{
				return TryGetRetrievedMeasuresCube(de, out retrievedAxis, out retrievedHier, out members);
			}
			return TryGetRetrievedMeasuresQuery(de, out retrievedAxis, out retrievedHier, out members);
		}

		private bool TryGetRetrievedMeasuresQuery(DataEngine de, out int retrievedAxis, out int retrievedHier, out System.Collections.Generic.List<MemberInfo> members)
		{
			retrievedAxis = -1;
			retrievedHier = -1;
			// Query sources always succeed with axis -1. GetMeasure therefore never takes its
			// series-axis branch for them and uses the first measure column.
			members = SmallMultipleChart.MeasureColumns.Select(c =>
			{
				// If no query column matches, the measure column's field name serves as both the
				// name and the caption.
				var qc = SmallMultipleChart.QueryColumns?.FirstOrDefault(col => col.FieldName == c.FieldName.Value);
				return new MemberInfo(qc?.FieldName ?? c.FieldName.Value, qc?.Caption ?? c.FieldName.Value, 0, MemberDisplayInfo.None, null);
			}).ToList();
			return true;
		}

		private bool TryGetRetrievedMeasuresCube(DataEngine de, out int retrievedAxis, out int retrievedHier, out System.Collections.Generic.List<MemberInfo> members)
		{
			retrievedAxis = retrievedHier = -1;

			var meas = SmallMultipleChart.Report.MeasuresHierarchyUniqueName;
			// Axes are searched in the order category, series, column, row, animation, and the
			// first hit wins. The numbers 0 to 4 index RetrievedMembers, so they must keep
			// matching its axis order.
			if (TryFindIndex(SmallMultipleChart.CategoryAxis, meas, out retrievedHier))
			{
				retrievedAxis = 0;
			}
			else if (TryFindIndex(SmallMultipleChart.SeriesAxis, meas, out retrievedHier))
			{
				retrievedAxis = 1;
			}
			else if (TryFindIndex(SmallMultipleChart.ChartAreaColumnAxis, meas, out retrievedHier))
			{
				retrievedAxis = 2;
			}
			else if (TryFindIndex(SmallMultipleChart.ChartAreaRowAxis, meas, out retrievedHier))
			{
				retrievedAxis = 3;
			}
			else if (TryFindIndex(SmallMultipleChart.AnimationAxis, meas, out retrievedHier))
			{
				retrievedAxis = 4;
			}

			if (retrievedAxis == -1)
			{
				retrievedAxis = retrievedHier = -1;
				members = null;
				return false;
			}

			// retrievedHier is the hierarchy's position on that axis, which selects the member
			// list at that position.
			members = SmallMultipleChart.RetrievedMembers[retrievedAxis][retrievedHier];
			return true;
		}

		private bool TryFindIndex(SmallMultipleChart.Axis axis, string hierUn, out int dimIdx)
		{
			if (axis.Hierarchies == null || axis.Hierarchies.Count == 0)
			{
				dimIdx = -1;
			}
			else
			{
				dimIdx = axis.Hierarchies.IndexOf(hierUn);
			}
			// IndexOf returns -1 when the hierarchy is absent, so this is false both for a missing
			// hierarchy and for an empty axis.
			return dimIdx > -1;
		}

		private void AddToolTips(DataEngine de)
		{
			// Only the primary axis template's flags are checked here, so both being off skips the
			// secondary axis as well.
			if (!SmallMultipleChart.Template.ChartArea.AxisY.SeriesTemplate.ToolTipVisible && !SmallMultipleChart.Template.ChartArea.AxisY.SeriesTemplate.LabelVisible)
            {

				// Not doing data labels OR tooltips, let's be efficient and skip this

				return;
            }

			// The data check reaches RetrievedMembers[0][0]. This means any later indexing of
			// RetrievedMembers by point assumes at least one member there.
			if (SmallMultipleChart.RetrievedMembers == null ||
				SmallMultipleChart.RetrievedMembers.Count == 0 ||
				SmallMultipleChart.RetrievedMembers[0].Count == 0 ||
				SmallMultipleChart.RetrievedMembers[0][0].Count == 0)
            {

				// No data? Let's be efficient and skip this.

				return;
            }

			string builtInToolTip;
			if (SmallMultipleChart.UseNewSmallMultiples)
			{
				builtInToolTip = "%table%";
			}
			else if (SmallMultipleChart.CustomChartType == CustomChartTypes.Bubble)
			{
				builtInToolTip = "%category%\n%value%{0}\n%size%";
			}
			else if (SmallMultipleChart.IsXYChart)
			{
				builtInToolTip = "%category%\n%valuex% : %value%";
			}
			else
			{
				builtInToolTip = "%category%\n%value%";
			}
			var builtInLabel = "%value%";

			// Series type chart customs
			var ttBodyYAxis1 = !SmallMultipleChart.Template.ChartArea.AxisY.SeriesTemplate.ToolTipVisible ? "" : string.IsNullOrEmpty(SmallMultipleChart.Template.ChartArea.AxisY.SeriesTemplate.ToolTipText) ? builtInToolTip : SmallMultipleChart.Template.ChartArea.AxisY.SeriesTemplate.ToolTipText;
			var ttBodyYAxis2 = !SmallMultipleChart.Template.ChartArea.AxisY2.SeriesTemplate.ToolTipVisible ? "" : string.IsNullOrEmpty(SmallMultipleChart.Template.ChartArea.AxisY2.SeriesTemplate.ToolTipText) ? builtInToolTip : SmallMultipleChart.Template.ChartArea.AxisY2.SeriesTemplate.ToolTipText;
			var ttHtmlYAxis1 = SmallMultipleChart.Template.ChartArea.AxisY.SeriesTemplate.ToolTipVisible ? SmallMultipleChart.Template.ChartArea.AxisY.SeriesTemplate.ToolTipHtml : "";
			var ttHtmlYAxis2 = SmallMultipleChart.Template.ChartArea.AxisY2.SeriesTemplate.ToolTipVisible ? SmallMultipleChart.Template.ChartArea.AxisY2.SeriesTemplate.ToolTipHtml : "";

			var lblBodyYAxis1 = !SmallMultipleChart.Template.ChartArea.AxisY.SeriesTemplate.LabelVisible ? "" : string.IsNullOrEmpty(SmallMultipleChart.Template.ChartArea.AxisY.SeriesTemplate.LabelText) ? builtInLabel : SmallMultipleChart.Template.ChartArea.AxisY.SeriesTemplate.LabelText;
			var lblBodyYAxis2 = !SmallMultipleChart.Template.ChartArea.AxisY2.SeriesTemplate.LabelVisible ? "" : string.IsNullOrEmpty(SmallMultipleChart.Template.ChartArea.AxisY2.SeriesTemplate.LabelText) ? builtInLabel : SmallMultipleChart.Template.ChartArea.AxisY2.SeriesTemplate.LabelText;

			var hideZeroYAxis1 = SmallMultipleChart.Template.ChartArea.AxisY.SeriesTemplate.LabelHideZero;
			var hideNullYAxis1 = SmallMultipleChart.Template.ChartArea.AxisY.SeriesTemplate.LabelHideNull;

			var hideZeroYAxis2 = SmallMultipleChart.Template.ChartArea.AxisY2.SeriesTemplate.LabelHideZero;
			var hideNullYAxis2 = SmallMultipleChart.Template.ChartArea.AxisY2.SeriesTemplate.LabelHideNull;

			// Apply the series type template chart custom tooltips/labels
			var ttYAxis1 = ConvertToolTip(ttBodyYAxis1);
			var ttYAxis2 = ConvertToolTip(ttBodyYAxis2);
			var hasHtmlYAxis1 = false;
			var hasHtmlYAxis2 = false;
			// An HTML tooltip replaces the plain text body for that axis, and the hasHtml flag
			// records this for the series.
			if (!string.IsNullOrEmpty(ttHtmlYAxis1))
			{
				ttYAxis1 = ConvertToolTip(ttHtmlYAxis1);
				hasHtmlYAxis1 = true;
			}
			if (!string.IsNullOrEmpty(ttHtmlYAxis2))
			{
				ttYAxis2 = ConvertToolTip(ttHtmlYAxis2);
				hasHtmlYAxis2 = true;
			}

			var lblYAxis1 = ConvertToolTip(lblBodyYAxis1);
			var lblYAxis2 = ConvertToolTip(lblBodyYAxis2);

			string[] categoryCaptions = null;
			string[] seriesNames = null;
			string[] formatStrings = null;
			string[] colNames = null;
			string[] rowNames = null;
			var yAxis1NumberFormat = GetAxisNumberFormat(AxisName.Y);
			var yAxis2NumberFormat = GetAxisNumberFormat(AxisName.Y2);

			// These arrays stay null unless filled here, and a null array skips its placeholder
			// replacement further down.
			ConvertTooltipMembers(ref ttYAxis1, ref ttYAxis2, ref lblYAxis1, ref lblYAxis2, ref categoryCaptions, ref seriesNames, ref formatStrings, ref colNames, ref rowNames);

			// Work through all the series and apply based on the criteria for the chart customs and %tooltip1...%tooltipN
			for (int ser = 0; ser < Chart.Series.Count; ser++)
			{
				if (Chart.Series[ser] is IYSmallMultipleSeries ysSer && ysSer.SeriesType == SeriesTypes.Data)
				{
					SmallMultipleChart.ParseSeriesName(ysSer.Series.Name, out var colIdx, out var rowIdx, out var catIdx);

					var colTuple = SmallMultipleChart.CustomisedTuples.FindByTuple((int)AxisType.Primary, catIdx, CustomisedTuple.Types.Series);
					var rowTuple = SmallMultipleChart.CustomisedTuples.FindByTuple((int)AxisType.Secondary, rowIdx, CustomisedTuple.Types.Series);

					var template = _customiser.GetTemplate(ser, ysSer);
					var tt = ysSer.Series.YAxisType == AxisType.RowPrimary ? ttYAxis1 : ttYAxis2;
					var hasHtml = ysSer.Series.YAxisType == AxisType.RowPrimary ? hasHtmlYAxis1 : hasHtmlYAxis2;
					var lbl = ysSer.Series.YAxisType == AxisType.RowPrimary ? lblYAxis1 : lblYAxis2;
					var hideZero = ysSer.Series.YAxisType == AxisType.RowPrimary ? hideZeroYAxis1 : hideZeroYAxis2;
					var hideNull = ysSer.Series.YAxisType == AxisType.RowPrimary ? hideNullYAxis1 : hideNullYAxis2;
					var axisNumberFormat = ysSer.Series.YAxisType == AxisType.RowPrimary ? yAxis1NumberFormat : yAxis2NumberFormat;
					var toolTipBackcolour = ysSer.Series.YAxisType == AxisType.RowPrimary ? SmallMultipleChart.Template.ChartArea.AxisY.SeriesTemplate.TooltipBackcolour : SmallMultipleChart.Template.ChartArea.AxisY2.SeriesTemplate.TooltipBackcolour;

					// Need to find out what the tooltip and label equivalents would be if we were using the number format
					var defaultTTFormat = _customiser.GetDefaultTooltipFormat(ser, axisNumberFormat);
					var defaultLabelFormat = _customiser.GetDefaultLabelFormat(ser, axisNumberFormat);
					// The format gets wrapped in braces, so "N0" becomes "{N0}" before it is
					// substituted for %format%.
					defaultTTFormat = "{" + defaultTTFormat + "}";
					defaultLabelFormat = "{" + defaultLabelFormat + "}";

					var setFromTemplate = false;
					// Templates apply in the order series template, row tuple, column tuple. Each
					// call can overwrite tt and lbl, so the last one present wins.
					if (template != null)
					{
						UpdateFromTemplate(ysSer, template, ref tt, ref lbl);
						setFromTemplate = true;
					}

					if (rowTuple?.SeriesTemplate != null)
					{
						UpdateFromTemplate(ysSer, rowTuple.SeriesTemplate, ref tt, ref lbl);
						setFromTemplate = true;
					}

					if (colTuple?.SeriesTemplate != null)
					{
						UpdateFromTemplate(ysSer, colTuple.SeriesTemplate, ref tt, ref lbl);
						setFromTemplate = true;
					}

					if (seriesNames != null)
					{
						// Series names are indexed by catIdx, the third part of the parsed series
						// name.
						tt = tt.Replace("%series%", seriesNames[catIdx]);
						lbl = lbl.Replace("%series%", seriesNames[catIdx]);
					}

					if (formatStrings != null)
					{
						// A null format string for this index falls back to the braced default
						// format.
						tt = tt.Replace("%format%", formatStrings[catIdx] ?? defaultTTFormat);
						lbl = lbl.Replace("%format%", formatStrings[catIdx] ?? defaultLabelFormat);
					}

					if (colNames != null)
					{
						tt = tt.Replace("%column%", colNames[colIdx]);
						lbl = lbl.Replace("%column%", colNames[colIdx]);
					}

					if (rowNames != null)
					{
						tt = tt.Replace("%row%", rowNames[rowIdx]);
						lbl = lbl.Replace("%row%", rowNames[rowIdx]);
					}

					// This runs after the %format% substitution, so format text inserted above is
					// also processed.
					tt = ReplaceFormatString(tt, AxisDirection.Y, ysSer);
					tt = ReplaceFormatString(tt, AxisDirection.X, ysSer);
					lbl = ReplaceFormatString(lbl, AxisDirection.Y, ysSer);
					lbl = ReplaceFormatString(lbl, AxisDirection.X, ysSer);

					// Use fill of series
					if (!string.IsNullOrWhiteSpace(tt) && !SmallMultipleChart.UseNewSmallMultiples)
					{
						// Byte 4 is the "A" in ARGB, which represents the alpha
						// Marker column with alpha = 0 is transparent, but just no colour
						// If no colour has been set, apply the default
						if (ysSer.Series.Color == Color.Empty || ysSer.Series.Color.A == 0)
						{
							// Transparent also has alpha 0. This check keeps an explicitly
							// transparent series from being recoloured with the marker colour.
							if (!ysSer.Series.Color.EqualsArgb(Color.Transparent))
							{
								ysSer.Series.Color = ysSer.Series.MarkerColor;
							}
						}
					}

					// Update the series properties
					ysSer.Series.ToolTip = tt;
					ysSer.Series.ToolTipIsHtml = hasHtml;
					ysSer.Series.ToolTipBackColor = toolTipBackcolour;
					// An empty label is still written when a template ran, because a template with
					// LabelEnabled false blanks the label to hide it.
					if (!string.IsNullOrEmpty(lbl) || setFromTemplate)
					{
						// When a template has set the label visibility, it might do so to false. The expected behaviour is
						// to to blank out the label to hide it.
						ysSer.Series.Label = lbl;
					}

					// Apply the tooltips and labels per point if they include ...%color%, ...%size% and/or category names
					var applyTTLabelsPerPoint = false;
					// The Z value is used only when the tooltip asks for %color% or %size% and the
					// series actually carries Z values.
					var includeZValue = (tt.Contains("%color%") || tt.Contains("%size%")) && ysSer is IZSmallMultipleSeries;
					if (includeZValue || (categoryCaptions != null))
					{
						AddTooltipsPerPoint(ysSer, tt, lbl, includeZValue, categoryCaptions);
						applyTTLabelsPerPoint = true;
					}

					// This captures whether point-level texts exist before the flag is set again
					// below. The tooltip member steps read point texts only if AddTooltipsPerPoint
					// wrote them.
					var ttSetPerPoint = applyTTLabelsPerPoint;

					// Replace any %tooltipN% in the series or point level labels/tooltips and any that are on the data labels (if doing mini-bar)
					// Do this from point level (which includes an ...%color%, ...%size% or category names) if it has one. Otherwise do it on series level.
					if (SmallMultipleChart.RetrievedMembers.TooltipMembers.Count > 0)
					{
						// This must run after AddTooltipsPerPoint, because it builds on those
						// point tooltips when ttSetPerPoint is true.
						AddTooltipsMembersToTooltipsPerPoint(de, ysSer, ttSetPerPoint);
						AddTooltipsMembersToDatalabelsPerPoint(de, ysSer, ttSetPerPoint);
						applyTTLabelsPerPoint = true;
					}

					// The labels for Mini-Bars can get too busy, so override from settings

					if (hideZero || hideNull)
					{
						// Hiding runs last so it blanks the final point labels after all
						// substitutions.
						HideTooltipsPerPoint(ysSer, hideZero, hideNull);
						applyTTLabelsPerPoint = true;
					}
				}
			}
		}

		private static void UpdateFromTemplate(IYSmallMultipleSeries ser, CustomSeriesTemplate template, ref string tt, ref string lbl)
		{
			// Might warrant some refactoring. This doens't care which axis is being used, just works off
			// the template and the series.

			if (!StringExtensions.IsNullOrEmpty(template.ToolTipHtml))
			{
				// Tooltip HTML template
				tt = ConvertToolTip(template.ToolTipHtml);	// conversion as per other templates

				// Ensure series settings are set
				ser.Series.ToolTipIsCustom = true;
				ser.Series.ToolTipIsHtml = true;
			}
			else if (!StringExtensions.IsNullOrEmpty(template.ToolTipText))
			{
				// Regular tooltip text template: Backwards compatibility with reports v2.605 and before which have string tooltip template
				// Ideally we would be able to set all the series properties to false, but this just looks up chart selection and doesn't
				// alter template definitions that have been saved in report
				tt = ConvertToolTip(template.ToolTipText);	// conversion as per other templates
				
				// Ensure series settings are set
				ser.Series.ToolTipIsCustom = true;
				ser.Series.ToolTipIsHtml = false;
			}

			if (template.LabelEnabled == false)
			{
				// This will hide the point label
				lbl = ConvertToolTip("");

				// Ensure series settings are set
				ser.Series.LabelIsCustom = true;
			}
			else if (!StringExtensions.IsNullOrEmpty(template.LabelText))
			{
				// This is point label text with formatting placeholders
				lbl = ConvertToolTip(template.LabelText);

				// Ensure series settings are set
				ser.Series.LabelIsCustom = true;
			}
		}

		private void HideTooltipsPerPoint(IYSmallMultipleSeries ser, bool lblHideZero, bool lblHideNull)
		{
			bool HideValue(double? val)
			{
				if (val.HasValue)
				{
					// A present value is hidden only when it is zero and zeros are hidden. A
					// missing value is hidden whenever nulls are hidden.
					return lblHideZero && val.Value == 0;
				}
				return lblHideNull;
			}

			IXYSmallMultipleSeries xySer = ser as IXYSmallMultipleSeries;
			bool isXYChart = SmallMultipleChart.IsXYChart;
			for (int pt = 0; pt < ser.Series.Points.Count; pt++)
			{
				var hideY = HideValue(ser.YValues[pt]);
				// For XY charts both coordinates must qualify. With hide-zero on, (0, 0) loses its
				// label but (5, 0) keeps it.
				var hideX = isXYChart ? HideValue(xySer.XValues[pt]) : true; // For non-XY series just ignore hiding X

				if (hideY && hideX)
				{
					ser.Series.Points[pt].Label = "";
				}
			}
		}

		private void AddTooltipsPerPoint(IYSmallMultipleSeries ser, string tt, string lbl, bool hasZToolTip, string[] categoryCaptions)
		{
			// The cast is only reached when the caller already found an IZSmallMultipleSeries.
			var zSer = hasZToolTip ? (IZSmallMultipleSeries)ser : null;
			var hasColor = hasZToolTip && tt.Contains("%color%");
			var hasSize = hasZToolTip && tt.Contains("%size%");

			for (int pt = 0; pt < ser.Series.Points.Count; pt++)
			{
				var pointTT = tt;
				var pointLbl = lbl;

				if (hasZToolTip)
				{
					var zVal = zSer.ZValues[pt];
					if (hasColor)
					{
						// %color% and %size% both take the same Z value, with no number format.
						pointTT = ReplaceValue(pointTT, "%color%", zVal, null);
						pointLbl = ReplaceValue(pointLbl, "%color%", zVal, null);
					}

					if (hasSize)
					{
						pointTT = ReplaceValue(pointTT, "%size%", zVal, null);
						pointLbl = ReplaceValue(pointLbl, "%size%", zVal, null);
					}
				}

				if (categoryCaptions != null)
				{
					// categoryCaptions is indexed by point, so it needs at least Points.Count
					// entries.
					pointTT = pointTT.Replace("#AXISLABEL", categoryCaptions[pt]);
					pointLbl = pointLbl.Replace("#AXISLABEL", categoryCaptions[pt]);
				}

				ser.Series.Points[pt].ToolTip = pointTT;
				// An empty label leaves the point's existing label untouched.
				if (!string.IsNullOrEmpty(pointLbl))
				{
					ser.Series.Points[pt].Label = pointLbl;
				}
			}
		}

		private void AddTooltipsMembersToTooltipsPerPoint(DataEngine de, IYSmallMultipleSeries ser, bool ttSetPerPoint)
		{
			// The new small multiples' built-in %table% tooltip gets no member lines.
			if (SmallMultipleChart.UseNewSmallMultiples && ser.Series.ToolTip == "%table%")
			{
				return;
			}
			var nfs = GetTooltipNumberFormats(de);

			// See if there are %tooltipN% numbered tooltips placeholders in the series tooltip
			// or per point tooltips. If none, just add caption (value) plus value to the tooltip.
			var tooltipsInTT = ser.Series.ToolTip.Contains("%tooltip");
			for (int pt = 0; pt < ser.Series.Points.Count; pt++)
			{
				var dp = ser.Series.Points[pt];
				var tt = ttSetPerPoint ? dp.ToolTip : ser.Series.ToolTip;

				if (tooltipsInTT)
				{
					tt = ReplaceTooltipPlaceholders(ser, pt, tt, nfs);
				}
				else
				{
					for (int tooltip = 0; tooltip < SmallMultipleChart.RetrievedMembers.TooltipMembers.Count; tooltip++)
					{
						var val = ser.TooltipValues[pt]?[tooltip];
						// Each member adds a line such as "Profit : 1,234", and a missing value
						// shows the localised null text.
						tt += System.Environment.NewLine + SmallMultipleChart.RetrievedMembers.TooltipMembers[tooltip].Caption + " : " + (val.HasValue ? val.Value.ToString(nfs[tooltip], Workbook.CurrentCulture) : TextResources.GetString("null"));
					}
				}
				dp.ToolTip = tt;
			}
		}

		private string[] GetTooltipNumberFormats(DataEngine de)
		{
			string[] nfs;
			if (SmallMultipleChart.DataSourceType == DataSourceTypes.Cube)
			{
				nfs = SmallMultipleChart.RetrievedMembers.TooltipMembers.Select(mem => GetNumberFormat(de, mem.UniqueName, true)).ToArray();
			}
			else
			{
				// Relational doesn't use tooltipMembers at the minute
				nfs = new string[SmallMultipleChart.RetrievedMembers.TooltipMembers.Count];
			}

			return nfs;
		}

		private System.String ReplaceTooltipPlaceholders(IYSmallMultipleSeries ser, int ptIdx, System.String str, string[] numFmts)
		{
			// The pattern matches %tooltip1% through %tooltip99%. The matches are taken from the
			// original string, so the replacements inside the loop do not disturb them.
			foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(str, "%tooltip\\d\\d?%"))
			{
				str = GetTooltipReplacement(ser, ptIdx, str, m.Value, numFmts);
			}
			return str;
		}

		private void AddTooltipsMembersToDatalabelsPerPoint(DataEngine de, IYSmallMultipleSeries ser, bool ttSetPerPoint)
		{
			if (SmallMultipleChart.UseNewSmallMultiples)
			{
				return;
			}
			// Labels without a %tooltip placeholder are left as they are, and Label must be
			// non-null here.
			if (!ser.Series.Label.Contains("%tooltip"))
			{
				return;
			}
			var nfs = GetTooltipNumberFormats(de);

			for (int pt = 0; pt < ser.Series.Points.Count; pt++)
			{
				var dp = ser.Series.Points[pt];
				var lbl = ttSetPerPoint ? dp.Label : ser.Series.Label;

				lbl = ReplaceTooltipPlaceholders(ser, pt, lbl, nfs);

				dp.Label = lbl;
			}
		}

	}
}
