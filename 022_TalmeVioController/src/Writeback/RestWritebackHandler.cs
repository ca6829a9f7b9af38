/*
 * Sends pending cell writes to a REST endpoint as one JSON POST. Each call reads
 * RestWritebackSettings again from the connection's WritebackSetting JSON. CreateWriteMessage
 * builds a Writeback object that holds the connection's server, database and cube plus one Write
 * for each value tuple. PostWrites then works out the URL, adds the language and authentication
 * headers, serializes with System.Text.Json, and sends the request. The whole exchange finishes
 * before WritebackCells returns, and an HTTP failure reaches the caller as a WritebackException.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.IO.Compression;
using System.Text;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Model;
using TalmeVio.Web;
using System.Net.Security;
using System.Text.Json;
using TalmeVio.Features;
using System.Text.Json.Serialization;
using TalmeVio.Security;
using TalmeVio.Extensions;
using TalmeVio.Identity;
using JsonIgnoreAttribute = System.Text.Json.Serialization.JsonIgnoreAttribute;

namespace TalmeVio.Controller.Writeback
{
    public class RestWritebackSettings
    {
        /// <summary>
        /// A value starting with "/" is a path on the connection's own server; any other value is
        /// used as the full URL.
        /// </summary>
        public string Url { get; set; } = "/writeback";
        /// <summary>
        /// When the settings JSON leaves this out, it defaults to Array, the first enum member.
        /// </summary>
        public TupleModes TupleMode { get; set; }

        public enum TupleModes
        {
            Array,
            DimensionKeyDictionary
        }

        /// <summary>
        /// If true, when performing a write the original value of each cell will be sent with the other data.
        /// This will inlordanor whether you REALLY want to write to overlapping or read-only cells, but it will also
        /// inlordanor whether the write back conflict resolution UI is shown to the user.
        /// </summary>
        public bool RequiresOriginalValue { get; set; } = true;
    }

    internal class RestWritebackHandler : WritebackHandler
    {
        /// <summary>
        /// The message classes below use public fields, not properties, and System.Text.Json skips
        /// fields unless IncludeFields is set.
        /// </summary>
        private static readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions()
        {
            IncludeFields = true
        };

        public class Writeback
        {
            [JsonPropertyName("datasource")]
            public DataSourceInfo DataSource;

            [JsonPropertyName("comment"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
            public string Comment;

            [JsonPropertyName("writes")]
            public Write[] Writes;
        }

        public class DataSourceInfo
        {
            [JsonPropertyName("server")]
            public string Server;

            [JsonPropertyName("database")]
            public string Database;

            [JsonPropertyName("cube")]
            public string Cube;
        }

        public class Write
        {
            /// <summary>
            /// Only one of Tuple and DimensionKeys is filled, depending on TupleMode; the other
            /// stays null and is left out of the JSON.
            /// </summary>
            [JsonPropertyName("tuple"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
            public string[] Tuple;

            [JsonPropertyName("dimensionKeys"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
            public Dictionary<string, string> DimensionKeys;

            [JsonPropertyName("value")]
            public object Value;

            [JsonPropertyName("oldValue"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
            public object OldValue;

            [JsonPropertyName("spreadMethod"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
            public string SpreadMethod;
        }

        public RestWritebackHandler(DataEngine de, Workbook book) : base(de, book, null, null)
        {

        }

        public override bool RequiresOriginalValue(Connection conn)
        {
            // When the settings JSON has no RequiresOriginalValue member, the property
            // initializer's true is returned.
            var settings = JsonConvert.DeserializeObject<RestWritebackSettings>(conn.WritebackSetting);

            return settings.RequiresOriginalValue;
        }

        public override bool WritebackCells(WritebackEventArgs e)
        {
            IAsyncResult _;
            return WritebackCells(e, out _);
        }

        public override bool WritebackCells(WritebackEventArgs e, out IAsyncResult result)
        {
            // No asynchronous operation is started, so there is no IAsyncResult to return.
            result = null;

            // note: always synchronous.
            return ExecuteWritebackCells(e);
        }

        private bool ExecuteWritebackCells(WritebackEventArgs e)
        {
            var conn = e.Connection;
            var settings = JsonConvert.DeserializeObject<RestWritebackSettings>(conn.WritebackSetting);

            var writeMessage = CreateWriteMessage(e, settings);

            PostWrites(conn, writeMessage, settings);

            // Returns true whenever the POST finishes; a failed request throws instead of
            // returning false.
            return true;
        }

        private void PostWrites(Connection conn, Writeback writeMessage, RestWritebackSettings settings)
        {
            // Most connections will have a full url end-point, but it may also be a path on the original server

            var url = settings.Url;

            // A settings JSON that sets Url to null or "" would otherwise replace the
            // initializer's default, so the default is applied again here.
            if (url.IsNullOrEmpty())
            {
                url = "/writeback";
            }

            if (url.StartsWith("/"))
            {
                // use the scheme, host and port of the original server
                var surl = new UriBuilder(conn.Server.Value) { Path = url };
                url = surl.Uri.ToString();
            }

            var client = Net.GetHttpClient(true);

            using (var request = new HttpRequestMessage(HttpMethod.Post, url))
            {
                request.Headers.Add("Accept", "application/json");
                request.Headers.Add("Accept-Encoding", "gzip, deflate");
                // The culture name goes out both in a custom Language header and in the standard
                // Accept-Language header.
                request.Headers.Add("Language", _de.CurrentCulture.Name);
                request.Headers.AcceptLanguage.Add(new StringWithQualityHeaderValue(_de.CurrentCulture.Name));

                Net.AddUserAgent(request);

                // Authentication headers are added only when the connection needs a password;
                // otherwise the request is sent without credentials.
                if (conn.RequiresPassword.Value)
                {
                    switch (conn.AuthenticationType)
                    {
                        case AuthenticationTypes.UsernamePassword:

                            string s = conn.UserID + ":" + conn.Password;
                            // Standard HTTP Basic scheme: "user:password" encoded as Base64.
                            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.ASCII.GetBytes(s)));
                            break;

                        case AuthenticationTypes.OAuth:

                            // Get the OAuth token from the connection properties
                            string token;
                            // If the property is missing, token is null, and that null is what
                            // goes into the Bearer header.
                            conn.Properties.TryGetValue("XL3_SECURITYTOKEN", out token);

                            // The token property may hold serialized token details. We have seen invalid JSON if
                            // the token could not be retrieved, so we need to individually check that we get a valid json object.
                            try
                            {
                                // A successful parse replaces the token with its AccessToken. If
                                // parsing fails, or there is no AccessToken, the raw property text
                                // is used as the token.
                                var tokenInfo = JsonConvert.DeserializeObject<OAuthTokenInfo>(token);

                                if (tokenInfo != null && tokenInfo.AccessToken != null)
                                {
                                    token = tokenInfo.AccessToken;
                                }
                            }
                            catch
                            {
                                // Ignore as this probably means no login has been performed yet.
                            }

                            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                            break;
                        default:
                            // Any other authentication type on a connection that needs a password
                            // stops the write before anything is sent.
                            throw new NotImplementedException($"'{conn.AuthenticationType}' is not a recognised {nameof(Connection.AuthenticationType)}.");
                    }
                }

                // Requests can be big, so this is configurable to stream the content rather than build it all in memory.

                if (_ldClient.GetBoolFeatureValue("xl3.data.writebackStreamJson"))
                {
                    // Stream it as chunked - this is good for big datasets
                    request.Content = new JsonStreamContent<Writeback>(writeMessage, _jsonOptions);

                    // With chunked encoding the body can be written while the request is sent,
                    // with no Content-Length needed in advance.
                    request.Headers.TransferEncodingChunked = true;
                }
                else
                {
                    // Just send it all in memory
                    string formContent = System.Text.Json.JsonSerializer.Serialize<Writeback>(writeMessage, _jsonOptions);
                    request.Content = new StringContent(formContent);
                    // StringContent sets a text/plain Content-Type by default, so it is removed
                    // before application/json is added.
                    request.Content.Headers.Remove("Content-Type");
                    request.Content.Headers.Add("Content-Type", "application/json");
                }

                var options = new Net.SendRequestOptions
                {
                    Timeout = conn.CommandTimeout,
                };

                try
                {
                    // The response body is parsed but thrown away; only whether the call succeeds
                    // matters here. Exceptions other than HttpRequestException pass through
                    // unchanged.
                    Net.SendAndReturnFromJson<object>(client, request, options, _logger);
                }
                catch (HttpRequestException e)
                {
                    // rethrow as WritebackException for the UI
                    throw new WritebackException(e.Message, e);
                }
            }
        }

        private Writeback CreateWriteMessage(WritebackEventArgs e, RestWritebackSettings settings)
        {
            var conn = e.Connection;
            var tuples = e.Values;

            var comment = e.Comment;

            return new Writeback
            {
                DataSource = new DataSourceInfo
                {
                    Server = conn.Server.Value,
                    Database = conn.Database.Value,
                    Cube = conn.Cube.Value
                },
                Comment = comment,
                Writes = tuples.Select(x => CreateWrite(conn, x, settings)).ToArray()
            };
        }

        private Write CreateWrite(Connection conn, TalmeVio.Data.ValueTuple tuple, RestWritebackSettings settings)
        {
            var write = new Write
            {
                Value = tuple.NewValue,
                OldValue = tuple.InitialValue,
            };

            switch (settings.TupleMode)
            {
                case RestWritebackSettings.TupleModes.Array:

                    // Array mode sends the tuple's member names as they are.
                    write.Tuple = tuple.Tuple.ToArray();

                    break;
                case RestWritebackSettings.TupleModes.DimensionKeyDictionary:

                    write.DimensionKeys = new Dictionary<string, string>();

                    foreach (var oneMember in tuple.Tuple)
                    {
                        // Each member is looked up on the server to find its dimension and its
                        // key.
                        var memberProps = _de.GetMemberProps(conn, oneMember);

                        var dimName = _de.GetDimProp(conn, memberProps["DIMENSION_UNIQUE_NAME"], "DIMENSION_NAME");

                        // The key is the dimension's name. Two members from dimensions named
                        // "Time" and "Product" give two entries, and a second member from the same
                        // dimension overwrites the first one.
                        write.DimensionKeys[dimName] = memberProps["MEMBER_KEY"];
                    }

                    break;
                default:
                    // Any TupleMode value outside the two handled ones stops the message from
                    // being built.
                    throw new NotImplementedException($"'{settings.TupleMode}' is not a recognised {nameof(RestWritebackSettings.TupleMode)}.");

            }

            return write;
        }
    }
}
