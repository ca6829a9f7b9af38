/*
 * Enums shared by this data source. ViewAxis fixes Columns at 0 and Rows at 1, and uses negative
 * values for the slicer and hidden axes. ProcessingStatus numbers Active, New and Updated 0 to 2,
 * and Deleted is -1.
 */
namespace TalmeVio.Data.Lordanor
{
    internal enum MemberStorage
    {
        Stored,
        Shared,
        Static
    }

    internal enum DimensionType
    {
        Other,
        Measure,
        Account,
        Time,
        Entity,
        Currency,
        Movement,
        DataView,
        Audit,
        Scenario,
        Intercompany
    }

    public enum ToastType
    {
        Info,
        Success,
        Warning,
        Error
    }

    internal enum ViewAxis
    {
        Columns = 0,
        Rows = 1,
        Slicer = -2,
        Hidden = -3
    }

    internal enum FileSystemType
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
        CalcScript
    }

    internal enum ProcessingStatus
    {
        Active,
        New,
        Updated,
        Deleted = -1
    }
}
