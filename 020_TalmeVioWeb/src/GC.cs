/*
 * Runs a full collection, waits for finalizers, then collects again to reclaim objects those
 * finalizers released.
 */
using System;

using TalmeVio.Logging;

namespace TalmeVio.Web
{
    public class GC
    {
        static public void GCFullCollect()
        {
            System.GC.Collect();
            System.GC.WaitForPendingFinalizers();
            System.GC.Collect();
        }
    }
}
