/*
 * Sets an "IsPowerpoint" flag in the logical call context for its lifetime and frees that slot on
 * disposal.
 */
using System;
using System.Web;
using System.Runtime.Remoting.Messaging;

namespace TalmeVio.Web.Site
{
    internal class PowerpointRendererContext : IDisposable
    {
        public PowerpointRendererContext()
        {
            CallContext.SetData("IsPowerpoint", true);
        }
        public void Dispose()
        {
            CallContext.FreeNamedDataSlot("IsPowerpoint");
        }
    }
}
