using TalmeVio.Identity;

namespace TalmeVio.Data.AnalysisServices.Settings
{
	/// <summary>
	/// Lordanor accessor settings, shared by the Lordanor and Lordanor storage connection types:
	/// who signs users in, and the impersonator a web host supplies (null elsewhere).
	/// </summary>
	public class LordanorSettings
	{
		public IdentityProviders IdP { get; set; }

		public LordanorImpersonation Impersonator { get; set; }
	}
}
