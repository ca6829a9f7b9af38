/*
 * Chart overlay records for JSON: a base with guid, chart name, type string and position kind,
 * then label and line overlays that place text or a line through OverlayPosition values.
 */
namespace TalmeVio.View.Charting.Json
{
    internal class Overlay
    {
        public string guid;
        public string chartName;
        public string type;
        public int positionType;
    }

    /// <summary>
    /// A position given by category and value, with valuex alongside; its type is kept as a plain
    /// int.
    /// </summary>
    internal class OverlayPosition
    {
        public int type;
        public double category;
        public double value;
        public double valuex;
    }

    internal class LabelOverlay : Overlay
    {
        public string text;
        public OverlayPosition position;
        public Format format;
    }

    internal class LineOverlay : Overlay
    {
        public string text;
        /// <summary>
        /// Picks which end of the line carries the text.
        /// </summary>
        public bool textAtStart;
        public OverlayPosition start;
        public OverlayPosition end;
        public Format format;
        public string lineColor;
        public int lineStyle;
        public int lineWidth;
    }
}
