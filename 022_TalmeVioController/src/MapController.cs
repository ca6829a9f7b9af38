/*
 * Gives a map its default styling and writes geocoded coordinates back to a sheet range. A
 * MapController wraps one Map. SetupDefaultAppearance sets marker, line and border defaults, turns
 * on only the marker layer, and for wide range data lets GuessColourType choose the marker colour
 * mode. The static UpdateNewDuplicatedViewport gives a copied map a fresh Guid.
 */
using System;
using System.Collections.Generic;

using TalmeVio.Model;
using System.Drawing;
using TalmeVio.Core;

namespace TalmeVio.Controller
{
    public class MapController
    {
        public static void UpdateNewDuplicatedViewport(Workbook oWB, Map oMap)
        {
            // need a new map guid so that its not interfered with map marker logs/zooms
            oMap.Guid = Guid.NewGuid();
        }

        public Map Map { get; private set; }

        public MapController(Map map)
        {
            this.Map = map;
        }

        public void SetupDefaultAppearance(IEnumerable<Color> CategoryColors, Color borderColor)
        {
            Map.BorderColor = borderColor;
            Map.Markers.DefaultColor = Color.FromArgb(254, 119, 107);
            Map.Markers.DefaultSize = 16;
            Map.Markers.ColorGradient = new ColorGradient()
            {
                StartColor = Color.FromArgb(255, 0, 0),
                EndColor = Color.FromArgb(0, 255, 0),
                ColorSystem = ColorSystem.RGB
            };
            Map.Markers.CategoryColors.AddRange(CategoryColors);
            Map.Markers.SizeGradient = new SizeGradient() { LowSize = 8, HighSize = 32 };
            Map.Markers.SizingMode = CircleSizingModes.DataMinMax;
            Map.Markers.BorderColor = Color.Black;
            Map.Markers.BorderWidth = 1;
            Map.Lines.SizeGradient = new SizeGradient() { LowSize = 2, HighSize = 10 };
            Map.Lines.BorderWidth = 3;
            Map.Markers.Enabled = true;
            Map.Polygons.Enabled = false;
            Map.Lines.Enabled = false;


            // Only range data with at least five columns is inspected, because GuessColourType
            // reads the fifth column (index 4).
            if (Map.DataSourceType == DataSourceTypes.Range
                && Map.DataRange != null
                && Map.DataRange.ColumnCount > 4)
            {
                GuessColourType();
            }

        }

        void GuessColourType()
        {
            bool categoryTypeColour = true;
            bool valueTypeColour = true;

            // Samples at most rows 1 to 4, treating row 0 as a header when there are two or more
            // rows; a single-row range is read from row 0. For example, 10 rows gives rows 1–4 and
            // 3 rows gives rows 1–2.
            for (int i = Map.DataRange.RowCount >= 2 ? 1 : 0; i < Map.DataRange.RowCount && i < 5; i++)
            {
                var cell = Map.DataRange[i, 4];
                switch (cell.ValueType)
                {
                    case CellValueTypes.Empty:
                        break;

                    case CellValueTypes.Number:
                        valueTypeColour = false;
                        break;

                    // Any non-empty, non-numeric cell rules out categories. Text that is not a
                    // KnownColor name, compared ignoring case, also clears valueTypeColour.
                    default:
                        categoryTypeColour = false;
                        if (!System.Enum.TryParse<KnownColor>(cell.Value.ToString(), true, out var kc))
                            valueTypeColour = false; ;
                        break;
                }
            }

            // Samples that are all empty or numeric give Categorise; any text sample ends in Value
            // through either remaining branch.
            if (categoryTypeColour)
                Map.Markers.ColorType = Map.ColorTypes.Categorise;
            else if (valueTypeColour)
                Map.Markers.ColorType = Map.ColorTypes.Value;
            else
                Map.Markers.ColorType = Map.ColorTypes.Value;
        }


        public void OutputLatLngs(IEnumerable<TalmeVio.Model.Map.LatLng> latlngs)
        {
            // The output range must be valid and have at least two columns; otherwise nothing is
            // cleared or written.
            if (Map.LatLongOutputRange == null || !Map.LatLongOutputRange.IsValid || Map.LatLongOutputRange.ColumnCount < 2)
                return;

            // Clearing first stops old coordinates from lingering past the new list. Latitude goes
            // to column 0 and longitude to column 1, one pair per row, and pairs beyond the
            // range's rows are dropped.
            Map.LatLongOutputRange.ClearContents();
            int i = 0;
            foreach (var latlng in latlngs)
            {
                if (i >= Map.LatLongOutputRange.RowCount)
                    return;

                Map.LatLongOutputRange[i, 0].Value = latlng.Latitude;
                Map.LatLongOutputRange[i, 1].Value = latlng.Longitude;
                i++;
            }
        }
    }
}
