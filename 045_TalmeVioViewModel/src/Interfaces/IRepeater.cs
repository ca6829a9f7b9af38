/*
 * Declares a data container that holds a Repeater and its view model, with separate refresh and
 * redraw methods.
 */
using TalmeVio.View.DataView;
using TalmeVio.ViewModel.ViewModels;
using TalmeVio.Model;

namespace TalmeVio.ViewModel.Interfaces
{
	public interface IRepeater : IDataContainer
	{
		Repeater Repeater { get; set; }
		RepeaterViewModel ViewModel { get; }

		void RefreshRepeater();
		void RedrawRepeater();
	}
}
