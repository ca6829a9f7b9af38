/*
 * Declares a data container for a DimensionSlicer with refresh, change notifications, member
 * setup, enabled handling and button sizing through ButtonSizeChanged and SetButtonSize, and which
 * exposes its view model.
 */
using System;
using TalmeVio.Model;
using TalmeVio.View.DataView;
using TalmeVio.ViewModel.ViewModels;

namespace TalmeVio.ViewModel.Interfaces
{
	public interface IDimensionSlicer : IDataContainer
	{
		DimensionSlicer Slicer { get; set; }

		void RefreshSlicer();
		void RefreshSlicerWithInitialSelection(bool updateFormats = false);

		void SlicerTypeChanged();
		void SlicerChanged();
		void ShowNonEmptyWarning();
		void SetupSelectedMembers(bool triggerSelection);

		void EnabledChanged();

		/// <summary>
		/// This overload adds a noPrompt flag alongside the parameterless Delete that is inherited
		/// from IDataContainer.
		/// </summary>
		bool Delete(bool noPrompt);

		event EventHandler<EventArgs<System.Drawing.Size>> ButtonSizeChanged;
		DimensionSlicerViewModel ViewModel { get; }

		void SetButtonSize(System.Drawing.Size data);
	}
}
