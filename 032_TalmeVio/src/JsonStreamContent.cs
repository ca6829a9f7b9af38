/*
 * HTTP content that writes a value as JSON into the outgoing stream when it is sent, using the
 * given serializer options.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;

public sealed class JsonStreamContent<T> : HttpContent
{
    private readonly T _value;
    private readonly JsonSerializerOptions _options;

    public JsonStreamContent(T value, JsonSerializerOptions options)
    {
        _value = value;
        _options = options;
        Headers.ContentType = new MediaTypeHeaderValue("application/json");
    }

    protected override Task SerializeToStreamAsync(Stream stream, TransportContext context)
    {
        return JsonSerializer.SerializeAsync(stream, _value, _options);
    }

    /// <summary>
    /// Returning false with -1 means no Content-Length is known before serialization runs.
    /// </summary>
    protected override bool TryComputeLength(out long length)
    {
        length = -1;
        return false;
    }
}
