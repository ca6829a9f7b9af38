/*
 * With no argument or "/reg", adds the registry entries and extracts Chromium. "/unreg" removes
 * both, and any other argument does nothing.
 */
using System;
using System.Collections.Generic;


using TalmeVio.Installer.Utility;

namespace TalmeVio.Web.Installer.Utility
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            // Registered first so that any assembly the normal probing cannot find is then looked
            // for in ..\bin beside the entry assembly.
            AppDomain.CurrentDomain.AssemblyResolve += TalmeVio.Core.AssemblyResolution.CurrentDomain_AssemblyResolve;
            if (args.Length==0 || args[0] == "/reg") 
            {
                PdfRegistryFixer.AddPdfRegistryEntries();
                var Extractor = new WebChromiumExtractor();
                Extractor.Extract();
            }
            else if (args[0] == "/unreg")
            {
                PdfRegistryFixer.RemovePdfRegistryEntries();
                var Extractor = new WebChromiumExtractor();
                Extractor.Remove();
            }
        }
    }
}
