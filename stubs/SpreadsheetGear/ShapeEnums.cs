// Stands in for SpreadsheetGear.Shapes enumerations: the members the project's code names.
namespace SpreadsheetGear.Shapes
{
    public enum FillType { Solid }
    public enum LineDashStyle { Dash, DashDot, DashDotDot, LongDash, LongDashDot, LongDashDotDot, RoundDot, Solid, SquareDot, SystemDash, SystemDashDot, SystemDot }
    public enum ShapeType { Callout, FreeForm, Line, LinkedPicture, Picture }
    public enum Placement { MoveAndSize }
    public enum EndStyleCap { Cap }
}
