/*
 * Kinds of file-system entry; Folder is 0 and the default, while None is 9.
 */
namespace TalmeVio.Data.Lordanor
{
    enum FileSystemType
    {
        Folder,
        Form,
        Process,
        InteractiveProcess,
        PowerBI,
        Generic,
        ReportBook,
        DocxReport,
        PptxReport,
        None,
        XL3,
        CalcScript,
    }
}
