using TalmeVio.Model;
using TalmeVio.Excel.Model.Shapes;

namespace TalmeVio.Excel.Model
{
	/// <summary>
	/// Represents the area a single query result should take up when output to a Spreadsheet-Compatible device.
	/// </summary>
	public class ViewportWithTrigger : TalmeVio.Model.ViewportWithTrigger
	{
		/// <summary>
		/// The base class builds its viewport through this method, so the trigger gets a
		/// spreadsheet Viewport that can hold an Excel shape.
		/// </summary>
		protected override TalmeVio.Model.Viewport NewViewport()
        {
            return new Viewport();
        }
    }
}
