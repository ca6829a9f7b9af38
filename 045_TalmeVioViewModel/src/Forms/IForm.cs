/*
 * Declares the base form contract: show, modal show with a nullable bool result, hide, close, and
 * a Closed event.
 */
using System;

namespace TalmeVio.ViewModel.Forms
{
	public interface IForm
	{
		event EventHandler Closed;

		void Close();

		void Hide();

		void Show();

		bool? ShowDialog();
	}
}
