/*
 * Registers and unregisters the user-interface and add-in .NET assemblies, and two native
 * libraries, all found beside the running executable, by launching RegAsm and the system regsvr32
 * as hidden child processes. RegisterTypes and UnregisterTypes run the same four steps in the same
 * order. Each managed assembly goes to both the 32-bit and the 64-bit RegAsm. The 64-bit native
 * library is skipped on a 32-bit operating system. Each process is awaited in turn, and a failed
 * step neither stops the later ones nor reports anything to the caller; no state is kept between
 * calls.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Runtime.Versioning;

namespace TalmeVio.Excel.Installer.Utility
{
    public static class AssemblyRegistration
    {
        public static void RegisterTypes()
        {
            // Each assembly goes through RunRegasmWithCommandLine, so it is registered by both
            // RegAsm executables, one after the other.
            RegisterAssembly(GetUserInterfaceAssemblyLocation());
            RegisterAssembly(GetAddinAssemblyLocation());

            RegisterNativeLibrary(GetUserInterfaceAtlLibraryLocation());
            // The true argument makes this step return without starting regsvr32 when
            // Environment.Is64BitOperatingSystem is false.
            RegisterNativeLibrary(GetUserInterfaceAtl64LibraryLocation(), true);
        }

        public static void UnregisterTypes()
        {
            UnregisterAssembly(GetUserInterfaceAssemblyLocation());
            UnregisterAssembly(GetAddinAssemblyLocation());

            UnregisterNativeLibrary(GetUserInterfaceAtlLibraryLocation());
            UnregisterNativeLibrary(GetUserInterfaceAtl64LibraryLocation(), true);
        }

        private static string GetUserInterfaceAtlLibraryLocation()
        {
            // The path is resolved against the executing assembly's directory rather than the
            // working directory, so the sibling files are found wherever the utility is started
            // from.
            return Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "TalmeVio.Excel.UserInterface.Atl.dll");
        }

        private static string GetUserInterfaceAtl64LibraryLocation()
        {
            return Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "TalmeVio.Excel.UserInterface.Atl64.dll");
        }

        private static string GetUserInterfaceAssemblyLocation()
        {
            return Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "TalmeVio.Excel.UserInterface.dll");
        }

        private static string GetAddinAssemblyLocation()
        {
            return Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "TalmeVio.Excel.Addin.dll");
        }

        private static string GetRegsvrLocation()
        {
            return Path.Combine(Environment.SystemDirectory, "regsvr32.exe");
        }

        private static void RegisterNativeLibrary(string libraryLocation, bool x64Only = false)
        {
            if (x64Only && !Environment.Is64BitOperatingSystem)
            {
                return;
            }
            // /s stops regsvr32 from showing message boxes, and /i makes it call the library's
            // DllInstall. The path is wrapped in double quotes so that a directory containing
            // spaces stays a single argument.
            RunRegsvrWithCommandLine(@"/s /i """ + libraryLocation + @"""");
        }

        private static void UnregisterNativeLibrary(string libraryLocation, bool x64Only = false)
        {
            if (x64Only && !Environment.Is64BitOperatingSystem)
            {
                return;
            }
            // Adding /u turns the same regsvr32 call into an unregistration of what
            // RegisterNativeLibrary set up.
            RunRegsvrWithCommandLine(@"/s /u """ + libraryLocation + @"""");
        }


        private static void RunRegsvrWithCommandLine(string commandLine)
        {
            RunCommandSilently(GetRegsvrLocation(), commandLine);
        }

        private static string GetRegasm32Location()
        {
            // GetRuntimeDirectory gives the directory of the running CLR with a trailing
            // backslash, which lets the file name be appended by plain concatenation below.
            var runtimeDirectory = RuntimeEnvironment.GetRuntimeDirectory();
            // The last occurrence is matched, case-insensitively, so only the folder nearest the
            // end of the path is swapped.
            var framework64Location = runtimeDirectory.LastIndexOf(@"Framework64\", StringComparison.InvariantCultureIgnoreCase);
            if (framework64Location != -1)
            {
                // Example: in a 64-bit process, C:\Windows\Microsoft.NET\Framework64\vN\ becomes
                // C:\Windows\Microsoft.NET\Framework\vN\, so this method gives the 32-bit RegAsm
                // whatever the bitness of the process.
                runtimeDirectory = runtimeDirectory.Substring(0, framework64Location) + @"Framework\" + runtimeDirectory.Substring(framework64Location + @"Framework64\".Length);
            }
            return runtimeDirectory + "RegAsm.exe";
        }

        private static string GetRegasm64Location()
        {
            var frameworkFolder = GetRegasm32Location();
            var frameworkLocation = frameworkFolder.LastIndexOf(@"Framework\", StringComparison.InvariantCultureIgnoreCase);
            // If the path has no Framework\ segment, it is returned unchanged, and the "64-bit"
            // pass reruns the same RegAsm.
            if (frameworkLocation == -1)
            {
                return frameworkFolder;
            }
            // Example: ...\Framework\vN\RegAsm.exe splits into ...\, Framework64\ and
            // vN\RegAsm.exe. Both of the first two parts end in a backslash, so Path.Combine adds
            // no separator and gives ...\Framework64\vN\RegAsm.exe.
            return Path.Combine(frameworkFolder.Substring(0, frameworkLocation), @"Framework64\", frameworkFolder.Substring(frameworkLocation + @"Framework\".Length, frameworkFolder.Length - (frameworkLocation + @"Framework\".Length)));
        }

        private static void RegisterAssembly(string assemblyLocation)
        {
            // /codebase writes the assembly's file path into the registration, and /tlb exports
            // and registers a type library alongside it.
            RunRegasmWithCommandLine(@"/codebase /tlb """ + assemblyLocation + @"""");
        }

        private static void UnregisterAssembly(string assemblyLocation)
        {
            // /u with the same flags removes the entries that RegisterAssembly added.
            RunRegasmWithCommandLine(@"/u /codebase /tlb """ + assemblyLocation + @"""");
        }

        private static void RunRegasmWithCommandLine(string commandLine)
        {
            // The 32-bit run finishes before the 64-bit run starts. If the Framework64 RegAsm does
            // not exist, its start fails inside RunCommandSilently and nothing is reported.
            RunCommandSilently(GetRegasm32Location(), commandLine);
            RunCommandSilently(GetRegasm64Location(), commandLine);
        }

        /// <summary>
        /// Waits until the process exits and never kills it. The exit code is not read, and
        /// any failure, such as a missing executable, is swallowed.
        /// </summary>
        private static void RunCommandSilently(string command, string commandLine)
        {
            try
            {
                // CreateNoWindow together with a hidden window style keeps the console tools from
                // flashing a window.
                var startInfo = new System.Diagnostics.ProcessStartInfo(command, commandLine)
                {
                    CreateNoWindow = true,
                    WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
                };
                System.Diagnostics.Process.Start(startInfo).WaitForExit();
            }
            catch
            {
                // Don't care if anything crashes
            }
        }
    }
}
