/*
 * Reads a section of sign-in app settings from the application's configuration file, where each
 * app element supplies the server address, tenant, client credentials and endpoint addresses as
 * attributes. Every app is an OAuthApp, which reads those attributes through the element's
 * property indexer and also serves them through IOAuthConfiguration; the values that have no
 * attribute come from the code instead.
 */
using System.Configuration;

namespace TalmeVio.Data.Britevio.Configuration
{
	public class BritevioConfiguration : ConfigurationSection
	{
		/// <summary>
		/// The app list is read from the oauthApps child element, and the ConfigurationCollection
		/// attribute tells the configuration system which collection type to build for it.
		/// </summary>
		[ConfigurationProperty( "oauthApps" )]
		[ConfigurationCollection(typeof(OAuthAppCollection))]
		public OAuthAppCollection OAuthApps
		{
			get
			{
				return (OAuthAppCollection)this["oauthApps"];
			}
		}
	}

	public class OAuthApp : ConfigurationElement, TalmeVio.Identity.IOAuthConfiguration
	{
		/// <summary>
		/// britevioUri and tenant together form the element key, so one server can have one sign-in
		/// app per tenant.
		/// </summary>
		[ConfigurationProperty("britevioUri", IsRequired = true, IsKey = true)]
		public string BritevioUri
		{
			get { return (string)this["britevioUri"]; }
			set { this["britevioUri"] = value; }
		}

		[ConfigurationProperty("tenant", IsRequired = true, IsKey = true)]
		public string Tenant
		{
			get { return (string)this["tenant"]; }
			set { this["tenant"] = value; }
		}

		/// <summary>
		/// The remaining attributes are required but not part of the key, so an element that lacks
		/// any of them makes the section fail to load.
		/// </summary>
		[ConfigurationProperty("clientID", IsRequired = true, IsKey = false)]
		public string ClientID
		{
			get { return (string)this["clientID"]; }
			set { this["clientID"] = value; }
		}

		/// <summary>
		/// ClientName, Scopes and Audience have no configuration attribute behind them and always
		/// return null, so they can't be set from the file.
		/// </summary>
		public string ClientName
		{
			get
			{
				return null;
			}
		}

		[ConfigurationProperty("clientSecret", IsRequired = true, IsKey = false)]
		public string ClientSecret
		{
			get { return (string)this["clientSecret"]; }
			set { this["clientSecret"] = value; }
		}

		[ConfigurationProperty("authorizeUri", IsRequired = true, IsKey = false)]
		public string AuthorizeUri
		{
			get { return (string)this["authorizeUri"]; }
			set { this["authorizeUri"] = value; }
		}

		[ConfigurationProperty("tokenUri", IsRequired = true, IsKey = false)]
		public string TokenUri
		{
			get { return (string)this["tokenUri"]; }
			set { this["tokenUri"] = value; }
		}

		[ConfigurationProperty("redirectUri", IsRequired = true, IsKey = false)]
		public string RedirectUri
		{
			get { return (string)this["redirectUri"]; }
			set { this["redirectUri"] = value; }
		}

		public string[] Scopes
		{
			get
			{
				return null;
			}
		}

		/// <summary>
		/// ResponseType and TokenType are constants rather than attributes, so every configured app
		/// reports the same two values.
		/// </summary>
		public string ResponseType
		{
			get
			{
				return "token";
			}
		}

		public string TokenType
		{
			get
			{
				return "access_token";
			}
		}

		public string Audience
		{
			get
			{
				return null;
			}
		}
	}
}
