/*
 * Declares a disposable object whose HideWindows returns another IDisposable.
 */
using System;

namespace TalmeVio.ViewModel.Interfaces
{
	public interface ISaveActiveWindow:IDisposable
	{
		IDisposable HideWindows();
	}
}
