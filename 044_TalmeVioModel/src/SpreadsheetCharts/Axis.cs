/*
 * Abstract description of a chart axis scale that concrete spreadsheet chart axes implement. The
 * minimum, maximum, major unit and minor unit each pair a value with an IsAuto flag. Crosses picks
 * a CrossesTypes mode alongside a CrossesAt value.
 */
namespace TalmeVio.Model.SpreadsheetCharts
{
    public abstract class Axis
    {
        /// <summary>
        /// Values are fixed explicitly at 0 to 3, so code that stores or casts them as integers
        /// keeps the same numbers.
        /// </summary>
        public enum CrossesTypes
        {
            Automatic = 0,
            Minimum = 1,
            Maximum = 2,
            Custom = 3,
        }

        public abstract bool   MinimumScaleIsAuto { get; set; }
        public abstract double MinimumScale { get; set; }
        public abstract bool   MaximumScaleIsAuto { get; set; }
        public abstract double MaximumScale { get; set; }
        public abstract bool   MajorUnitIsAuto { get; set; }
        public abstract double MajorUnit { get; set; }
        public abstract bool   MinorUnitIsAuto { get; set; }
        public abstract double MinorUnit { get; set; }
        public abstract CrossesTypes Crosses { get; set; }
        public abstract double CrossesAt { get; set; }
    }
}
