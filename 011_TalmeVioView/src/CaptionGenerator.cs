using System.Collections.Generic;
using System.Drawing;
using TalmeVio.Resources;

namespace TalmeVio.View
{
    /// <summary>
    /// Describes a font and its colour in words for the font labels of the property panes,
    /// e.g. "Arial, 10pt, Bold, Red".
    /// </summary>
    public static class CaptionGenerator
    {
        /// <summary>
        /// The description, put into the text of <paramref name="captionKey"/> where that text has a "{0}".
        /// </summary>
        public static string GetCaption(Font font, Color color, string captionKey)
        {
            var parts = new List<string>();
            if (font != null)
            {
                parts.Add(font.Name);
                parts.Add(font.SizeInPoints.ToString("0.#") + "pt");
                if (font.Bold) parts.Add("Bold");
                if (font.Italic) parts.Add("Italic");
                if (font.Underline) parts.Add("Underline");
                if (font.Strikeout) parts.Add("Strikeout");
            }
            if (!color.IsEmpty)
            {
                parts.Add(color.IsNamedColor ? color.Name : "#" + (color.ToArgb() & 0xFFFFFF).ToString("X6"));
            }
            var caption = string.Join(", ", parts);

            var text = captionKey == null ? null : TextResources.GetString(captionKey);
            return text != null && text.Contains("{0}") ? string.Format(text, caption) : caption;
        }
    }
}
