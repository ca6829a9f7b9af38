/*
 * Declares a floating chart control that combines viewport and chart events and is set up through
 * untyped SetObjects, with several refresh paths, cross-chart scaling, dashboard and design flags,
 * validity checks and move-and-size options.
 */
using System;
using System.Threading.Tasks;
using TalmeVio.View.DataView;

namespace TalmeVio.ViewModel.Interfaces
{
    public interface ISmallMultipleChart : IFloatingUserControl, IViewportControl, ISmallMultipleChartEvents
    {
        void SetObjects(object workbook, object worksheet, object smallmultiplechart);

        void ShowPopupMenu();

        void UpdateChart();
		void RefreshChartAndFormula();

		/// <summary>
		/// Only allowUpdate is required; allowAnimation, populateValues and useDataCache default to
		/// true, true and false.
		/// </summary>
		void RefreshChart(bool allowUpdate, bool allowAnimation = true, bool populateValues = true, bool useDataCache = false);
		void RedrawChart(EventArgs e);

		Task SetValuePerPixelAcrossCharts(double valuePerPixel, double interval);

		bool IsDashboardItem { get; set; }
		bool HideDesignItems { get; set; }

		void SheetActivated();
		
		object Chart { get; }
		object Controller { get; }

		object Book { get; }

		bool IsValid { get; }
		bool IsNewSmallMultipleChart { get; }

		bool Delete();

		event EventHandler Deleted;
        event EventHandler DataChanged;

		bool MoveAndSizeEnabled { get; set; }
		bool MoveAndSizeAll { get; set; }
    }
}
