namespace TalmeVio.Collections
{
    /// <summary>	Where cells move when cells are inserted.	</summary>
    public enum InsertShiftDirection
    {
        Down = 0,
        Right
    }

    /// <summary>	Where cells move when cells are deleted.	</summary>
    public enum DeleteShiftDirection
    {
        Up = 0,
        Left
    }
}
