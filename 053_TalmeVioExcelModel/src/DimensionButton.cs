namespace TalmeVio.Excel.Model
{
    /// <summary>
    /// Constant Struct for Dimension Button Prefixes.
    /// </summary>
    public static class DimensionButton
    {
        /// <summary> Code Name Prefix for Alias </summary>
        public const string CodeNamePrefix = "XL3GRIDLABEL";
    }
}
