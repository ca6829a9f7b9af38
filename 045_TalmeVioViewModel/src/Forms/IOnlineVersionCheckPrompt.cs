/*
 * Declares a prompt that is initialised with the installed and latest Version values and returns
 * an OnlineVersionCheckPromptResult.
 */
using System;

using TalmeVio.Model;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.ViewModel.Forms
{
	public interface IOnlineVersionCheckPrompt : TalmeVio.ViewModel.Forms.IForm
	{
		void Initialise(Version installedVersion, Version latestVersion);

		OnlineVersionCheckPromptResult Result { get; }
	}
}
