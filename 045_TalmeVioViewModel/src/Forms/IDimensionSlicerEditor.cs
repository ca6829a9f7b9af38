using TalmeVio.Data;
using TalmeVio.Model;

namespace TalmeVio.ViewModel.Forms
{
	/// <summary>
	/// Edit an existing slicer through Slicer, or start one with NewSlicer.
	/// </summary>
	public interface IDimensionSlicerEditor : TalmeVio.ViewModel.Forms.IForm
	{
		DimensionSlicer Slicer { get; set; }
		void NewSlicer(Connection conn, bool allowDashboardDefaults = true);
	}

	/// <summary>
	/// The web-view (Vue) form of the slicer editor.
	/// </summary>
	public interface IVueDimensionSlicerEditor : IDimensionSlicerEditor, IVueForm
	{
	}
}
