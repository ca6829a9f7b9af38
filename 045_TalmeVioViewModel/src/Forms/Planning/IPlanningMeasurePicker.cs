/*
 * Declares a form initialised with a connection, which exposes a SelectedMeasure string.
 */
namespace TalmeVio.ViewModel.Forms.Planning
{
	public interface IPlanningMeasurePicker : IForm
	{
		void Init(TalmeVio.Data.Connection conn);
		string SelectedMeasure { get; }
	}
}
