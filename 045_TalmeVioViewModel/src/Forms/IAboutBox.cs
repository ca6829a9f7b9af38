/*
 * Declares the about-box form, which receives all its display state in one SetContext call:
 * validity, eval and white-label flags, license details and paired Excel details.
 */
using System;
using System.Collections.Generic;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.ViewModel.Forms
{
	public interface IAboutBox : TalmeVio.ViewModel.Forms.IForm
	{
		void SetContext(bool IsValid, bool IsEval, bool IsWhiteLabel, string WhiteLabelType, Dictionary<string, string> licenseDetails, List<Tuple<string, string>> excelDetails);
	}
}
