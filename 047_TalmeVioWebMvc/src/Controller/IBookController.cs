/*
 * Declares the highlighting operations a controller performs on a SmallMultipleChart: clearing
 * highlights, highlighting series or categories by index arrays, a single data point by series
 * name and index, or a named area.
 */
using TalmeVio.Model;

namespace TalmeVio.Web.Mvc.Controller
{
	public interface IBookController
	{
		void ClearHighlights(SmallMultipleChart chart);
		void HighlightSeries(SmallMultipleChart chart, int[] indexes);
		void HighlightCategories(SmallMultipleChart chart, int[] indexes);
		void HighlightDataPoint(SmallMultipleChart chart, string seriesName, int dpIndex, bool clearExisting, bool removeIfDuplicate);
		void HighlightArea(SmallMultipleChart chart, string areaName, bool toggle);
	}
}
