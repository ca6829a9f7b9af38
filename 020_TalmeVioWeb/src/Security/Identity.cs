using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Web;
using System.Web.Security;
using System.Security.Claims;

namespace TalmeVio.Web.Security
{
	public static class Identity
	{
		// Impersonation methods
		private enum SecurityImpersomationLevel
		{
			SecurityAnonymous,
			SecurityIdentification,
			SecurityImpersonation,
			SecurityDelegation
		}
		[DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		extern static private bool CloseHandle(IntPtr handle);

		[DllImport("advapi32.dll", SetLastError = true)]
		extern static private bool LogonUser(string Username, string Domain, string Password, int LogonType, int LogonProvider, ref IntPtr Token);

		[DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		extern static private bool DuplicateToken(IntPtr ExistingTokenHandle, int SecurityImpersomationLevel, ref IntPtr DuplicateTokenHandle);

		[DllImport("advapi32.dll", SetLastError = true)]
		extern static private bool RevertToSelf();

		/// <summary>
		/// Logs the user on and returns the WindowsImpersonationContext allowing the caller
		/// to take on the identity of that user until the context expires.
		/// </summary>
		/// <param name="Username">User name</param>
		/// <param name="Domain">User domain</param>
		/// <param name="Password">User password</param>
		/// <returns>Impersonation context allowing the caller to impersonate the user.</returns>
        public static WindowsImpersonationContext ImpersonateUser(string Username, string Domain, string Password)
        {
            // Make sure to reset this after the impersonation to prevent
            // further resource leakage.
            IntPtr loginToken = IntPtr.Zero;

            // Contains a second token required to perform the
            // impersonation.
            IntPtr authToken = IntPtr.Zero;

            // An empty domain means a local account on this machine.
            if (String.IsNullOrEmpty(Domain))
                Domain = System.Environment.MachineName;

            try
            {
                // Revert to the process identity.
                if(!RevertToSelf())
                {
                    int n32Error = Marshal.GetLastWin32Error();
                    // Win32 failures are raised with the last error code.
                    throw new System.Exception("RevertToSelf() failed with error code: " + n32Error);
                }

                // Attempt to log on as the user
                if (!LogonUser(Username, Domain, Password, 2, 0, ref loginToken))
                {
                    int n32Error = Marshal.GetLastWin32Error();
                    throw new System.Exception("LogonUser() failed with error code: " + n32Error);
                }

                // Must convert the log-in token to an authenticated token for
                // impersonation.
                if (!DuplicateToken(loginToken, 2, ref authToken))
                {
                    // DuplicateToken failed.
                    int n32Error = Marshal.GetLastWin32Error();
                    throw new System.Exception("DuplicateToken() failed with error code: " + n32Error);
                }

                // Use the obtained token to get the 'WindowsIdentity'
                // object that will be used to run under the authenticated
                // user's context.
                WindowsIdentity winId = new WindowsIdentity(authToken);

                // Impersonate into said identity and pass the thread context
                // back to the caller. The impersonation can be undone
                // using the ImpersonationContext.Undo() method, which
                // resets the thread identity back to when it was called.
                return winId.Impersonate();
            }
            finally
            {
                // Closes the login handle.
                if (loginToken != IntPtr.Zero)
                    CloseHandle(loginToken);

                // Closes the authentication handle.
                if (authToken != IntPtr.Zero)
                    CloseHandle(authToken);
            }
        }

        /// <summary>
        /// Prefers the request user's claims identity, then a forms identity. It falls back to the
        /// thread's Windows identity when there is no context or user.
        /// </summary>
        public static IIdentity GetCurrentIdentity()
        {
            HttpContext context = HttpContext.Current;
            IIdentity identity = null;


            if (context != null && context.User != null)
            {
                if (context.User.Identity is ClaimsIdentity ci)
                {
                    identity = ci;
                }
                else
                {
                    identity = context.User.Identity as FormsIdentity;
                }
            }

            if (identity == null)
                identity = WindowsIdentity.GetCurrent();

            return identity;
        }
	}
}
