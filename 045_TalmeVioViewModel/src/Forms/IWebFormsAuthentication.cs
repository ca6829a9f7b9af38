/*
 * Declares a non-form helper that checks a URL for forms authentication and clears cookies.
 */
namespace TalmeVio.ViewModel.Forms
{
	public interface IWebFormsAuthentication
	{
		string CheckForFormsAuth(string url, bool clearCookies, string requiredHeader = null);
		void ClearCookies();
	}
}
