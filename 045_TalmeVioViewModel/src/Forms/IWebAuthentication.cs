/*
 * Declares an authentication form configured by connection, auth type, endpoint, resource, tenant
 * and header settings, which exposes codes, tokens, a SAML response, any exception and AutoClosed.
 */
using System;

using TalmeVio.Data;
using TalmeVio.Model;

namespace TalmeVio.ViewModel.Forms
{
	public interface IWebAuthentication : IForm
	{
		IConnection Connection { get; set; }
		WebAuthenticationTypes AuthType { get; set; }
		string Endpoint { get; set; }
		string Resource { get; set; }
		string RequiredHeader { get; set; }
		bool ForcePrompt { get; set; }
		string Tenant { get; set; }
		string AuthCode { get; }
		string AccessToken { get; }
		string SamlResponse { get; }
		string TalmeVioServer { get; set; }
		string AuthPackage { get; }
		bool StartMinimised { set; }
		Exception Exception { get; }
		bool AutoClosed { get; }
	}
}
