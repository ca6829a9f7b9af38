/*
 * Jagged arrays of point coordinates, marker sizes, marker colours and tooltip values; the doubles
 * are nullable, so a point can be left empty.
 */
namespace TalmeVio.View.Charting.Json
{
    internal class Animation
    {
        public double?[][] yvalues;
        public double?[][] xvalues;
        public double?[][] zvalues;
        public int[][] markerSizes;
        public string[][] markerColors;
        public double?[][][] tooltipvalues;
    }
}
