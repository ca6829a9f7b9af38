using System;

namespace TalmeVio.Excel.Model
{
    /// <summary>
    /// The desktop host of the add-in's extensions (ExcelHooks): handed to the WorkbookSet and to each Workbook
    /// it opens. The web side has its own TalmeVio.Web.Mvc.Model.IExtensionContext.
    /// </summary>
    public interface IExtensionContext : IDisposable
    {
    }
}
