namespace TalmeVio.Excel.UserInterface.Wpf.Convertors
{
    /// <summary>
    /// Converts between the model's colours (System.Drawing) and the WPF colours the editors draw with.
    /// </summary>
    public static class Colour
    {
        public static System.Windows.Media.Color DrawingToMediaColor(System.Drawing.Color colour)
        {
            return System.Windows.Media.Color.FromArgb(colour.A, colour.R, colour.G, colour.B);
        }

        public static System.Drawing.Color MediaToDrawingColor(System.Windows.Media.Color colour)
        {
            return System.Drawing.Color.FromArgb(colour.A, colour.R, colour.G, colour.B);
        }
    }
}
