/*
 * Declares a service whose Wait, given a DataEngine, returns an IDisposable. By default the
 * timeout is -1 and the caption and button text are null.
 */
using System;
using TalmeVio.Data;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.ViewModel.Forms
{
	public interface IQueryCanceller
	{
		IDisposable Wait(DataEngine de, int waitTimeout = -1, string caption = null, string buttonText = null);
	}
}
