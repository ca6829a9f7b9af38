namespace TalmeVio.Web.Mvc.View
{
    /// <summary>
    /// What a renderer produces from a book's ranges: the page's HTML, an Excel or text file, a preview, or an image.
    /// None is the default, before a render type is chosen.
    /// </summary>
    public enum RangeRenderType
    {
        None,
        HTML,
        Preview,
        NoStyle,
        Area,
        Local,
        EM,
        TreeMap,
        ExcelLive,
        ExcelFixed,
        ExcelXLS,
        CachedExcelActive,
        XlsRange,
        CSV,
        CsvSave,
        TEXT,
        XmlSave,
        PDFOrPPT,
    }
}
