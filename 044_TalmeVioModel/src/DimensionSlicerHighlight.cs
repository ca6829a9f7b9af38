/*
 * Holds the cell formats used to draw one named slicer, filling in missing borders when it is
 * built, and lets a collection pick the formats for a given slicer by name. The constructor first
 * runs UpdateBorders over the title, button and background formats, which changes the caller's
 * CellFormat objects in place, and only then stores them. The item format is stored untouched. The
 * border colour properties read the Top border only and use it for the whole box.
 */
using System.Drawing;
using System.Linq;
using TalmeVio.Collections;

namespace TalmeVio.Model
{
    public class DimensionSlicerHighlight
    {
        public string SlicerName { get; private set; }
        public CellFormat TitleFormat { get; private set; }
        public CellFormat ItemFormat { get; private set; }
        public CellFormat ButtonFormat { get; private set; }
        public CellFormat ButtonSelectedFormat { get; private set; }
        public CellFormat ButtonHoverFormat { get; private set; }
        public CellFormat ButtonBackgroundFormat { get; private set; }

        /// <summary>
        /// Reads only the Top side. UpdateBorders treats each side on its own, so the other sides
        /// may hold a different colour.
        /// </summary>
        public Color SlicerAreaBorder => ButtonBackgroundFormat.Borders[Borders.BorderPositions.Top].Color;
        public Color ButtonBorder => ButtonFormat.Borders[Borders.BorderPositions.Top].Color;
        public Color ButtonHoverBorder => ButtonHoverFormat.Borders[Borders.BorderPositions.Top].Color;
        public Color ButtonSelectedBorder => ButtonSelectedFormat.Borders[Borders.BorderPositions.Top].Color;

        public bool IsV9Formatting { get; private set; }

        public DimensionSlicerHighlight(string Name, CellFormat oTitleFormat, CellFormat oItemFormat, CellFormat oButtonFormat, CellFormat oButtonSelectedFormat, CellFormat oButtonHoverFormat, CellFormat oButtonBackgroundFormat, bool isV9Formatting)
        {
            this.IsV9Formatting = isV9Formatting;

            //if we don't have a border, use a default
            this.UpdateBorders(oButtonFormat, Color.DarkGray);
            this.UpdateBorders(oButtonSelectedFormat, Color.DarkGray);
            this.UpdateBorders(oButtonHoverFormat, Color.DarkGray);
            //In V9.1, we always have borders around the title and the buttons.
            this.UpdateBorders(oTitleFormat, this.IsV9Formatting ? Color.Empty : Color.Gray);
            //we want the background color to be transparent.
            this.UpdateBorders(oButtonBackgroundFormat, Color.Empty);

            this.SlicerName = Name;
            this.TitleFormat = oTitleFormat;
            this.ItemFormat = oItemFormat;
            this.ButtonFormat = oButtonFormat;
            this.ButtonSelectedFormat = oButtonSelectedFormat;
            this.ButtonHoverFormat = oButtonHoverFormat;
            this.ButtonBackgroundFormat = oButtonBackgroundFormat;
        }

        /// <summary>
        /// Walks the four sides of fmt. A side whose colour tests transparent takes defaultColor,
        /// and if that default is not transparent, a style of Unset or None becomes Solid so the
        /// border shows. A side with its own colour keeps its colour and style. For example, a Top
        /// side with a transparent colour and style None, given DarkGray, ends DarkGray and Solid.
        /// </summary>
        private void UpdateBorders(CellFormat fmt, Color defaultColor)
        {
            foreach (Borders.BorderPositions position in new[] { Borders.BorderPositions.Top, Borders.BorderPositions.Bottom, Borders.BorderPositions.Left, Borders.BorderPositions.Right })
            {
                var border = fmt.Borders[position];
                var color = border.Color;
                var style = border.Style;
                var weight = border.Weight;

                if (color.IsTransparent())
                {
                    color = defaultColor;

                    //if our default Color is transparent, do nothing
                    if (!color.IsTransparent())
                    {
                        if (style == Borders.BorderStyles.Unset || style == Borders.BorderStyles.None)
                        {
                            style = Borders.BorderStyles.Solid;
                        }

                    }
                }
                // Writes back through the Borders indexer, so the change lands on fmt itself and
                // the caller sees it.
                fmt.Borders[position].Color = color;
                fmt.Borders[position].Style = style;
                fmt.Borders[position].Weight = weight;
            }
        }
    }

    public class DimensionSlicerHighlightCollection : System.Collections.Generic.List<DimensionSlicerHighlight>
    {
        /// <summary>
        /// Returns the first entry whose SlicerName equals the slicer's Name, compared
        /// case-sensitively. Failing that, it returns the first entry with a null or empty
        /// SlicerName, which acts as the default for every slicer. It returns null when neither
        /// exists.
        /// </summary>
        public DimensionSlicerHighlight this[DimensionSlicer slicer]
        {
            get
            {
                foreach (DimensionSlicerHighlight oHigh in this)
                {
                    if (oHigh.SlicerName == slicer.Name)
                        return oHigh;
                }

                return this.FirstOrDefault(high => string.IsNullOrEmpty(high.SlicerName));
            }
        }
    }
}
