/*
 * Builds a list of coloured character ranges for a cell's text. The plain AddFormat merges
 * consecutive runs of the same colour by extending the last entry it remembers. The font-aware
 * overload always appends a new entry and clears that memory, so the next plain call starts a
 * fresh run.
 */
using System.Drawing;
using System.Collections.Generic;
using TalmeVio.Xml.Serialization;
using TalmeVio.Xml;

namespace TalmeVio.Model
{
    public class InCellFormatter
    {
        public InCellFormatter(int from, int length, int colour)
        {
            From = from;
            Length = length;
            Colour = colour;
            // An empty font name and a size of -1 are the defaults for a range added without font
            // details.
            FontName = "";
            FontSize = -1;
            ZeroWidth = false;
        }
        public int From { get; set; }
        public int Length { get; set; }
        public int Colour { get; set; }

        public double FontSize { get; set; }
        public string FontName { get; set; }
        public bool Bold { get; set; }

        public bool ZeroWidth { get; set; }
    }

    public class InCellFormatterCollection : List<InCellFormatter>
    {
        public string Value { get; set; }
        public string FontName { get; set; }
        public Color BackColour { get; set; }

        public InCellFormatterCollection InlineFormats { get; internal set; }
        public InCellFormatterCollection InlineFormatsNoNegativeFont { get; internal set; }
        
        /// <summary>
        /// The entry the next plain AddFormat may extend. It is null at the start and after any
        /// font-aware add.
        /// </summary>
        private InCellFormatter _lastValue;
        public InCellFormatterCollection()
        {
            BackColour = Color.Transparent;
        }
        public InCellFormatter AddFormat(int from, int length, int colour)
        {
            InCellFormatter format = new(from, length, colour);
            // A colour change, or having nothing to extend, appends the new range and makes it the
            // one to extend next.
            if (_lastValue == null || _lastValue.Colour != colour)
            {
                Add(format);
                _lastValue = format;
            }
            else if (_lastValue != null)
            {
                // Stretches the last run to end where the new range ends. For example, with last
                // From 2 Length 3 and a new range from 6 of length 2, the length becomes 6 - 2 + 2
                // = 6, covering 2 to 7 including the gap.
                _lastValue.Length = format.From - _lastValue.From + length;
            }
            return format;
        }

        internal InCellFormatter AddFormat(int from, int length, int colour, string dataLabelFontName, float dataLabelFontSize = -1, bool bold = false)
        {
            // Clearing _lastValue keeps a later plain add of the same colour from stretching
            // across this font-specific range.
            _lastValue = null;
            InCellFormatter format = new(from, length, colour);
            format.FontName = dataLabelFontName;
            format.FontSize = dataLabelFontSize;
            format.Bold = bold;
            Add(format);
            return format;
        }

    }
}
