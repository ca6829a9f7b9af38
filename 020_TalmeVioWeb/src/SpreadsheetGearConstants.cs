namespace TalmeVio.Web
{
    public static class SpreadsheetGearConstants
    {
        /// <summary>
        /// SpreadsheetGear's value for vertically oriented cells.
        /// </summary>
        public static int CellOrientationVertical = 255;
    }
}
