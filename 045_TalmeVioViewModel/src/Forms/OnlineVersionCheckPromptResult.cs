/*
 * Enumerates three prompt outcomes with the explicit numeric values 0, 1 and 2.
 */
namespace TalmeVio.ViewModel.Forms;

public enum OnlineVersionCheckPromptResult
{
	Continue = 0,
	IgnoreThisVersion = 1,
	DisableAllChecks = 2
}
