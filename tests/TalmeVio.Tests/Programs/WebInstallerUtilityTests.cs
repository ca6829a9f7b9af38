/*
 * Checks that the web installer's /reg writes the value 8888 for w3wp.exe under the browser
 * emulation key and that /unreg removes it.
 */
using Microsoft.Win32;
using TalmeVio.Web.Installer.Utility;
using Xunit;

namespace TalmeVio.Tests.Programs {
  public class WebInstallerUtilityTests {
    const string Emulation = @"SOFTWARE\Microsoft\Internet Explorer\MAIN\FeatureControl\FEATURE_BROWSER_EMULATION";

    /// <summary>
    /// Returns null when the key itself is missing.
    /// </summary>
    static object W3wp() {
      using (var key = Registry.LocalMachine.OpenSubKey(Emulation))
        return key?.GetValue("w3wp.exe");
    }

    [Fact]
    public void RegWritesTheBrowserEmulationValuesAndUnregRemovesThem() {
      Program.Main(new[] { "/reg" });
      Assert.Equal(8888, W3wp());

      Program.Main(new[] { "/unreg" });
      Assert.Null(W3wp());
    }
  }
}
