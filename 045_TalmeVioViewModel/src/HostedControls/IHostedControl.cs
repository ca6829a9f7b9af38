/*
 * Declares the hosted-control base: an IsHosted flag and a DataChanged event that carries an
 * object array.
 */
using System;

namespace TalmeVio.ViewModel.HostedControls
{
	public interface IHostedControl
	{
		bool IsHosted { get; set; }

		event EventHandler<EventArgs<object[]>> DataChanged;
	}
}
