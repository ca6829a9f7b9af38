// Stand-in for the Google Analytics Reporting API v4 client (Google.Apis.AnalyticsReporting.v4), which no registry
// serves. BatchGet is a real Google.Apis POST of the request JSON; without a reachable Google service it fails as the
// real client does.
using System.Collections.Generic;
using Google.Apis.AnalyticsReporting.v4.Data;
using Google.Apis.Requests;
using Google.Apis.Services;
using Newtonsoft.Json;

namespace Google.Apis.AnalyticsReporting.v4
{
	public class BatchGetRequest : ClientServiceRequest<GetReportsResponse>
	{
		private readonly GetReportsRequest _body;
		internal BatchGetRequest(IClientService service, GetReportsRequest body) : base(service) { _body = body; InitParameters(); }
		public override string MethodName { get { return "batchGet"; } }
		public override string HttpMethod { get { return "POST"; } }
		public override string RestPath { get { return "v4/reports:batchGet"; } }
		protected override object GetBody() { return _body; }
	}

	public class ReportsResource
	{
		private readonly IClientService _service;
		internal ReportsResource(IClientService service) { _service = service; }
		public BatchGetRequest BatchGet(GetReportsRequest body) { return new BatchGetRequest(_service, body); }
	}

	public class AnalyticsReportingService : BaseClientService
	{
		public AnalyticsReportingService(Initializer initializer) : base(initializer) { Reports = new ReportsResource(this); }
		public ReportsResource Reports { get; }
		public override string Name { get { return "analyticsreporting"; } }
		public override string BaseUri { get { return "https://analyticsreporting.googleapis.com/"; } }
		public override string BasePath { get { return ""; } }
		public override IList<string> Features { get { return new string[0]; } }
	}
}

namespace Google.Apis.AnalyticsReporting.v4.Data
{
	public class DateRange { [JsonProperty("startDate")] public string StartDate { get; set; } [JsonProperty("endDate")] public string EndDate { get; set; } }
	public class Dimension { [JsonProperty("name")] public string Name { get; set; } }
	public class Metric { [JsonProperty("expression")] public string Expression { get; set; } [JsonProperty("alias")] public string Alias { get; set; } }
	public class Segment { [JsonProperty("segmentId")] public string SegmentId { get; set; } }

	public class DimensionFilter
	{
		[JsonProperty("dimensionName")] public string DimensionName { get; set; }
		[JsonProperty("operator")] public string Operator__ { get; set; }
		[JsonProperty("not")] public bool? Not { get; set; }
		[JsonProperty("expressions")] public IList<string> Expressions { get; set; }
		[JsonProperty("caseSensitive")] public bool? CaseSensitive { get; set; }
	}

	public class DimensionFilterClause { [JsonProperty("operator")] public string Operator__ { get; set; } [JsonProperty("filters")] public IList<DimensionFilter> Filters { get; set; } }

	public class MetricFilter
	{
		[JsonProperty("metricName")] public string MetricName { get; set; }
		[JsonProperty("operator")] public string Operator__ { get; set; }
		[JsonProperty("comparisonValue")] public string ComparisonValue { get; set; }
	}

	public class MetricFilterClause { [JsonProperty("operator")] public string Operator__ { get; set; } [JsonProperty("filters")] public IList<MetricFilter> Filters { get; set; } }

	public class OrderBy
	{
		[JsonProperty("fieldName")] public string FieldName { get; set; }
		[JsonProperty("orderType")] public string OrderType { get; set; }
		[JsonProperty("sortOrder")] public string SortOrder { get; set; }
	}

	/// <summary>
	/// This ReportRequest has no PageToken, unlike the real class. A NextPageToken taken from a
	/// Report cannot be sent back to fetch the next page. Other real fields such as SamplingLevel
	/// and IncludeEmptyRows are missing as well.
	/// </summary>
	public class ReportRequest
	{
		[JsonProperty("viewId")] public string ViewId { get; set; }
		[JsonProperty("dateRanges")] public IList<DateRange> DateRanges { get; set; }
		[JsonProperty("dimensions")] public IList<Dimension> Dimensions { get; set; }
		[JsonProperty("metrics")] public IList<Metric> Metrics { get; set; }
		[JsonProperty("dimensionFilterClauses")] public IList<DimensionFilterClause> DimensionFilterClauses { get; set; }
		[JsonProperty("metricFilterClauses")] public IList<MetricFilterClause> MetricFilterClauses { get; set; }
		[JsonProperty("orderBys")] public IList<OrderBy> OrderBys { get; set; }
		[JsonProperty("segments")] public IList<Segment> Segments { get; set; }
		[JsonProperty("pageSize")] public int? PageSize { get; set; }
		[JsonProperty("hideTotals")] public bool? HideTotals { get; set; }
	}

	public class GetReportsRequest { [JsonProperty("reportRequests")] public IList<ReportRequest> ReportRequests { get; set; } }

	public class MetricHeaderEntry { public string Name { get; set; } public string Type { get; set; } }
	public class MetricHeader { public IList<MetricHeaderEntry> MetricHeaderEntries { get; set; } }
	public class ColumnHeader { public IList<string> Dimensions { get; set; } public MetricHeader MetricHeader { get; set; } }
	public class DateRangeValues { public IList<string> Values { get; set; } }
	public class ReportRow { public IList<string> Dimensions { get; set; } public IList<DateRangeValues> Metrics { get; set; } }
	/// <summary>
	/// The real ReportData also carries Totals, Minimums, Maximums, IsDataGolden and sampling
	/// counts, and the real MetricHeader carries PivotHeaders. None of these are read into these
	/// classes.
	/// </summary>
	public class ReportData { public IList<ReportRow> Rows { get; set; } public int? RowCount { get; set; } }
	public class Report { public ColumnHeader ColumnHeader { get; set; } public ReportData Data { get; set; } public string NextPageToken { get; set; } }
	public class GetReportsResponse { public IList<Report> Reports { get; set; } }
}
