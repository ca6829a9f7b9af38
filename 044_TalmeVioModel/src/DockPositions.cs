namespace TalmeVio.Model
{
    /// <summary>	Values that represent dock positions. </summary>
    public enum DockPositions
    {
        /// <summary>
        /// Unknown is -1 so that Left keeps the value 0 and the others follow in order.
        /// </summary>
        Unknown = -1,
        Left = 0,
        Top,
        Right,
        Bottom,
        Floating
    }
}
