using System;


namespace TalmeVio
{
    /// <summary>
    /// Store some run-time specific values
    /// </summary>
    public static class ApplicationInfo
    {
        /// <summary>
        /// True if running as a 32-bit process on Windows or a 32-bit version of the .NET Framework otherwise, false.
        /// </summary>
        public static bool Is32Bit => IntPtr.Size == 4;
        /// <summary>
        /// True if running as a 64-bit process on Windows or a 64-bit version of the .NET Framework otherwise, false.
        /// </summary>
        public static bool Is64Bit => IntPtr.Size == 8;
    }
}
