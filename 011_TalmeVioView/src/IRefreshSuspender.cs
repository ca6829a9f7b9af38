/*
 * Disposable scope tied to a workbook, with a flag asking for a refresh after completion.
 */
namespace TalmeVio.View
{
    using System;

    using TalmeVio.Model;

    public interface IRefreshSuspender : IDisposable
    {
        bool RefreshAfterCompletion { get; set; }
        Workbook Workbook { get; set; }
    }
}
