/*
 * Provides a drop-down list of colour palettes, each drawn as a row of colour swatches followed by
 * the palette name. Populate copies the supplied palettes, appends a palette named from the
 * "Custom" resource when the requested colours match none of them, rebuilds the items and selects
 * the match. After PopulateCombo, item i of the combo wraps Palettes[i], so SelectedIndex indexes
 * Palettes directly, and SelectedColors reads and writes through that pairing. OnDrawItem paints
 * each entry and greys the swatches while the control is disabled.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Linq;
using TalmeVio.Collections;
using System.Diagnostics.CodeAnalysis;
using TalmeVio.Model;
using TalmeVio.Resources;

namespace TalmeVio.Excel.UserInterface.Controls.ColourPicker
{
    public class ColorListDropdown : ComboBox
    {
        /// <summary>
        /// Palettes behind the items; rebuilt on every Populate, it stays index-aligned with Items
        /// and may end with an extra palette built from the requested colours.
        /// </summary>
        private List<ColorPalette> Palettes;

        public ColorListDropdown()
        {
            // DropDownList stops free text entry, and OwnerDrawFixed makes the combo call
            // OnDrawItem for every entry at a fixed item height.
            this.DropDownStyle = ComboBoxStyle.DropDownList;
            this.DrawMode = DrawMode.OwnerDrawFixed;
        }

        public void Populate(List<Color> selectedColors, IEnumerable<ColorPalette> AvailablePalettes)
        {
            // A new list, so appending the custom palette below leaves the caller's collection
            // untouched.
            Palettes = new List<ColorPalette>();
            Palettes.AddRange(AvailablePalettes);

            // If we aren't currently showing a list with this selection, add a new one, otherwise, select
            // this one.
            if (selectedColors != null && selectedColors.Count > 0)
            {
                int i = FindColorList(selectedColors);
                // Only a non-empty selection with no matching palette gets a new entry; it goes
                // last, so the supplied palettes keep their positions.
                if (i == -1)
                {
                    Palettes.Add(new ColorPalette(TextResources.GetString("Custom"), selectedColors.ToArray()));
                }
            }

            PopulateCombo();
            // Searched again after the rebuild so the index points at either the existing match or
            // the palette just appended; -1 leaves the combo with no selection.
            SelectedIndex = FindColorList(selectedColors);
        }

        /// <summary>
        /// Returns the index of the first palette whose colours TalmeVio's IList.Equals reports as
        /// equal to the given list, or -1 when none match.
        /// </summary>
        private int FindColorList(List<Color> selectedColors)
        {
            for (int i = 0; i < Palettes.Count; i++)
            {
                Color[] colours = Palettes[i].Colors;
                if (global::TalmeVio.Collections.IList.Equals(colours, selectedColors))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// The selected colour list
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public Color[] SelectedColors
        {
            get
            {
                // Guards against -1 (nothing selected) and against an index beyond the palette
                // list; in both cases null is returned.
                if (SelectedIndex > -1 && SelectedIndex < Palettes.Count)
                {
                    return Palettes[SelectedIndex].Colors;
                }

                return null;
            }

            set
            {
                List<Color> colours = new List<Color>();
                colours.AddRange(value);

                // Passes the current palettes, earlier custom entries included, back into
                // Populate, which builds a new list from them; a matching palette is reselected,
                // otherwise another custom palette is appended.
                ColorPalette[] colorPalettes = Palettes.Select(p => p).ToArray();

                Populate(colours, colorPalettes);
            }
        }

        private void PopulateCombo()
        {
            // One item per palette in the same order; this ordering is what lets SelectedIndex
            // index Palettes.
            Items.Clear();

            for (int i = 0; i < Palettes.Count; i++)
            {
                Items.Add(new ColorListDropdownItem(Palettes[i]));
            }
        }

        /// <summary>
        /// Combo item wrapping a palette; its ToString supplies the palette name used as the item's
        /// text.
        /// </summary>
        private class ColorListDropdownItem
        {
            public ColorPalette Palette { get; private set;}

            internal ColorListDropdownItem(ColorPalette palette)
            {
                this.Palette = palette;
            }            

            public override string ToString()
            {
                return Palette.Name;
            }
        }


        [SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors")]
        protected override void OnDrawItem(System.Windows.Forms.DrawItemEventArgs e)
        {
            base.OnDrawItem(e);

            Color backColor;
            Color textColor;

            String name;

            Color[] colors;

            // An index of -1 is drawn when there is no item to show; it gets a blank background
            // with no swatches or name.
            if (e.Index > -1)
            {
                ColorListDropdownItem aItem = Items[e.Index] as ColorListDropdownItem;
                name = (aItem == null) ? "" : aItem.ToString();
                colors = aItem == null ? null : aItem.Palette.Colors;

                StringFormat sf = new StringFormat();
                sf.Alignment = StringAlignment.Near;

                if (Enabled)
                {
                    // Highlights only entries in the open list; the ComboBoxEdit flag marks the
                    // closed box's display, which stays in window colours.
                    if ((e.State & DrawItemState.Selected) == DrawItemState.Selected && (e.State & DrawItemState.ComboBoxEdit) == 0)
                    {
                        backColor = SystemColors.MenuHighlight;
                        textColor = SystemColors.HighlightText;
                    }
                    else
                    {
                        backColor = SystemColors.Window;
                        textColor = SystemColors.WindowText;
                    }
                }
                else
                {
                    backColor = SystemColors.Window;
                    textColor = SystemColors.GrayText;

                    // Disabled rows are drawn with grey-scale copies of each colour; the palette's
                    // array itself is not modified.
                    Color[] convertedColors = new Color[colors.Length];
                    for (int i = 0; i < colors.Length; i++)
                    {
                        convertedColors[i] = DrawingExtensions.ToGrayScale(colors[i]);
                    }
                    colors = convertedColors;
                }
            }
            else
            {
                name = "";
                colors = null;

                backColor = SystemColors.Window;
                textColor = SystemColors.GrayText;
            }

            using (SolidBrush brush = new SolidBrush(backColor))
            {
                e.Graphics.FillRectangle(brush, e.Bounds);
            }

            // Each swatch is 12 pixels wide, inset 2 pixels top and bottom, placed every 16
            // pixels; the name starts after the last one, so five colours put the text 80 pixels
            // from the item's left edge.
            int offset = 0;
            if (colors != null)
            {
                foreach (Color aColour in colors)
                {
                    using (SolidBrush brush = new SolidBrush(aColour))
                    {
                        e.Graphics.FillRectangle(brush, e.Bounds.Left + offset, e.Bounds.Top + 2, 12, e.Bounds.Height - 4);
                        offset += 16;
                    }
                }
            }

            using (SolidBrush brush = new SolidBrush(textColor))
            {
                e.Graphics.DrawString(name, Font, brush, e.Bounds.Left + offset, e.Bounds.Top);
            }

            // Drawn last so the focus outline sits over the painted background, swatches and text.
            e.DrawFocusRectangle();
        }
    }
}
