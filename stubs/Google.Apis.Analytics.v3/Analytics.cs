// Stand-in for the Google Analytics Management/Metadata API v3 client (Google.Apis.Analytics.v3), which no registry
// serves. Requests are real Google.Apis requests (GET over the service's HTTP client, JSON read by its serialiser);
// without a reachable Google service they fail as the real client does.
using System;
using System.Collections.Generic;
using Google.Apis.Analytics.v3.Data;
using Google.Apis.Requests;
using Google.Apis.Services;

namespace Google.Apis.Analytics.v3
{
	public class AnalyticsRequest<TResponse> : ClientServiceRequest<TResponse>
	{
		private readonly string _path;
		/// <summary>
		/// No query parameters are registered, so these list requests cannot set max-results or
		/// start-index as the real client's list requests can, and only the page the server returns
		/// by default is fetched.
		/// </summary>
		internal AnalyticsRequest(IClientService service, string path) : base(service) { _path = path; InitParameters(); }
		public override string MethodName { get { return "list"; } }
		public override string HttpMethod { get { return "GET"; } }
		public override string RestPath { get { return _path; } }
	}

	public class ManagementResource
	{
		private readonly IClientService _service;
		internal ManagementResource(IClientService service) { _service = service; }
		private static string E(string s) { return Uri.EscapeDataString(s); }
		private string Property(string accountId, string webPropertyId) { return "management/accounts/" + E(accountId) + "/webproperties/" + E(webPropertyId); }

		public ListResource<AccountSummaries> AccountSummaries { get { return new ListResource<AccountSummaries>(_service, "management/accountSummaries"); } }
		public ListResource<Segments> Segments { get { return new ListResource<Segments>(_service, "management/segments"); } }
		public GoalsResource Goals { get { return new GoalsResource(this); } }
		public PropertyListResource<CustomMetrics> CustomMetrics { get { return new PropertyListResource<CustomMetrics>(this, "/customMetrics"); } }
		public PropertyListResource<CustomDimensions> CustomDimensions { get { return new PropertyListResource<CustomDimensions>(this, "/customDimensions"); } }

		public class ListResource<T>
		{
			private readonly IClientService _service;
			private readonly string _path;
			internal ListResource(IClientService service, string path) { _service = service; _path = path; }
			public AnalyticsRequest<T> List() { return new AnalyticsRequest<T>(_service, _path); }
		}

		public class PropertyListResource<T>
		{
			private readonly ManagementResource _owner;
			private readonly string _suffix;
			internal PropertyListResource(ManagementResource owner, string suffix) { _owner = owner; _suffix = suffix; }
			public AnalyticsRequest<T> List(string accountId, string webPropertyId) { return new AnalyticsRequest<T>(_owner._service, _owner.Property(accountId, webPropertyId) + _suffix); }
		}

		public class GoalsResource
		{
			private readonly ManagementResource _owner;
			internal GoalsResource(ManagementResource owner) { _owner = owner; }
			public AnalyticsRequest<Goals> List(string accountId, string webPropertyId, string profileId)
			{
				return new AnalyticsRequest<Goals>(_owner._service, _owner.Property(accountId, webPropertyId) + "/profiles/" + E(profileId) + "/goals");
			}
		}
	}

	public class MetadataResource
	{
		private readonly IClientService _service;
		internal MetadataResource(IClientService service) { _service = service; }
		public ColumnsResource Columns { get { return new ColumnsResource(_service); } }

		public class ColumnsResource
		{
			private readonly IClientService _service;
			internal ColumnsResource(IClientService service) { _service = service; }
			public AnalyticsRequest<Columns> List(string reportType) { return new AnalyticsRequest<Columns>(_service, "metadata/" + Uri.EscapeDataString(reportType) + "/columns"); }
		}
	}

	public class AnalyticsService : BaseClientService
	{
		public AnalyticsService(Initializer initializer) : base(initializer)
		{
			Management = new ManagementResource(this);
			Metadata = new MetadataResource(this);
		}

		public ManagementResource Management { get; }
		public MetadataResource Metadata { get; }
		public override string Name { get { return "analytics"; } }
		public override string BaseUri { get { return "https://www.googleapis.com/analytics/v3/"; } }
		public override string BasePath { get { return "analytics/v3/"; } }
		public override IList<string> Features { get { return new string[0]; } }
	}
}

namespace Google.Apis.Analytics.v3.Data
{
	public class ProfileSummary { public string Id { get; set; } public string Name { get; set; } }
	public class WebPropertySummary { public string Id { get; set; } public string Name { get; set; } public string Kind { get; set; } public IList<ProfileSummary> Profiles { get; set; } }
	public class AccountSummary { public string Id { get; set; } public string Name { get; set; } public IList<WebPropertySummary> WebProperties { get; set; } }
	/// <summary>
	/// Only Items is kept on this and the other list response classes. The real ones also carry
	/// paging fields such as TotalResults, ItemsPerPage and NextLink, which are lost when the JSON
	/// is read here.
	/// </summary>
	public class AccountSummaries { public IList<AccountSummary> Items { get; set; } }
	public class Segment { public string Id { get; set; } public string SegmentId { get; set; } public string Name { get; set; } public string Definition { get; set; } }
	public class Segments { public IList<Segment> Items { get; set; } }
	public class Column { public string Id { get; set; } public IDictionary<string, string> Attributes { get; set; } }
	public class Columns { public IList<Column> Items { get; set; } }
	public class Goal { public string Id { get; set; } public string Name { get; set; } }
	public class Goals { public IList<Goal> Items { get; set; } }
	/// <summary>
	/// The real CustomMetric also has fields such as Scope, Active, MinValue and MaxValue, which
	/// this class does not read.
	/// </summary>
	public class CustomMetric { public string Id { get; set; } public string Name { get; set; } public string Type { get; set; } public int? Index { get; set; } }
	public class CustomMetrics { public IList<CustomMetric> Items { get; set; } }
	public class CustomDimension { public string Id { get; set; } public string Name { get; set; } public int? Index { get; set; } }
	public class CustomDimensions { public IList<CustomDimension> Items { get; set; } }
}
