/*
 * Carries the inputs of an asynchronous MDX request (a Windows identity, a connection and a
 * sequence of MDX strings) alongside the base async result's completion handling. The three values
 * are set at construction and read back through properties, and completion drops the identity
 * before the base class completes.
 */
using System;
using System.Collections.Generic;
using System.Security.AccessControl;
using System.Security.Principal;

namespace TalmeVio.Data.AnalysisServices
{
    public class AsyncMdxResult : TalmeVio.AsyncResult
    {
        /// <summary>
        /// Passes a null state object to the base and stores the arguments as given, with no null
        /// checks.
        /// </summary>
        public AsyncMdxResult(AsyncCallback asyncCallback, WindowsIdentity User, TalmeVio.Data.Connection Connection, IEnumerable<string> Mdx)
            : base(asyncCallback, null)
        {
            m_User = User;
            m_Connection = Connection;
            m_Mdx = Mdx;
        }

        public WindowsIdentity User
        {
            get { return m_User; }
        }

        public TalmeVio.Data.Connection Connection
        {
            get { return m_Connection; }
        }

        public IEnumerable<string> Mdx
        {
            get { return m_Mdx; }
        }

        public override void SetAsCompleted(Exception exception, bool completedSynchronously)
        {
            // Don't keep a referece to this on the main thread and hence writing to the COM object from a wrong thread
            m_User = null;

            // The identity is cleared before this call, so once completion is signalled, User
            // returns null.
            base.SetAsCompleted(exception, completedSynchronously);
        }

        private WindowsIdentity m_User;
        private TalmeVio.Data.Connection m_Connection;
        private IEnumerable<string> m_Mdx;

    }   // AsyncMdxResult
}
