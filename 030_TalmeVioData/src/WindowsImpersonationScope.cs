/*
 * Wraps a Windows impersonation context so that a using block runs under another identity, and
 * Dispose undoes it. Impersonate switches to a given identity and RevertToProcess to the process's
 * own identity. IsSupported limits identity lookups to Windows NT platforms.
 */
using TalmeVio.Extensions;
using System;
using System.Xml.Serialization;
using TalmeVio.Data.ReportDefinition;
using System.Diagnostics.CodeAnalysis;
using System.Security.Principal;

namespace TalmeVio.Data
{
    /// <summary>
    /// Handles impersonation for a specific block of code within a using statement.
    /// </summary>
    public sealed class WindowsImpersonationScope : IDisposable
    {
        private readonly WindowsImpersonationContext _context;

        public static WindowsIdentity GetCurrentIdentity()
        {
            if (!IsSupported)
                return null;

            return WindowsIdentity.GetCurrent();
        }

        public static bool IsSupported
        {
            get
            {
                return Environment.OSVersion.Platform == PlatformID.Win32NT;
            }
        }

        private WindowsImpersonationScope(WindowsImpersonationContext context)
        {
            _context = context;
        }

        public static WindowsImpersonationScope Impersonate(WindowsIdentity identity)
        {
            if (identity == null)
                throw new ArgumentNullException("identity");

            return new WindowsImpersonationScope(identity.Impersonate());
        }

        public static WindowsImpersonationScope RevertToProcess()
        {
            // Passing IntPtr.Zero to WindowsIdentity.Impersonate reverts the thread to the process
            // identity until the scope is disposed.
            return new WindowsImpersonationScope(WindowsIdentity.Impersonate(IntPtr.Zero));
        }

        public void Dispose()
        {
            // Disposing the context returns the thread to the identity it had before the scope
            // began.
            _context.Dispose();
        }
    }
}
