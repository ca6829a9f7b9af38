/*
 * Newtonsoft.Json shapes for the answers of the Salesforce REST API. Each class maps the JSON
 * names in its attributes onto properties, and any property an answer leaves out stays null, false
 * or 0. Every top-level answer except OAuthResponse derives from SalesforceResponse, so the same
 * object can be checked for an error code before its own fields are read. Query answers arrive
 * page by page, and their records have no fixed members: each record's fields are kept as raw JSON
 * and turned into an ordered list of names and plain values when asked for.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalmeVio.Data.Salesforce
{
    /// <summary>
    /// Base of every REST answer: an error answer carries errorCode and message instead of the
    /// resource's fields.
    /// </summary>
    class SalesforceResponse
    {
        [JsonProperty("errorCode")]
        public string ErrorCode { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }
    }

    /// <summary>The token endpoint's answer; a failed sign-in fills error and error_description.</summary>
    class OAuthResponse
    {
        [JsonProperty("access_token")]
        public string AccessToken { get; set; }

        [JsonProperty("instance_url")]
        public string InstanceUrl { get; set; }

        [JsonProperty("error")]
        public string Error { get; set; }

        [JsonProperty("error_description")]
        public string ErrorDescription { get; set; }
    }

    /// <summary>One API version listed by /services/data.</summary>
    class VersionInfo : SalesforceResponse
    {
        [JsonProperty("version")]
        public string Version { get; set; }

        [JsonProperty("url")]
        public string Url { get; set; }
    }

    /// <summary>The relative URLs of the services of one API version.</summary>
    class DataServices : SalesforceResponse
    {
        [JsonProperty("sobjects")]
        public string SObjects { get; set; }

        [JsonProperty("query")]
        public string Query { get; set; }

        [JsonProperty("analytics")]
        public string Analytics { get; set; }
    }

    /// <summary>
    /// Report carries the JSON value named "reports"; that is the only field of this answer that is
    /// read.
    /// </summary>
    class AnalyticsInformation : SalesforceResponse
    {
        [JsonProperty("reports")]
        public string Report { get; set; }
    }

    class AnalyticsReport : SalesforceResponse
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }
    }

    /// <summary>
    /// SObjects holds one entry per object. Fields and PicklistValues stay null when an entry
    /// leaves them out, so check them before iterating.
    /// </summary>
    class SObjectsMetadata : SalesforceResponse
    {
        [JsonProperty("sobjects")]
        public SObjectMetadata[] SObjects { get; set; }

        public class SObjectMetadata : SalesforceResponse
        {
            [JsonProperty("name")]
            public string Name { get; set; }

            [JsonProperty("label")]
            public string Label { get; set; }

            [JsonProperty("fields")]
            public FieldMetadata[] Fields { get; set; }
        }

        public class FieldMetadata
        {
            [JsonProperty("name")]
            public string Name { get; set; }

            [JsonProperty("label")]
            public string Label { get; set; }

            [JsonProperty("type")]
            public string Type { get; set; }

            [JsonProperty("picklistValues")]
            public PicklistValue[] PicklistValues { get; set; }
        }

        public class PicklistValue
        {
            [JsonProperty("value")]
            public string Value { get; set; }

            [JsonProperty("label")]
            public string Label { get; set; }
        }
    }

    /// <summary>One page of a SOQL query; nextRecordsUrl leads to the next page until done.</summary>
    class QueryResponse : SalesforceResponse
    {
        [JsonProperty("totalSize")]
        public int TotalSize { get; set; }

        [JsonProperty("done")]
        public bool Done { get; set; }

        [JsonProperty("nextRecordsUrl")]
        public string NextRecordsUrl { get; set; }

        [JsonProperty("records")]
        public Record[] Records { get; set; }

        public class Record
        {
            /// <summary>
            /// Record has no mapped members, so every property of a record lands here, including
            /// its "attributes" object. A JObject keeps properties in the order they were read,
            /// which is what lets Values follow the answer's order.
            /// </summary>
            [JsonExtensionData]
            private IDictionary<string, JToken> _fields = new JObject();

            /// <summary>The record's fields in the order the answer lists them, without its attributes.</summary>
            public RecordValues Values => new RecordValues(_fields.Where(f => f.Key != "attributes")
                .Select(f => new KeyValuePair<string, object>(f.Key, f.Value is JValue v ? v.Value : f.Value?.ToString())).ToList());
        }

        public class RecordValues : IEnumerable<KeyValuePair<string, object>>
        {
            private readonly List<KeyValuePair<string, object>> _values;

            public RecordValues(List<KeyValuePair<string, object>> values) { _values = values; }

            public int Count => _values.Count;

            /// <summary>
            /// Looks up by position, not by field name; an index outside 0..Count-1 throws as
            /// List's indexer does.
            /// </summary>
            public object this[int index] => _values[index].Value;

            public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => _values.GetEnumerator();

            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }
    }
}
