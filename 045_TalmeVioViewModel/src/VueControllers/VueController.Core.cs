using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace TalmeVio.ViewModel.VueControllers
{
    public abstract partial class VueController
    {
        /// <summary>
        /// The id under which the controller's workbook is open (IVueController.GetBookGuid); null with no workbook.
        /// </summary>
        protected string WorkbookSession => dhl.Workbook == null ? null : _ctrl?.GetBookGuid(dhl.Workbook);

        /// <summary>
        /// The core a request of controller T works in: this controller's context, the workbook it shows and the
        /// connection the (URL-decoded) id names.
        /// </summary>
        protected VueCore GetDecoratedCore<T>(string id) where T : VueController
        {
            return new VueCore(dhl, dhl.Workbook, new ConnectionDefinition { ConnectionId = id, WorkbookId = WorkbookSession });
        }

        /// <summary>
        /// A cancel anywhere in the exception (a cancelled sign-in or query, also inside an AggregateException) comes back
        /// as one UserCancelledOperationException, which the pages report as information; any other exception comes back
        /// as it is.
        /// </summary>
        protected Exception WrapIfCancelException(Dictionary<string, string> query, Exception e)
        {
            Exception cancel = (Exception)e.FindException<UserCancelledOperationException>() ?? e.FindException<OperationCanceledException>();
            if (cancel == null || e is UserCancelledOperationException)
                return e;

            query.TryGetValue("id", out string id);
            dhl.Logger.Information(e, "Request for {id} cancelled", id);
            return new UserCancelledOperationException(cancel.Message, e);
        }

        /// <summary>
        /// Logs how long the named step took and starts the timer again for the next one.
        /// </summary>
        protected void WriteTimeToLog(ref Stopwatch timer, string name)
        {
            dhl.Logger.Debug("{Method} took {Elapsed} ms", name, timer.ElapsedMilliseconds);
            timer.Restart();
        }
    }
}
