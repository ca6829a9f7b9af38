// Stand-in for the Microsoft Graph v4 client (Microsoft.Graph with Microsoft.Graph.Core 2), which is not served at a
// usable version: only the calls the project makes, each a GET over HttpClient whose JSON "value" list is read into
// users and groups. Without a reachable Graph service the request throws, as the real client does.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Microsoft.Graph
{
	public interface IAuthenticationProvider
	{
		Task AuthenticateRequestAsync(HttpRequestMessage request);
	}

	public class DelegateAuthenticationProvider : IAuthenticationProvider
	{
		private readonly Func<HttpRequestMessage, Task> _authenticate;
		public DelegateAuthenticationProvider(Func<HttpRequestMessage, Task> authenticate) { _authenticate = authenticate; }
		public Task AuthenticateRequestAsync(HttpRequestMessage request) { return _authenticate(request); }
	}

	public class ServiceException : Exception
	{
		public ServiceException(string message, Exception inner = null) : base(message, inner) { }
	}

	public class DirectoryObject
	{
		public string Id { get; set; }
	}

	public class User : DirectoryObject
	{
		public string DisplayName { get; set; }
		public string Mail { get; set; }
	}

	public class Group : DirectoryObject
	{
		public string DisplayName { get; set; }
		public string Mail { get; set; }
	}

	public interface IGroupMembersCollectionWithReferencesPage : IList<DirectoryObject> { DirectoryObjectsRequest NextPageRequest { get; } }
	public interface IUserMemberOfCollectionWithReferencesPage : IList<DirectoryObject> { DirectoryObjectsRequest NextPageRequest { get; } }

	public class DirectoryObjectsPage : Collection<DirectoryObject>, IGroupMembersCollectionWithReferencesPage, IUserMemberOfCollectionWithReferencesPage
	{
		public DirectoryObjectsRequest NextPageRequest { get; internal set; }
	}

	public class DirectoryObjectsRequest
	{
		private readonly GraphServiceClient _client;
		private readonly string _url;
		internal DirectoryObjectsRequest(GraphServiceClient client, string url) { _client = client; _url = url; }

		public async Task<DirectoryObjectsPage> GetAsync()
		{
			var request = new HttpRequestMessage(HttpMethod.Get, _url);
			await _client.AuthenticationProvider.AuthenticateRequestAsync(request);
			HttpResponseMessage response;
			// Each request is sent once. A 429 or 503 goes straight to the ServiceException below,
			// whereas the Graph client's default handlers retry throttled and unavailable answers.
			try { response = await _client.HttpClient.SendAsync(request); }
			catch (HttpRequestException e) { throw new ServiceException("The Graph service at " + _url + " cannot be reached.", e); }
			string body = await response.Content.ReadAsStringAsync();
			// Only the status number and raw body go into the message. The Graph client's
			// ServiceException also exposes StatusCode and an Error object parsed from the body.
			if (!response.IsSuccessStatusCode) throw new ServiceException("Graph request failed (" + (int)response.StatusCode + "): " + body);
			var json = JObject.Parse(body);
			var next = (string)json["@odata.nextLink"];
			var page = new DirectoryObjectsPage { NextPageRequest = next == null ? null : new DirectoryObjectsRequest(_client, next) };
			foreach (JObject o in (JArray)json["value"] ?? new JArray())
			{
				string type = (string)o["@odata.type"];
				// Only users and groups get their own class, and only id, displayName and mail are
				// read. Any other @odata.type, such as a device or service principal, becomes a
				// bare DirectoryObject with just its Id, where the Graph client builds the
				// matching derived type.
				DirectoryObject d = type == "#microsoft.graph.user" ? new User { DisplayName = (string)o["displayName"], Mail = (string)o["mail"] }
					: type == "#microsoft.graph.group" ? new Group { DisplayName = (string)o["displayName"], Mail = (string)o["mail"] }
					: new DirectoryObject();
				d.Id = (string)o["id"];
				page.Add(d);
			}
			return page;
		}
	}

	public class DirectoryObjectsRequestBuilder
	{
		private readonly GraphServiceClient _client;
		private readonly string _url;
		internal DirectoryObjectsRequestBuilder(GraphServiceClient client, string url) { _client = client; _url = url; }
		public DirectoryObjectsRequest Request() { return new DirectoryObjectsRequest(_client, _url); }
	}

	public class GroupRequestBuilder
	{
		internal GroupRequestBuilder(GraphServiceClient client, string url) { Members = new DirectoryObjectsRequestBuilder(client, url + "/members"); }
		public DirectoryObjectsRequestBuilder Members { get; }
	}

	public class UserRequestBuilder
	{
		internal UserRequestBuilder(GraphServiceClient client, string url) { MemberOf = new DirectoryObjectsRequestBuilder(client, url + "/memberOf"); }
		public DirectoryObjectsRequestBuilder MemberOf { get; }
	}

	public class GroupsCollectionRequestBuilder
	{
		private readonly GraphServiceClient _client;
		internal GroupsCollectionRequestBuilder(GraphServiceClient client) { _client = client; }
		public GroupRequestBuilder this[string id] { get { return new GroupRequestBuilder(_client, _client.BaseUrl + "/groups/" + Uri.EscapeDataString(id)); } }
	}

	public class UsersCollectionRequestBuilder
	{
		private readonly GraphServiceClient _client;
		internal UsersCollectionRequestBuilder(GraphServiceClient client) { _client = client; }
		public UserRequestBuilder this[string id] { get { return new UserRequestBuilder(_client, _client.BaseUrl + "/users/" + Uri.EscapeDataString(id)); } }
	}

	public class GraphServiceClient
	{
		public GraphServiceClient(IAuthenticationProvider authenticationProvider, string baseUrl = "https://graph.microsoft.com/v1.0")
		{
			AuthenticationProvider = authenticationProvider;
			BaseUrl = baseUrl;
		}

		public IAuthenticationProvider AuthenticationProvider { get; }
		public string BaseUrl { get; }
		internal HttpClient HttpClient { get; } = new HttpClient();
		public GroupsCollectionRequestBuilder Groups { get { return new GroupsCollectionRequestBuilder(this); } }
		public UsersCollectionRequestBuilder Users { get { return new UsersCollectionRequestBuilder(this); } }
	}
}
