namespace TalmeVio;

using System;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json;

/// <summary>
/// An exception that extracts the Content from the HttpRequestMessage when it's created, so logging will include the response
/// </summary>
public class HttpRequestExceptionWithDetails : HttpRequestException
{
    /// <summary>
    /// The status code of the failing response.
    /// </summary>
    public HttpStatusCode StatusCode { get; private set; }

    /// <summary>
    /// The content of the response that caused the failure. The type of the content depends upon the
    /// content type of the failing request.
    /// </summary>
    public string Content { get; private set; }

    public HttpRequestExceptionWithDetails(HttpStatusCode statusCode, string content, string message, Exception inner)
        : base(message, inner)
    {
        StatusCode = statusCode;
        // Holds an exception message instead of the body when CheckResponse could not read the
        // response.
        Content = content;
    }

    /// <summary>
    /// Status and body come before the base text, so they lead any logged output.
    /// </summary>
    public override string ToString() => $"HTTP Status {StatusCode}" +
                    (Content.IsNullOrEmpty() ? "" : Environment.NewLine + Content) +
                    Environment.NewLine + base.ToString();
}
