using System;
using System.IO;

namespace TalmeVio.Tests.Web {
  /// <summary>
  /// This test assembly in the site's bin/ (build output), where the site's domains load the test classes they run: put
  /// there once a run and left there. A change in bin/ while a site domain lives makes ASP.NET unload that domain, and under
  /// Mono an unload during the run breaks the tests after it (lost results, wrong interface calls), and one while the test
  /// host shuts down loses the results not yet reported.
  /// </summary>
  static class SiteBin {
    static readonly object Gate = new object();
    static bool _placed;

    public static void PlaceTestAssembly(string tests, string site) {
      lock (Gate) {
        if (_placed)
          return;
        File.Copy(Path.Combine(tests, "TalmeVio.Tests.dll"), Path.Combine(site, "bin", "TalmeVio.Tests.dll"), true);
        _placed = true;
      }
    }
  }
}
