using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace TalmeVio
{
    /// <summary>
    /// Sends HTTP requests; lets callers share one HttpClient or supply their own.
    /// </summary>
    public interface IHttpClient : IDisposable
    {
        Task<HttpResponseMessage> SendAsync(HttpRequestMessage request);
        Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken);
        Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, HttpCompletionOption completionOption);
        Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, HttpCompletionOption completionOption, CancellationToken cancellationToken);
    }

    /// <summary>
    /// An <see cref="IHttpClient"/> over an HttpClient. The inner client is usually the shared one
    /// from <see cref="Net.GetHttpClient"/>, so disposing the wrapper leaves it open.
    /// </summary>
    public class HttpClientWrapper : IHttpClient
    {
        private readonly HttpClient _client;

        public HttpClientWrapper(HttpClient client)
        {
            _client = client ?? throw new ArgumentNullException(nameof(client));
        }

        public Task<HttpResponseMessage> SendAsync(HttpRequestMessage request) => _client.SendAsync(request);

        public Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) => _client.SendAsync(request, cancellationToken);

        public Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, HttpCompletionOption completionOption) => _client.SendAsync(request, completionOption);

        public Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, HttpCompletionOption completionOption, CancellationToken cancellationToken) => _client.SendAsync(request, completionOption, cancellationToken);

        public void Dispose()
        {
        }
    }
}
