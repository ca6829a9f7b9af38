/*
 * A GraphQL HTTP request that adds an Authorization header to each message it builds and then
 * raises an event carrying that message. The base class builds the message, the header is set, the
 * event fires, and only then is the message returned to the caller.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using GraphQL.Client.Abstractions;
using GraphQL.Client.Http;
using TalmeVio;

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

        public override HttpRequestMessage ToHttpRequestMessage(GraphQLHttpClientOptions options, IGraphQLJsonSerializer serializer)
        {
            var message = base.ToHttpRequestMessage(options, serializer);
            // With no Authorization set, the message keeps whatever header the base class gave it.
            if (Authorization != null)
            {
                message.Headers.Authorization = Authorization;
            }
            // Runs after the header is set, so handlers see the final header and can still change
            // the message before it is returned.
            OnRequestMessageCreated(message);
            return message;
        }
    }
}
