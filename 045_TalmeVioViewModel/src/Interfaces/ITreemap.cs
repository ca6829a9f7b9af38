/*
 * Declares a data container and viewport control that holds a treemap controller and model, with
 * click and edit events, chart and formula refresh methods, and SetRefreshFormula.
 */
using System;
using TalmeVio.Controller;
using TalmeVio.Model;
using TalmeVio.View.DataView;

namespace TalmeVio.ViewModel.Interfaces
{
	public interface ITreemap : IDataContainer, IViewportControl
	{
		TalmeVio.Controller.TreemapController Controller { get; set; }
		TalmeVio.Model.Treemap Treemap { get; set; }

		event EventHandler TreemapClicked;
		event EventHandler TreemapEdited;

		void RefreshChartAndFormula();
		void RefreshChart();

		void SetRefreshFormula();
	}
}
