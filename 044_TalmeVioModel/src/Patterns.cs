/*
 * Names the fill patterns a cell interior can take, from none or solid through gray shades to line
 * and grid hatches.
 */
namespace TalmeVio.Model
{
    /// <summary>
    /// Fill patterns of a cell interior.
    /// </summary>
    public enum Patterns
    {
        None,
        Automatic,
        Solid,
        Gray75,
        Gray50,
        Gray25,
        Gray16,
        Gray8,
        Horizontal,
        Vertical,
        Down,
        Up,
        Checker,
        SemiGray75,
        LightHorizontal,
        LightVertical,
        LightDown,
        LightUp,
        Grid,
        CrissCross
    }
}
