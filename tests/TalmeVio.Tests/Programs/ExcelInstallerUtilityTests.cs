/*
 * Tests the Excel add-in installer's /reg and /unreg against the registry. A fake Excel 2016
 * install root with a Path is written under LocalMachine. Registration is then read back from the
 * OPEN values in the current user's Excel Options key, and the install root is removed afterwards.
 */
using System.Linq;
using Microsoft.Win32;
using TalmeVio.Excel.Installer.Utility;
using Xunit;

namespace TalmeVio.Tests.Programs {
  public class ExcelInstallerUtilityTests {
    const string InstallRoot = @"Software\Microsoft\Office\16.0\Excel\InstallRoot";
    const string Options = @"Software\Microsoft\Office\16.0\Excel\Options";

    /// <summary>
    /// Reads the string of every value whose name starts with OPEN, such as OPEN, OPEN1 and OPEN2.
    /// </summary>
    static string[] OpenValues() {
      using (var key = Registry.CurrentUser.OpenSubKey(Options))
        return key.GetValueNames().Where(n => n.StartsWith("OPEN")).Select(n => (string)key.GetValue(n)).ToArray();
    }

    [Fact]
    public void RegAddsTheAddinToAnInstalledExcelAndUnregRemovesIt() {
      // Excel 2016 is "installed" the way its setup records it.
      using (var root = Registry.LocalMachine.CreateSubKey(InstallRoot))
        root.SetValue("Path", "/opt/office16");
      try {
        Program.Main(new[] { "/reg", "/opt/talmevio" });
        // Registration stores the .xll path under the given folder, quoted and prefixed with /R.
        Assert.Contains("/R \"/opt/talmevio/TalmeVio.xll\"", OpenValues());

        Program.Main(new[] { "/unreg" });
        // /unreg is given no folder, and afterwards no OPEN value may still name it.
        Assert.DoesNotContain(OpenValues(), v => v.Contains("/opt/talmevio"));
      } finally {
        Registry.LocalMachine.DeleteSubKeyTree(InstallRoot, false);
      }
    }

    [Fact]
    public void RegKeepsEveryOtherAddinWhenExcelAlreadyHasTenOrMoreOpenEntries() {
      using (var root = Registry.LocalMachine.CreateSubKey(InstallRoot))
        root.SetValue("Path", "/opt/office16");
      // Eleven add-ins are stored as OPEN and OPEN1 to OPEN10, and every one of them must survive
      // next to the new entry.
      var others = Enumerable.Range(0, 11).Select(i => "\"/opt/other/Addin" + i + ".xla\"").ToArray();
      using (var options = Registry.CurrentUser.CreateSubKey(Options))
        for (int i = 0; i < others.Length; i++)
          options.SetValue(i == 0 ? "OPEN" : "OPEN" + i, others[i]);
      try {
        Program.Main(new[] { "/reg", "/opt/talmevio" });
        var values = OpenValues();
        Assert.Contains("/R \"/opt/talmevio/TalmeVio.xll\"", values);
        Assert.All(others, o => Assert.Contains(o, values));
      } finally {
        // Cleanup deletes every OPEN value, including any the test did not write, and then the
        // fake install root.
        using (var options = Registry.CurrentUser.OpenSubKey(Options, true))
          foreach (var name in options.GetValueNames().Where(n => n.StartsWith("OPEN")))
            options.DeleteValue(name);
        Registry.LocalMachine.DeleteSubKeyTree(InstallRoot, false);
      }
    }
  }
}
