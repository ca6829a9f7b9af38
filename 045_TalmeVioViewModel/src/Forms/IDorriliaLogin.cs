/*
 * Declares a web-view login form that takes a connection and an email. Its read-only results are
 * the password, the SSO choice and endpoint, the authentication type and a token.
 */
using TalmeVio.Data;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.ViewModel.Forms
{
	public interface IDorriliaLogin : IVueForm
	{
		TalmeVio.Data.Connection Connection { get; set; }
		string Email { get; set; }
		string Password { get; }
		bool UseSSO { get; }

		TalmeVio.Data.UserAuthenticationConfiguration.SsoEndpoint SsoEndpoint { get; }

		AuthenticationTypes AuthenticationType { get; }
		string Token { get; }
	}
}
