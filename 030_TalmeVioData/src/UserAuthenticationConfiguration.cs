/*
 * Records whether user name and password sign-in is supported and lists the SSO endpoints, both
 * fixed at construction. A null endpoint sequence becomes an empty list, and the input is copied
 * into a read-only list, so later changes to the caller's sequence do not affect it.
 */
using System.Collections.Generic;
using System.Linq;

namespace TalmeVio.Data
{
	public class UserAuthenticationConfiguration
	{
		public class SsoEndpoint
		{
			public SsoEndpoint(string name, string url)
			{
				this.Name = name;
				this.Url = url;
			}

			public string Name { get; private set; }
			public string Url { get; private set; }
		}

		public UserAuthenticationConfiguration(bool supportsUnPwd, IEnumerable<SsoEndpoint> ssoEndpoints)
		{
			SupportsUserNamePassword = supportsUnPwd;

			SsoEndpoints = (ssoEndpoints ?? Enumerable.Empty<SsoEndpoint>()).ToList().AsReadOnly();
		}

		public bool SupportsUserNamePassword
		{
			get;
			private set;
		}

		public IReadOnlyList<SsoEndpoint> SsoEndpoints
		{
			get;
			private set;
		}
	}
}
