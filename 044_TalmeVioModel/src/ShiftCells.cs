namespace TalmeVio.Model
{
    /// <summary>	Whether cells below or to the right of an object move when its size changes.	</summary>
    public enum ShiftCells
    {
        NoShift = 0,
        Down,
        Right
    }
}
