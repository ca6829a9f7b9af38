/*
 * Connects a small-multiple chart to the shared business chart controller logic by handing its
 * inner business chart to the base class and keeping the small-multiple chart for notifications
 * and point lookups. Callers set IsNewBusinessChart and OldType before template setup runs,
 * because SetupTemplate branches on them. Clearing blanks the first part's data label text before
 * the base clears parts. UpdateMemberPosition remaps a member index based on the first part's
 * chart type.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Collections.Generic;
using TalmeVio.Model;
using TalmeVio.Model.Charting;
using TalmeVio.Data;

namespace TalmeVio.Controller
{
    public class SmallMultipleBusinessChartController : BusinessChartController
    {
        #region Members

        /// <summary>
        /// Supplies the business chart given to the base, and is also queried for highlighted
        /// points and series.
        /// </summary>
        private SmallMultipleChart _smc;

        #endregion

        #region Construction

        public SmallMultipleBusinessChartController(DataEngine de, Workbook wb, SmallMultipleChart smc)
            : base(de, wb, smc.BusinessChart)
        {
            _smc = smc;
	    }

        #endregion

        #region Properties

        public bool IsNewBusinessChart { get; set; }
        public BusinessChartPart.ChartTypes? OldType { get; set; }

        #endregion

        #region Protected Methods

        protected override void OnPartCreated(BusinessChartPart part)
        {
            _smc.BusinessChartPartsChanged(part);
            base.OnPartCreated(part);
        }

        protected override void SetupTemplate(BusinessChartPart part, SeriesChartType type, IEnumerable<Color> seriesColors)
        {
            AxisTemplate xAxis = part.Template.ChartArea.AxisX;
            AxisWithScaleTemplate yAxis = part.Template.ChartArea.AxisY;

            // A new chart gets the full base setup plus labels on both axes; the return skips the
            // type-change branch.
            if (IsNewBusinessChart)
            {
                base.SetupTemplate(part, type, seriesColors);

                xAxis.LabelStyle.Enabled = true;
                yAxis.LabelStyle.Enabled = true;
                return;
            }

            // If the chart is neither new nor changing type, the template is left as it is.
            if (OldType != null)
            {
                string valueFormatString = GetValueAxisLabelFormatString(part.ChartType);
                // The y-axis format is replaced only when the two types use different formats, so
                // a shared format is left untouched.
                if (valueFormatString != GetValueAxisLabelFormatString(OldType.Value))
                {
                    yAxis.LabelStyle.FormatString = valueFormatString;
                }

                SetupTemplateOverrides(part);
            }
        }

        #endregion

        #region Public Methods

        public override void ClearParts()
        {
            BusinessChartPart originalPart = _smc.BusinessChart.Parts.FirstOrDefault();
            if (originalPart != null)
            {
                // The first part's data label text is cleared before the base removes the parts.
                SetDataLabelText(originalPart, null);
            }

            base.ClearParts();
        }

        public void UpdateMemberPosition(ref int retmem, ref int dim, ref int mem)
        {
            // If we are not retrieving members, do nothing
            if (retmem != 1)
            {
                return;
            }

            // Only the first part's type decides the mapping, and any other type leaves mem
            // unchanged.
            switch (Chart.Parts[0].ChartType)
            {
                case BusinessChartPart.ChartTypes.ClusteredColumn:
                case BusinessChartPart.ChartTypes.ClusteredBar:
                    // Indexes 0 and 1 swap places, so mem 0 becomes 1 and mem 1 becomes 0; any
                    // other value stays as it is.
                    if (mem == 0)
                    {
                        mem = 1;
                    }
                    else if (mem == 1)
                    {
                        mem = 0;
                    }
                    break;

                case BusinessChartPart.ChartTypes.Waterfall:
                    {
                        int serIdx = mem;
                        // Finds the first highlighted point whose parsed member index equals mem;
                        // the parsed part and dimension indexes are ignored.
                        DataPointInfo dpi = _smc.HighlightedDataPoints.FirstOrDefault((DataPointInfo point) =>
                        {
                            int partId, dimIdx, memIdx;
                            SmallMultipleChart.ParseSeriesName(point.Series, out partId, out dimIdx, out memIdx);
                            return memIdx == serIdx;
                        });

                        // With no match, mem keeps its value; otherwise it becomes 0 for an axis
                        // point and 1 for any other point. dim is never changed.
                        if (dpi != null)
                        {
                            int pointIdx = dpi.Index;
                            DataPoint sp = _smc.Chart.Series[dpi.Series].Points[pointIdx];
                            if (sp.Type == BusinessChart.PointTypes.Axis)
                            {
                                mem = 0;
                            }
                            else
                            {
                                mem = 1;
                            }
                        }
                    }
                    break;
            }
        }

        #endregion
    }
}
