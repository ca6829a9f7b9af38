using System;
using System.IO;

namespace TalmeVio.Tests.Web {
  /// <summary>
  /// This test assembly in the site's bin/, where the site's domains load the test classes they run: put there once a run
  /// and taken out when the test domain unloads. A change in bin/ while a site domain lives makes ASP.NET unload that domain, and
  /// under Mono an unload in the middle of the run breaks the tests that run after it (lost results, wrong interface calls).
  /// </summary>
  static class SiteBin {
    static readonly object Gate = new object();
    static bool _placed;

    public static void PlaceTestAssembly(string tests, string site) {
      lock (Gate) {
        if (_placed)
          return;
        string copy = Path.Combine(site, "bin", "TalmeVio.Tests.dll");
        File.Copy(Path.Combine(tests, "TalmeVio.Tests.dll"), copy, true);
        AppDomain.CurrentDomain.DomainUnload += (sender, e) => File.Delete(copy);
        _placed = true;
      }
    }
  }
}
