namespace TalmeVio.Model
{
    /// <summary>	A side of an object (e.g. where a legend or overlay goes).	</summary>
    public enum Positions
    {
        Top = 0,
        Bottom,
        Left,
        Right,
        Middle
    }
}
