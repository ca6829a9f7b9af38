using TalmeVio.Excel.Model;

namespace TalmeVio.Excel.UserInterface
{
	/// <summary>
	/// An ExcelAwareDataGridView that also prompts controls to be context aware
	/// </summary>
	public class ConnectionAwareDataGridView : ExcelAwareDataGridView
	{
		public TalmeVio.Data.Connection Connection { get; private set; }

		public bool AllowRangeSelector { get; set; }

		public void Initialise (WorkbookSet workbookSet, TalmeVio.Data.Connection oConn, bool blnAllowRangeSelector)
		{
			// The base grid is initialised before Connection is set. Level and member editors read
			// Connection when an edit starts.
			Initialise(workbookSet);
			Connection = oConn;

			AllowRangeSelector = blnAllowRangeSelector;
		}
	}
}
