/*
 * Declares a form that is given a write-only exception and, separately, an override message
 * string.
 */
using System;

using TalmeVio.ViewModel.Forms;

namespace TalmeVio.ViewModel.Forms
{
	public interface IExceptionMessageBox : TalmeVio.ViewModel.Forms.IForm
	{
		Exception Exception { set; }

		void SetMessageOverride(string messageOverride);
	}
}
