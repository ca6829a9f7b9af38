/*
 * Declares a configurer that is given a form and an optional native window handle as its owner.
 */
using System;

namespace TalmeVio.ViewModel.Forms
{
	public interface IFormConfigurer
	{
		void Configure(IForm frm, IntPtr? owner);
	}
}
