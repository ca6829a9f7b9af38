/*
 * Three ways sets can be combined across axes, with implicit numbers 0 to 2.
 */
namespace TalmeVio.Data.ReportDefinition
{
    public enum AxisSetCombinationModes
    {
        LinkedThroughAxis,
        Standalone,
        Cross,
    }
}
