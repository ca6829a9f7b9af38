/*
 * Copies a business chart series definition from dynamic JSON into its view model: the chart type
 * first, then each style from the def.styles entry at the same index, with shared series fields
 * set by SetSeriesFromJson before the business-specific ones.
 */
using System;
using System.Dynamic;

namespace TalmeVio.ViewModel.VueControllers
{
    internal partial class DynamicChartCustomSeriesVueController : VueController
    {
        private void SetBusinessSeriesFromJson(Charts.BusinessChartSeriesViewModel vm, dynamic def)
        {
            vm.TypeEx = Enum.ParseEnum<Model.Charting.SeriesChartTypeEx>((string)def.selectedChartType);

            // Indexing follows vm.Styles, so def.styles needs at least that many entries; extra
            // ones are ignored.
            for (int i = 0; i < vm.Styles.Count; i++)
            {
                var style = vm.Styles[i];
                dynamic json = def.styles[i];
                SetSeriesFromJson(style, json); 

                style.BarAlign = (string)json.barAlign;
                // A missing or null number becomes 0 here; the bool casts have no such fallback.
                style.BarWidthPercent = (int?)json.barWidthPc ?? 0;
                style.BarArrowLength = (double?)json.barArrowLength ?? 0;
                style.DataLabelPositionNextToVariance = (bool)json.dataLabelPosition;

                style.OverlapOffset = (int?)json.overlapOffset ?? 0;
                style.AutoTotalAfter = (bool)json.autoTotalAfter;
                style.AutoTotalAfterCaption = (string)json.autoTotalCaption;
                style.AutoDeltaAfter = (bool)json.autoDeltaAfter;
                style.AutoDeltaAfterCaption = (string)json.autoDeltaCaption;
                // Without an "r" member the color is left as it was.
                if (json.waterfallLineColor != null && HasProperty(json.waterfallLineColor, "r"))
                    style.WaterfallLineColor = GetColorFromJson(json.waterfallLineColor);

                style.MarkerBehindSeries = (bool)json.markerBehindSeries;
                style.StickWidth = (int?)json.stickWidth ?? 0;
                // A range variable binds to its range; another non-null value clears the range and
                // keeps its Value; null changes nothing.
                IVariable<string> rv = GetRangeVariableFromJson<IVariable<string>>(json.firstForecastMember);
                if (rv is Model.RangeVariable)
                    style.FirstForecastMemberVariable.SetRange(((Model.RangeVariable)rv).Range);
                else if (rv != null)
                {
                    style.FirstForecastMemberVariable.SetRange(null);
                    style.FirstForecastMemberVariable.StringValue = rv.Value;
                }
            }
        }
    }
}
