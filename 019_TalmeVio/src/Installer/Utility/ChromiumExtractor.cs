/*
 * Unpacks the Chromium binaries into a folder chosen by a subclass, or deletes that folder. Either
 * way, any exception is written to the Windows event log rather than thrown, so the calling step
 * carries on.
 */
using System;

using DotNetBrowser;
using System.Diagnostics;
using System.IO;

namespace TalmeVio.Installer.Utility
{
    public abstract class ChromiumExtractor
    {
        /// <summary>
        /// Extract and Remove each call this, so both act on whatever folder it returns.
        /// </summary>
        protected abstract string GetChromiumPath();

        public void Extract()
        {
            try
            {
                ChromiumBinaries.ExtractToDirectory(GetChromiumPath());
            }
            catch (Exception err)
            {
                EventLog.WriteEntry("TalmeVio.Excel.Installer.Utility", "Chromium extraction failed.\r\n" + err.ToString(), EventLogEntryType.Error);
            }
        }

        public void Remove()
        {
            try
            {
                Directory.Delete(GetChromiumPath(), true);
            }
            catch (Exception err)
            {
                EventLog.WriteEntry("TalmeVio.Excel.Installer.Utility", "Chromium removal failed.\r\n" + err.ToString(), EventLogEntryType.Error);
            }
        }

 
    }
}
