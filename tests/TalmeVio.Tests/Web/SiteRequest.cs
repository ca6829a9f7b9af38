using System.IO;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace TalmeVio.Tests.Web {
  /// <summary>
  /// A page request through the site's pipeline, called in a site domain. The site's pages end a refused request with
  /// Response.End, a thread abort that the pipeline resets; under Mono that abort can strike the same thread again seconds
  /// later. On the test runner's thread it would end the run there, with the tests after it neither run nor failed, so
  /// each request runs on a thread of its own, as a web server's worker would.
  /// </summary>
  static class SiteRequest {
    public static string Get(string page) {
      var answer = new StringWriter();
      var worker = new Thread(() => HttpRuntime.ProcessRequest(new SimpleWorkerRequest(page, "", answer)));
      worker.Start();
      worker.Join();
      return answer.ToString();
    }
  }
}
