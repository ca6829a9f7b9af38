using System.Collections.Generic;
using System.Linq;

namespace TalmeVio.Environments.Dorrilia
{
	/// <summary>
	/// A Dorrilia environment: where its platform and authentication services are reached.
	/// The service cannot be had here, so the one known environment, "Default", points at
	/// this machine.
	/// </summary>
	public class EnvironmentConfiguration : TalmeVio.Environments.EnvironmentConfiguration
	{
		private static readonly List<EnvironmentConfiguration> _environments = new List<EnvironmentConfiguration>
		{
			new EnvironmentConfiguration { Name = "Default", Caption = "Default", BaseUrl = "http://127.0.0.1", AuthApiBaseUrl = "http://127.0.0.1", IsProduction = true, LaunchDarklyRelayProxyUrl = "http://127.0.0.1:8030",
				UniversalAuth = new UniversalAuthConfiguration { LoginBaseUrl = "http://127.0.0.1", AuthClientId = "talmevio", AuthClientName = "TalmeVio" } }
		};

		public string BaseUrl { get; set; }

		public string AuthApiBaseUrl { get; set; }

		/// <summary>The public API's base URL; null when the API is reached through the workspace's own base URL.</summary>
		public string ApiBaseUrl { get; set; }

		/// <summary>Where users sign in through the universal (OAuth) login, and the client it knows the product as.</summary>
		public UniversalAuthConfiguration UniversalAuth { get; set; }

		public bool IsProduction { get; set; }

		public string LaunchDarklyRelayProxyUrl { get; set; }

		public static IEnumerable<EnvironmentConfiguration> GetEnvironments()
		{
			return _environments;
		}

		/// <summary>
		/// The environment with the given name; the default one when the name is unknown.
		/// </summary>
		public static EnvironmentConfiguration GetEnvironment(string name)
		{
			return _environments.FirstOrDefault(e => e.Name == name) ?? _environments[0];
		}
	}

	/// <summary>The universal (OAuth) login of a Dorrilia environment.</summary>
	public class UniversalAuthConfiguration
	{
		public string LoginBaseUrl { get; set; }

		public string AuthClientId { get; set; }

		public string AuthClientName { get; set; }
	}
}
