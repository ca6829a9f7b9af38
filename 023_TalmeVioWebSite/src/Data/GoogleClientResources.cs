namespace TalmeVio.Web.Site.Data
{
	/// <summary>
	/// The Google OAuth client secrets that Authentication loads. The product's own client secrets are not in
	/// the first commit, so this is empty: loading fails and Authentication throws, as its comment says.
	/// </summary>
	internal static class Resources
	{
		public static byte[] GoogleClientSecrets => new byte[0];
	}

	/// <summary>
	/// Scopes the Google sign-in asks for: read-only Analytics and Sheets, the two Google sources the site reads.
	/// </summary>
	internal static class Common
	{
		public static readonly string[] Scopes =
		{
			"https://www.googleapis.com/auth/analytics.readonly",
			"https://www.googleapis.com/auth/spreadsheets.readonly"
		};
	}
}
