// Stand-in for the GraphQL client libraries (GraphQL.Client.Http, GraphQL.Client.Abstractions(.Websocket),
// GraphQL.Client.Serializer.Newtonsoft and the GraphQL request/response primitives): a query is POSTed as JSON
// over HttpClient and the JSON answer is read into GraphQLResponse<T>.
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GraphQL.Client.Abstractions;
using GraphQL.Client.Abstractions.Websocket;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace GraphQL
{
	public class GraphQLRequest
	{
		[JsonProperty("query")] public string Query { get; set; }
		[JsonProperty("variables", NullValueHandling = NullValueHandling.Ignore)] public object Variables { get; set; }
		[JsonProperty("operationName", NullValueHandling = NullValueHandling.Ignore)] public string OperationName { get; set; }
	}

	/// <summary>
	/// GraphQLError here has only Message and Path, so the locations and extensions that the
	/// library's GraphQLError carries are dropped when an answer is read, and GraphQLResponse below
	/// likewise has no Extensions.
	/// </summary>
	public class GraphQLError
	{
		[JsonProperty("message")] public string Message { get; set; }
		[JsonProperty("path")] public object[] Path { get; set; }
		public override string ToString() { return Message; }
	}

	public class GraphQLResponse<T>
	{
		[JsonProperty("data")] public T Data { get; set; }
		[JsonProperty("errors")] public GraphQLError[] Errors { get; set; }
	}
}

namespace GraphQL.Primitives
{
	/// <summary>Where an error stands in the query text.</summary>
	public class GraphQLLocation
	{
		public uint Line { get; set; }
		public uint Column { get; set; }
	}
}

namespace GraphQL.Client.Abstractions
{
	public interface IGraphQLJsonSerializer
	{
		string SerializeToString(GraphQLRequest request);
		Task<GraphQLResponse<TResponse>> DeserializeFromUtf8StreamAsync<TResponse>(Stream stream, CancellationToken cancellationToken);
	}

	public interface IGraphQLClient
	{
		Task<GraphQLResponse<TResponse>> SendQueryAsync<TResponse>(GraphQLRequest request, CancellationToken cancellationToken = default(CancellationToken));
		Task<GraphQLResponse<TResponse>> SendMutationAsync<TResponse>(GraphQLRequest request, CancellationToken cancellationToken = default(CancellationToken));
	}
}

namespace GraphQL.Client.Abstractions.Websocket
{
	/// <summary>A serialiser also usable over web sockets; this stand-in only sends over HTTP.</summary>
	public interface IGraphQLWebsocketJsonSerializer : IGraphQLJsonSerializer { }
}

namespace GraphQL.Client.Serializer.Newtonsoft
{
	public class NewtonsoftJsonSerializer : IGraphQLWebsocketJsonSerializer
	{
		public NewtonsoftJsonSerializer() : this(new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver() }) { }
		public NewtonsoftJsonSerializer(JsonSerializerSettings settings) { JsonSerializerSettings = settings; }
		public JsonSerializerSettings JsonSerializerSettings { get; private set; }

		public string SerializeToString(GraphQLRequest request) { return JsonConvert.SerializeObject(request, JsonSerializerSettings); }

		public Task<GraphQLResponse<TResponse>> DeserializeFromUtf8StreamAsync<TResponse>(Stream stream, CancellationToken cancellationToken)
		{
			using (var reader = new JsonTextReader(new StreamReader(stream, Encoding.UTF8)))
				return Task.FromResult(JsonSerializer.Create(JsonSerializerSettings).Deserialize<GraphQLResponse<TResponse>>(reader));
		}
	}
}

namespace GraphQL.Client.Http
{
	public class GraphQLHttpClientOptions
	{
		public Uri EndPoint { get; set; }
		public string MediaType { get; set; } = "application/json";
	}

	public class GraphQLHttpRequest : GraphQLRequest
	{
		public GraphQLHttpRequest() { }
		public GraphQLHttpRequest(string query, object variables = null, string operationName = null) { Query = query; Variables = variables; OperationName = operationName; }

		/// <summary>The POST message carrying this request as JSON.</summary>
		public virtual HttpRequestMessage ToHttpRequestMessage(GraphQLHttpClientOptions options, IGraphQLJsonSerializer serializer)
		{
			return new HttpRequestMessage(HttpMethod.Post, options.EndPoint)
			{
				Content = new StringContent(serializer.SerializeToString(this), Encoding.UTF8, options.MediaType),
			};
		}
	}

	/// <summary>Sends GraphQL requests to one end point. A GraphQL answer with errors is returned as it is;
	/// an HTTP failure that carries no GraphQL answer throws GraphQLHttpRequestException.</summary>
	public class GraphQLHttpClient : IGraphQLClient, IDisposable
	{
		readonly bool _disposeHttpClient;

		public GraphQLHttpClient(Uri endPoint, IGraphQLWebsocketJsonSerializer serializer, HttpClient httpClient)
		{
			Options = new GraphQLHttpClientOptions { EndPoint = endPoint };
			JsonSerializer = serializer;
			HttpClient = httpClient;
		}

		public GraphQLHttpClient(string endPoint, IGraphQLWebsocketJsonSerializer serializer)
			: this(new Uri(endPoint), serializer, new HttpClient())
		{
			_disposeHttpClient = true;
		}

		public GraphQLHttpClientOptions Options { get; set; }
		public IGraphQLWebsocketJsonSerializer JsonSerializer { get; private set; }
		public HttpClient HttpClient { get; private set; }

		public Task<GraphQLResponse<TResponse>> SendQueryAsync<TResponse>(GraphQLRequest request, CancellationToken cancellationToken = default(CancellationToken))
		{
			return SendAsync<TResponse>(request, cancellationToken);
		}

		public Task<GraphQLResponse<TResponse>> SendMutationAsync<TResponse>(GraphQLRequest request, CancellationToken cancellationToken = default(CancellationToken))
		{
			return SendAsync<TResponse>(request, cancellationToken);
		}

		async Task<GraphQLResponse<TResponse>> SendAsync<TResponse>(GraphQLRequest request, CancellationToken cancellationToken)
		{
			var httpRequest = request as GraphQLHttpRequest ?? new GraphQLHttpRequest(request.Query, request.Variables, request.OperationName);
			using (var message = httpRequest.ToHttpRequestMessage(Options, JsonSerializer))
			using (var response = await HttpClient.SendAsync(message, cancellationToken).ConfigureAwait(false))
			{
				var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
				// This stub reads any failed answer whose body starts with "{" as a GraphQL
				// response, and throws only when the body is not JSON. For example, a 500 with
				// body {"errors":[...]} comes back with Errors set. The library by default reads
				// only success and 400 answers and throws GraphQLHttpRequestException for other
				// statuses.
				if (!response.IsSuccessStatusCode && !(body ?? "").TrimStart().StartsWith("{"))
					throw new GraphQLHttpRequestException(response.StatusCode, body);
				using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(body)))
					return await JsonSerializer.DeserializeFromUtf8StreamAsync<TResponse>(stream, cancellationToken).ConfigureAwait(false);
			}
		}

		public void Dispose()
		{
			if (_disposeHttpClient)
				HttpClient.Dispose();
		}
	}

	public class GraphQLHttpRequestException : Exception
	{
		public GraphQLHttpRequestException(System.Net.HttpStatusCode statusCode, string content)
			: base("The HTTP request failed with status code " + statusCode)
		{
			StatusCode = statusCode;
			Content = content;
		}

		public System.Net.HttpStatusCode StatusCode { get; private set; }
		public string Content { get; private set; }
	}
}
