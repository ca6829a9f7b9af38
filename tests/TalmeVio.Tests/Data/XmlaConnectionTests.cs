/*
 * Checks that XmlaConnection refuses a server outside its safe host list without sending a
 * request, using a fake HTTP client that records whether it was called.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using TalmeVio.Data.AnalysisServices.Xmla;
using Xunit;

namespace TalmeVio.Tests.Data
{
	public class XmlaConnectionTests
	{
		private class RecordingClient : IHttpClient
		{
			public bool Called;
			public Task<HttpResponseMessage> SendAsync(HttpRequestMessage request) => Send();
			public Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) => Send();
			public Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, HttpCompletionOption completionOption) => Send();
			public Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, HttpCompletionOption completionOption, CancellationToken cancellationToken) => Send();
			/// <summary>
			/// Every overload ends here, so any send attempt sets Called before failing with an
			/// exception type the test does not expect.
			/// </summary>
			private Task<HttpResponseMessage> Send() { Called = true; throw new NotSupportedException(); }
			public void Dispose() { }
		}

		// With no safe domain but a list of safe hosts, a server that is not listed is refused before anything is sent.
		[Fact]
		public void ARequestToAHostOutsideTheSafeListIsRefusedBeforeItIsSent()
		{
			// The safe-domain settings are static, so they are saved here and restored in finally
			// so that other tests see the old values.
			var oldDomain = XmlaConnection.SafeHttpAccessorDomain;
			var oldList = XmlaConnection.SafeHttpAccessorDomainList;
			try
			{
				XmlaConnection.SafeHttpAccessorDomain = "";
				XmlaConnection.SafeHttpAccessorDomainList = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase) { "olap.example.com" };
				var client = new RecordingClient();
				var conn = new XmlaConnection(new TalmeVioLogger(new LoggerConfiguration().CreateLogger()), client, "Data Source=http://cube.example.org/xmla");

				// cube.example.org is not in a list holding only olap.example.com, so Open must
				// throw InvalidOperationException and the client must not have been called.
				Assert.Throws<InvalidOperationException>(() => conn.Open());
				Assert.False(client.Called);
			}
			finally
			{
				XmlaConnection.SafeHttpAccessorDomain = oldDomain;
				XmlaConnection.SafeHttpAccessorDomainList = oldList;
			}
		}
	}
}
