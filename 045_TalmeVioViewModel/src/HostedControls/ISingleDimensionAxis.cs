/*
 * Declares a hosted control bound to a single axis, with axis updates, highlight on and off, and a
 * label caption.
 */
namespace TalmeVio.ViewModel.HostedControls
{
    public interface ISingleDimensionAxis : IHostedControl
    {
        void SetOlapContext(TalmeVio.Data.ReportDefinition.Axis axis);
        void UpdateAxis();

		void Highlight();
		void ClearHighlight();
		void SetLabel(string caption);
	}
}
