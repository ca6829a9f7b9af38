namespace TalmeVio.Model
{
    /// <summary>	Values that represent how a floating object is placed on the sheet. </summary>
    public enum FloatingObjectPlacement
    {
        /// <summary>
        /// The values start at 1, so a zero-initialised field holds none of the named placements.
        /// </summary>
        MoveAndSize = 1,
        Move = 2,
        FreeFloating = 3,
        /// <summary>
        /// Shown outside the sheet (for example as a menu), not as an Excel shape.
        /// </summary>
        NotPlacedInExcel = 4
    }
}
