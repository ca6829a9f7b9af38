/*
 * Copies one series definition from a dynamic JSON object onto a custom series template view
 * model. Each optional setting comes in pairs: IsOptionOverride sets an override flag, and the
 * matching value is read only when that flag is true. Fill pattern, fill colour and fill
 * transparency are read unconditionally.
 */
using System;

using TalmeVio.Model.Charting;
using TalmeVio.ViewModel.Charts;

namespace TalmeVio.ViewModel.VueControllers
{
    partial class DynamicChartCustomSeriesVueController : VueController
    {
        /// <summary>
        /// Values whose override flag is false are left untouched, so the view model keeps whatever
        /// it held before.
        /// </summary>
        void SetSeriesFromJson(CustomSeriesTemplateViewModel vm, dynamic def)
        {
           
            // Color
            vm.ColorOverride = IsOptionOverride(def.color, true);
            if (vm.ColorOverride)
            {
                vm.Color = GetColorFromJson(def.color);
            }
           
            // Fill Color
            vm.FillPattern = (FillPatterns)Enum.ParseEnum<FillPatterns>((string)def.fillPattern);
            // Fill colour is always read, so the definition needs r, g and b members here.
            int r = (int)(def.fillColor.r);
            int g = (int)(def.fillColor.g);
            int b = (int)(def.fillColor.b);
            // The three-argument FromArgb gives a fully opaque colour and throws ArgumentException
            // for any component outside 0–255.
            vm.FillColor = System.Drawing.Color.FromArgb(r, g, b);
            // The nullable cast turns a null transparency into 0; for example, null becomes 0 and
            // 40 stays 40.
            vm.FillTransparencyPc = (int?)def.fillTransparency ?? 0;

            // Border
            vm.BorderColorOverride = IsOptionOverride(def.borderColor, true);
            if (vm.BorderColorOverride)
            {
                vm.BorderColor = GetColorFromJson(def.borderColor);
            }
           
            // Width, style and size checks pass no second argument to IsOptionOverride, unlike the
            // colour checks.
            vm.BorderWidthOverride = IsOptionOverride(def.borderWidth);
            if (vm.BorderWidthOverride)
            {
                // A null width falls back to 0 through the nullable cast.
                vm.BorderWidth = (int?)def.borderWidth ?? 0;
            }
            
            vm.BorderStyleOverride = IsOptionOverride(def.borderStyle);
            if (vm.BorderStyleOverride)
            {
                // The JSON string is parsed by name into BorderStyles.
                vm.BorderStyle = (Model.Borders.BorderStyles)Enum.ParseEnum<Model.Borders.BorderStyles>((string)def.borderStyle);
            }

            // Markers (3 options)
            vm.MarkerColorOverride = IsOptionOverride(def.markerColor, true);
            if (vm.MarkerColorOverride)
            {
                vm.MarkerColor = GetColorFromJson(def.markerColor);
            }
           
            vm.MarkerStyleOverride = IsOptionOverride(def.markerStyle);
            if (vm.MarkerStyleOverride)
            {
                vm.MarkerStyle = (MarkerStyle)Enum.ParseEnum<MarkerStyle>((string)def.markerStyle);
            }
           
            vm.MarkerSizeOverride = IsOptionOverride(def.markerSize);
            if (vm.MarkerSizeOverride)
            {
                vm.MarkerSize = (int?)def.markerSize ?? 0;
            }

            // Marker Border
            vm.MarkerBorderColorOverride = IsOptionOverride(def.markerBorderColor, true);
            if (vm.MarkerBorderColorOverride)
            {
                vm.MarkerBorderColor = GetColorFromJson(def.markerBorderColor);
            }

            vm.MarkerBorderWidthOverride = IsOptionOverride(def.markerBorderWidth);
            if (vm.MarkerBorderWidthOverride)
            {
                vm.MarkerBorderWidth = (int?)def.markerBorderWidth ?? 0;
            }

            // Tooltip Override
            vm.TooltipOverride = IsOptionOverride(def.tooltip);
            if (vm.TooltipOverride)
            {
                // Tooltip and data label text are stored exactly as the definition gives them.
                vm.TooltipText = (string)def.tooltip;
            }

            // Data Label Override
            vm.DataLabelOverride = IsOptionOverride(def.datalabel);
            if (vm.DataLabelOverride)
            {
                vm.DataLabelText = (string)def.datalabel;
            }
        }
    }
}
