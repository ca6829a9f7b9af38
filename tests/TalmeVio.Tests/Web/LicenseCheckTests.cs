/*
 * Loads a licence file holding only a concurrent-user count and checks that the site stays
 * unlicensed and without scheduling.
 */
using System.IO;
using TalmeVio.Web.Licensing;
using Xunit;

namespace TalmeVio.Tests.Web {
  public class LicenseCheckTests {
    [Fact]
    public void AnUnverifiedLicenceFileLeavesTheSiteUnlicensed() {
      string file = Path.GetTempFileName();
      File.WriteAllText(file, "<license><Users.Concurrent>10</Users.Concurrent></license>");
      try {
        LicenseCheck.LoadLicense(file);
        Assert.False(LicenseCheck.IsValid);
        Assert.False(LicenseCheck.HasScheduling);
      } finally {
        File.Delete(file);
      }
    }
  }
}
