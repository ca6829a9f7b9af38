/*
 * Switches the thread's Windows identity for the life of a using block, either to the process
 * identity or to a logged-on user. Dispose undoes the switch.
 */
using System;
using System.Security.Principal;

namespace TalmeVio.Web.Security
{
    public class TemporaryIdentityImpersonator : IDisposable
    {
        WindowsImpersonationContext _ctx;

        WindowsIdentity _previousID;

        public TemporaryIdentityImpersonator()
        {
            // A zero token reverts the thread to the process identity.
            _ctx = WindowsIdentity.Impersonate(IntPtr.Zero);
        }

		public TemporaryIdentityImpersonator(String userName, String domain, String password)
		{
			_previousID = WindowsIdentity.GetCurrent();
			_ctx = Identity.ImpersonateUser(userName, domain, password);
		}

        public void Dispose()
        {
            if (_ctx != null)
			{
				_ctx.Undo();
				_ctx.Dispose();
			}

			// Only the user constructor records a previous identity; the context returned by
			// impersonating it again is discarded.
			if (_previousID != null)
				_previousID.Impersonate();

            _ctx = null;
        }
    }
}
