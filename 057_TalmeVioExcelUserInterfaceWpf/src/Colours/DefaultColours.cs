/*
 * Supplies the primary button colour for the WPF views. On first read it copies the colour from
 * the white-label controller, then serves the cached value from static fields for the rest of the
 * process.
 */
using System.Windows.Media;
using TalmeVio.Controller;

namespace TalmeVio.Excel.UserInterface.Wpf.Colours
{
    public static class DefaultColours
    {
        private static bool _colourSet;
        
        private static Color _primaryButtonBrush;

        public static Color PrimaryButtonBrush
        {
            get
            {
                // The flag makes the copy happen only once, so later changes to the controller's
                // colour never reach this property.
                if (!_colourSet)
                {
                    _primaryButtonBrush = Color.FromArgb(WhiteLabelController.PrimaryButtonColor.A,
                        WhiteLabelController.PrimaryButtonColor.R,
                        WhiteLabelController.PrimaryButtonColor.G,
                        WhiteLabelController.PrimaryButtonColor.B);
                    _colourSet = true;
                }

                return _primaryButtonBrush;
            }
        }
    }
}
