/*
 * Display settings for drilled members: an indent switch, the indent width and a drill indicator.
 */
namespace TalmeVio.Data.Formatting
{
    public interface IDrillFormat
    {
        bool IndentDrilledMembers { get; set; }
        int IndentSpaces { get; set; }
        bool ShowDrillIndicator { get; set; }
    }
}
