namespace TalmeVio.Excel.Model
{
    /// <summary>
    /// The rotations of a dashboard label, in degrees as its Orientation holds them.
    /// </summary>
    public static class LabelOrientation
    {
        public const int Horizontal = 0;
    }
}
