using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;

namespace TalmeVio.WebServiceClient
{
	public class FormsMessageInspector : IClientMessageInspector
	{
		private string _cookies;

		public FormsMessageInspector(string cookies)
		{
			_cookies = cookies;
		}

		public void AfterReceiveReply(ref Message reply, object correlationState)
		{
		}

		/// <summary>
		/// Returns null because no correlation state is needed, as AfterReceiveReply does nothing.
		/// </summary>
		public object BeforeSendRequest(ref Message request, IClientChannel channel)
		{
			// if we don't have credentials just carry on.
			// Authentication will fail, but that is the behavior exposed to the user of the proxy
			if (_cookies == null)
				return null;

			// add Cookie header to the outgoing message
			if (!request.Properties.ContainsKey(HttpRequestMessageProperty.Name))
			{
				// A message may arrive without an HTTP request property, so one is created before
				// the Cookie header is added.
				request.Properties.Add(HttpRequestMessageProperty.Name, new HttpRequestMessageProperty());
			}

			((HttpRequestMessageProperty)request.Properties[HttpRequestMessageProperty.Name]).Headers.Add(HttpRequestHeader.Cookie, _cookies);

			return null;
		}

		/// <summary>
		/// Checks if the header has changed, if so update our copy
		/// </summary>
		internal void CheckAndUpdateCookies(string cookieHeader)
		{
			// A null header is stored too, after which requests go out with no Cookie header.
			if (_cookies != cookieHeader)
				_cookies = cookieHeader;
		}
	}
}
