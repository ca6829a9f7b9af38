/*
 * Adds one cookie-setting message inspector to a WCF client endpoint, so outgoing requests carry
 * the cookie string given at construction.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace TalmeVio.WebServiceClient
{
	public class FormsClientBehaviour : IEndpointBehavior
	{
		private FormsMessageInspector _inspector;

		public FormsClientBehaviour(string cookieHeaders)
		{
			_inspector = new FormsMessageInspector(cookieHeaders);
		}

		public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
		{ }

		public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
		{
			// The check stops the same inspector from being registered twice when the behaviour is
			// applied again.
			if (!clientRuntime.MessageInspectors.Contains(_inspector))
			{
				clientRuntime.MessageInspectors.Add(_inspector);
			}
		}

		public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
		{ }

		public void Validate(ServiceEndpoint endpoint)
		{ }

		/// <summary>
		/// Updates the inspector that is already registered, so later requests send the new cookies
		/// without reapplying the behaviour.
		/// </summary>
		internal void CheckAndUpdateCookies(string cookieHeader)
		{
			_inspector.CheckAndUpdateCookies(cookieHeader);
		}
	}
}
