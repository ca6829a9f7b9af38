/*
 * Copies HTML, caption, rich text, auto-sizing, orientation, background colour, vertical alignment
 * and driving ranges from one label to another; the range list from GetDrivingRanges is passed on
 * here without being copied.
 */
using TalmeVio.Data;

namespace TalmeVio.Model
{
    public static class WysiwygLabelExtensions
    {
        public static void CopyFrom(this IWysiwygLabel dest, IWysiwygLabel src)
        {
            dest.Html = src.Html;
            dest.Caption = src.Caption;
            dest.RichText = src.RichText;
            dest.AutoSizeText = src.AutoSizeText;
            dest.Orientation = src.Orientation;
            dest.Backcolour = src.Backcolour;
            dest.VerticalAlignment = src.VerticalAlignment;
            dest.SetDrivingRanges(src.GetDrivingRanges());
        }
    }
}
