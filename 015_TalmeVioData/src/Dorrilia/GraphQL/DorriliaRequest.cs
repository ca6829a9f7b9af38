/*
 * Extends the GraphQL HTTP request so that an optional Authorization header is set on each built
 * message and subscribers can inspect the finished message. It then declares the schema classes
 * that module, list, subset, property and format results deserialize into. The entity classes
 * inherit a name and a numeric entityLongId from Entity. Subsets and formats point back to a List,
 * and lists carry their properties.
 */
using GraphQL.Client.Http;
using GraphQL.Client.Abstractions;
using System;
using System.Net.Http;
using System.Net.Http.Headers;

namespace TalmeVio.Data.Dorrilia.GraphQL
{
    public class GraphQLHttpRequest2 : GraphQLHttpRequest
    {
        public event EventHandler<EventArgs<HttpRequestMessage>> RequestMessageCreated;
        protected void OnRequestMessageCreated(HttpRequestMessage message)
        {
            RequestMessageCreated?.Invoke(this, new EventArgs<HttpRequestMessage>(message));
        }

        public AuthenticationHeaderValue Authorization { get; set; }
        /// <summary>
        /// Builds the message through the base class and overwrites its Authorization header only
        /// when one was supplied here; a null Authorization leaves whatever the base produced.
        /// RequestMessageCreated is raised last, so handlers see the final headers.
        /// </summary>
        public override HttpRequestMessage ToHttpRequestMessage(GraphQLHttpClientOptions options, IGraphQLJsonSerializer serializer)
        {
            HttpRequestMessage msg = base.ToHttpRequestMessage(options, serializer);

            if (Authorization != null)
            {
                msg.Headers.Authorization = Authorization;
            }

            OnRequestMessageCreated(msg);

            return msg;
        }
    }


    //
    // Schema class definitions
    //
    [System.Diagnostics.DebuggerDisplay("{name} - {entityLongId}")]
    public class Entity
    {
        public string name;
        public long entityLongId;
    }

    public class ModulesResponse
    {
        public Module[] Modules { get; set; }
    }

    public class Module : Entity
    {
        public Dimension[] AppliesTo { get; set; }
        public LineItem[] LineItems { get; set; }
    }

    public class Dimension : Entity
    {
    }

    public class LineItem : Entity
    {
        public string formula;
    }

    //
    // List
    //
    public class ListsResponse
    {
        public List[] Lists { get; set; }
    }

    [System.Diagnostics.DebuggerDisplay("{name} - {entityLongId}")]
    public class List : Entity
    {
        public bool isNumberedList;

        public string topLevel;

        [System.Text.Json.Serialization.JsonIgnore]
        public bool HasTopLevel => topLevel.IsNullOrEmpty() == false;

        public Property[] properties;
    }

    public class ListSubsetsResponse
    {
        public ListSubset[] Subsets { get; set; }
    }

    [System.Diagnostics.DebuggerDisplay("{name} - {entityLongId}")]
    public class ListSubset : Entity
    {
        public List list;
    }

    [System.Diagnostics.DebuggerDisplay("{name} - {entityLongId}")]
    public class Property : Entity
    {
        public string formula;
        public Format format;
    }

    [System.Diagnostics.DebuggerDisplay("{dataType}")]
    public class Format
    {
        public string dataType;
        public List list;
    }
}
