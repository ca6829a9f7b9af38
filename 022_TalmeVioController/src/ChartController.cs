/*
 * Maps IBCS notation type names to series templates, and wraps a series or point so one chart can
 * change how it looks. Appearance properties of the wrapper write straight through to the wrapped
 * object. Indexed custom attributes written through the wrapper are kept in the wrapper's own
 * dictionary, and reads fall back to the wrapped object for any name not written there.
 */
using System.Drawing;
using TalmeVio.Model;
using TalmeVio.Model.Charting;

namespace TalmeVio.Controller
{
    /// <summary>
    /// Chart formatting shared by the chart controllers and the chart formatters.
    /// </summary>
    public static class ChartController
    {
        /// <summary>
        /// The series look of an IBCS notation type: "Solid" keeps the series colour, "Outlined" is a white bar bordered
        /// in the series colour, "Hatched" is the series colour hatched; any other type ("None") overrides nothing.
        /// </summary>
        public static CustomSeriesTemplate GetSeriesTemplateForIbcsType(string type)
        {
            // The match is an exact, case-sensitive string comparison, so "solid" or a null type
            // falls to the default case.
            switch (type)
            {
                case "Solid":
                    return new CustomSeriesTemplate { Color = CustomSeriesTemplate.SeriesColor, FillPattern = FillPatterns.None };
                case "Outlined":
                    // The white fill with a one-pixel border in the series colour gives the
                    // outlined bar.
                    return new CustomSeriesTemplate { Color = Color.White, BorderColor = CustomSeriesTemplate.SeriesColor, BorderWidth = 1, FillPattern = FillPatterns.None };
                case "Hatched":
                    return new CustomSeriesTemplate { Color = CustomSeriesTemplate.SeriesColor, FillPattern = FillPatterns.Hatch_ForwardDiagonal };
                default:
                    // A new template is built on every call, so callers can change the returned
                    // object without affecting other charts.
                    return new CustomSeriesTemplate();
            }
        }

        /// <summary>
        /// Stands for a series or point while its appearance is changed for one chart: every property reads and writes the
        /// wrapped object, and its custom attributes are copied on first write, so they stay on this wrapper only.
        /// </summary>
        public class DataPointCustomPropertiesAppearanceOverride : IDataPointCustomProperties
        {
            /// <summary>
            /// This is never itself an override wrapper, because the constructor unwraps one, so
            /// forwarded calls always reach the underlying series or point in one step.
            /// </summary>
            private readonly IDataPointCustomProperties _target;
            /// <summary>
            /// Stays null until the first indexer write, so a wrapper that only changes properties
            /// allocates no dictionary.
            /// </summary>
            private System.Collections.Generic.Dictionary<string, string> _attributes;

            public DataPointCustomPropertiesAppearanceOverride(IDataPointCustomProperties target)
            {
                // Wrapping an existing wrapper W over series s gives a new wrapper over s, not
                // over W. The new wrapper does not see the attributes W stored locally.
                _target = target is DataPointCustomPropertiesAppearanceOverride o ? o._target : target;
            }

            /// <summary>Restores the wrapped series' default appearance.</summary>
            public void SetDefaultAppearance(bool clearAll)
            {
                (_target as Series)?.SetDefaultAppearance(clearAll);
            }

            /// <summary>
            /// Unlike the indexer, these setters change the wrapped object itself, so setting Color
            /// here also changes it for every other user of that series.
            /// </summary>
            public Color Color { get => _target.Color; set => _target.Color = value; }
            public Color BorderColor { get => _target.BorderColor; set => _target.BorderColor = value; }
            public Borders.BorderStyles BorderDashStyle { get => _target.BorderDashStyle; set => _target.BorderDashStyle = value; }
            public int BorderWidth { get => _target.BorderWidth; set => _target.BorderWidth = value; }
            public Color MarkerColor { get => _target.MarkerColor; set => _target.MarkerColor = value; }
            public Color MarkerBorderColor { get => _target.MarkerBorderColor; set => _target.MarkerBorderColor = value; }
            public int MarkerBorderWidth { get => _target.MarkerBorderWidth; set => _target.MarkerBorderWidth = value; }
            public MarkerStyle MarkerStyle { get => _target.MarkerStyle; set => _target.MarkerStyle = value; }
            public int MarkerSize { get => _target.MarkerSize; set => _target.MarkerSize = value; }
            public string MarkerImage { get => _target.MarkerImage; set => _target.MarkerImage = value; }
            public string OriginalMarkerImage { get => _target.OriginalMarkerImage; set => _target.OriginalMarkerImage = value; }
            public Color MarkerImageTransparentColor { get => _target.MarkerImageTransparentColor; set => _target.MarkerImageTransparentColor = value; }
            public string AxisLabel { get => _target.AxisLabel; set => _target.AxisLabel = value; }
            public string ToolTip { get => _target.ToolTip; set => _target.ToolTip = value; }
            public string Label { get => _target.Label; set => _target.Label = value; }
            public Font Font { get => _target.Font; set => _target.Font = value; }
            public Color LabelForeColor { get => _target.LabelForeColor; set => _target.LabelForeColor = value; }
            public Color LabelBackColor { get => _target.LabelBackColor; set => _target.LabelBackColor = value; }
            public Color BackSecondaryColor { get => _target.BackSecondaryColor; set => _target.BackSecondaryColor = value; }
            public GradientStyle BackGradientStyle { get => _target.BackGradientStyle; set => _target.BackGradientStyle = value; }
            public ChartHatchStyle BackHatchStyle { get => _target.BackHatchStyle; set => _target.BackHatchStyle = value; }
            public FillPatterns FillPattern { get => _target.FillPattern; set => _target.FillPattern = value; }
            public Color FillColor { get => _target.FillColor; set => _target.FillColor = value; }
            public double LightnessAdjustment { get => _target.LightnessAdjustment; set => _target.LightnessAdjustment = value; }
            public object Tag { get => _target.Tag; set => _target.Tag = value; }

            public string this[string name]
            {
                // With no local dictionary, or no local entry for the name, the wrapped object's
                // value is returned. For example, after this["X"] = "1", reading "X" gives "1" and
                // reading an unwritten "Y" gives the target's value.
                get => _attributes != null && _attributes.TryGetValue(name, out var v) ? v : _target[name];
                // The dictionary is created on the first write. A repeated name overwrites the
                // earlier local value, and the wrapped object's attributes are never changed.
                set => (_attributes = _attributes ?? new System.Collections.Generic.Dictionary<string, string>())[name] = value;
            }
        }
    }
}
