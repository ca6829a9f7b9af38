namespace TalmeVio.Model
{
    /// <summary>	Values that represent Excel file formats. </summary>
    public enum ExcelFileFormats
    {
        /// <summary>
        /// Xls is fixed at 0, which makes it the default format.
        /// </summary>
        Xls = 0,
        Xlsx
    }
}
