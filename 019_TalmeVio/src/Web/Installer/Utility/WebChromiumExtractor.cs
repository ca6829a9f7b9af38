using System.IO;
using System.Reflection;

using TalmeVio.Installer.Utility;

namespace TalmeVio.Web.Installer.Utility
{
    /// <summary>
    /// Unpacks Chromium into the site's bin\Chromium, where the web renderers look for it
    /// (~/bin/Chromium); the tool runs from a folder beside the site's bin.
    /// </summary>
    public class WebChromiumExtractor : ChromiumExtractor
    {
        protected override string GetChromiumPath()
        {
            string exeDir = System.IO.Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            return System.IO.Path.GetFullPath(System.IO.Path.Combine(exeDir, "..", "bin", "Chromium"));
        }
    }
}
