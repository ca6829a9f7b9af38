using System;
using System.Drawing;
using Newtonsoft.Json.Linq;
using TalmeVio.ViewModel.Charts;
using TalmeVio.ViewModel.Interfaces;

namespace TalmeVio.ViewModel.VueControllers
{
    /// <summary>
    /// The data point panel of the dynamic chart editor: it lists the chart's series and
    /// categories, selects one data point and edits that point's custom series template.
    /// Colours travel as { r, g, b }; an option the page sends as null is not overridden.
    /// </summary>
    internal partial class DynamicChartCustomSeriesVueController : VueController
    {
        public DynamicChartCustomSeriesVueController(ApplicationContext ctx, IVueController ctrl) : base(ctx, ctrl)
        {
            Handlers.Add("/getdatapoints", args => GetDataPoints(args.parms));
            Handlers.Add("/setselecteddatapoint", args => SetSelectedDataPoint(args.parms));
            Handlers.Add("/setdatapointtemplate", args => SetDataPointTemplate(args.incomingJson));
        }

        /// <summary>
        /// The chart properties being edited; the owning DynamicChartVueController sets it.
        /// </summary>
        public SmallMultiplePropertiesViewModel Properties { get; set; }

        /// <summary>
        /// Raised after a template change, so the owner redraws the chart.
        /// </summary>
        public event EventHandler ChartChanged;

        private void OnChartChanged() => ChartChanged?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// True when the page sends a value for the option; a colour counts only when it carries
        /// its red component.
        /// </summary>
        private static bool IsOptionOverride(dynamic option, bool isColour = false)
        {
            if (isColour)
                return HasProperty(option, "r");
            return option is JToken token && token.Type != JTokenType.Null;
        }

        private static Color GetColorFromJson(dynamic colour)
        {
            return Color.FromArgb((int)colour.r, (int)colour.g, (int)colour.b);
        }

        private static object GetColorJson(Color colour) => new { r = colour.R, g = colour.G, b = colour.B };

        /// <summary>
        /// The template in the shape SetSeriesFromJson reads back: options that are not
        /// overridden are null.
        /// </summary>
        private static object GetSeriesJson(CustomSeriesTemplateViewModel vm)
        {
            if (vm == null)
                return null;
            return new
            {
                color = vm.ColorOverride ? GetColorJson(vm.Color) : null,
                fillPattern = vm.FillPattern.ToString(),
                fillColor = GetColorJson(vm.FillColor),
                fillTransparency = vm.FillTransparencyPc,
                borderColor = vm.BorderColorOverride ? GetColorJson(vm.BorderColor) : null,
                borderWidth = vm.BorderWidthOverride ? (int?)vm.BorderWidth : null,
                borderStyle = vm.BorderStyleOverride ? vm.BorderStyle.ToString() : null,
                markerColor = vm.MarkerColorOverride ? GetColorJson(vm.MarkerColor) : null,
                markerStyle = vm.MarkerStyleOverride ? vm.MarkerStyle.ToString() : null,
                markerSize = vm.MarkerSizeOverride ? (int?)vm.MarkerSize : null,
                markerBorderColor = vm.MarkerBorderColorOverride ? GetColorJson(vm.MarkerBorderColor) : null,
                markerBorderWidth = vm.MarkerBorderWidthOverride ? (int?)vm.MarkerBorderWidth : null,
                tooltip = vm.TooltipOverride ? vm.TooltipText : null,
                datalabel = vm.DataLabelOverride ? vm.DataLabelText : null,
                applyToSelfAndAfter = !vm.ApplyToSelf,
            };
        }
    }
}
