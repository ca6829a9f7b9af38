/*
 * Supplies a fixed list of point sizes for a font-size combo box and selects the entry that
 * matches the rich text selection. Each item keeps its point size for matching, and its
 * device-independent size, points divided by 0.75, as its Value. UpdateFontSizeCombo converts the
 * selection's size back to points and selects the largest listed size that does not exceed it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

using Xceed.Wpf.Toolkit;

namespace TalmeVio.Excel.UserInterface.Wpf
{
    internal static class RichTextFontSizeHelper
    {
        public class FontSizeComboItem
        {
            public FontSizeComboItem(double size)
			{
				Caption = size.ToString();
				ValueAsPoints = size;
				// Example: 12 points gives 16 device-independent units.
				Value = UserControlExtension.PointsToDUI(size);
			}

			public double ValueAsPoints {get; }
			public double Value {get; }
			public string Caption { get ; }
        }

		private static Double[] _fontSizes = { 3,4,5,6,7,8,9,10,11,12,13,14,15,16,17,18,19,20,22,24,26,28,30,32,34,36,38,40,44,48,52,56,60,64,68,72,76,80,88,96,104,112,120,128,136,144 };

		public static IEnumerable<FontSizeComboItem> FontSizeComboItems { get; } = _fontSizes.Select(s => new FontSizeComboItem(s)).ToArray();

		public static void UpdateFontSizeCombo(Xceed.Wpf.Toolkit.RichTextBox richTextBox, ComboBox fontSizeCombo)
		{
			// UnsetValue comes back when the selection holds mixed font sizes.
			object fontSpecValue = richTextBox.Selection.GetPropertyValue(TextElement.FontSizeProperty);

			// Find next font larger than the one selected to ensure that it always matches a 96 DPI value
			if(fontSpecValue != DependencyProperty.UnsetValue)
			{
				double fontPoints = UserControlExtension.DUIToPoints((double)fontSpecValue);
				FontSizeComboItem prevSelection = null;

				// Example: 16 units is 12 points; the loop stops at 13 and selects 12, and 10.5
				// points selects 10. Below 3 points, null is selected. Above 144 points the loop
				// ends, and the raw value is assigned as SelectedValue.
				foreach (var item in FontSizeComboItems)
				{
					if (item.ValueAsPoints > fontPoints)
					{
						fontSizeCombo.SelectedItem = prevSelection;
						return;
					}

					prevSelection = item;
				}
			}

			fontSizeCombo.SelectedValue = (fontSpecValue == DependencyProperty.UnsetValue) ? null : fontSpecValue;
		}
    }
}
