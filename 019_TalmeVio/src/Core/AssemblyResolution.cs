using System;
using System.Reflection;
using System.IO;

namespace TalmeVio.Core
{
    /// <summary>
    /// Provides methods to help assemblies resolve that are not found in the usual probing locations.
    /// </summary>
    internal class AssemblyResolution
    {
        /// <summary>
        /// Attempts to load an assembly that we do not know where it lives.
        /// </summary>
        internal static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            Assembly loaded = null;

            // Note that args.Name would show as something like 
            // "mscorlib.resources, Version=3.0.0.0, Culture=en-AU, PublicKeyToken=b77a5c561934e089"


            try
            {
                // A full name always has a comma before the version; a bare name yields null so
                // the runtime's default failure applies.
                int nIndex = args.Name.IndexOf(',');
                if (nIndex == -1)
                {
                    return null;
                }

                // Probing is anchored to the running executable, so "..\bin" means the bin folder
                // beside its folder, whatever the working directory.
                string EntryAssemblyDir = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);

                // We need the dll extension for our Load/LoadFrom
                string AssemblyNameToLoad = args.Name.Substring(0, nIndex) + ".dll";

                // attempts to find assembly relative to this install path - addresses issues with 3rd party components we do not know where are installed
                if (TryLoadAssemblyRelative(EntryAssemblyDir, @"..\bin", AssemblyNameToLoad, out loaded))
                {
                    return loaded;
                }
            }
            catch
            {
                // Any error here, such as a bad image, also yields null rather than throwing out
                // of the resolve handler.
                loaded = null;
            }
            return loaded;
        }

        private static bool TryLoadAssemblyRelative(string entryAssemblyDir, string relativePath, string assemblyName, out Assembly loadedAssembly)
        {
            // Now let's try the known location
            string KnownPath = Path.Combine(entryAssemblyDir, relativePath, assemblyName);
            if (File.Exists(KnownPath))
            {
                // LoadFrom is used because the file lies outside the probing path; a present but
                // unloadable file throws and is caught by the caller.
                loadedAssembly = Assembly.LoadFrom(KnownPath);
                return true;
            }
            else
            {
                loadedAssembly = null;
                return false;
            }
        }


    }
}
