using System.Configuration;

namespace TalmeVio.Data.Britevio.Configuration
{
	/// <summary>
	/// The oauthApps list of the britevio section: one OAuthApp per server and tenant.
	/// </summary>
	public class OAuthAppCollection : ConfigurationElementCollection
	{
		protected override ConfigurationElement CreateNewElement()
		{
			return new OAuthApp();
		}

		protected override object GetElementKey(ConfigurationElement element)
		{
			var app = (OAuthApp)element;
			return app.BritevioUri + "|" + app.Tenant;
		}
	}
}
