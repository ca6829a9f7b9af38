using System.Windows.Forms;

namespace TalmeVio.Excel.UserInterface.Controls.TaskPanes
{
	/// <summary>
	/// The WinForms grid pane of the container pane. The container keeps it hidden: the grid pane
	/// it shows is the WPF one (IGridTaskPane).
	/// </summary>
	public class GridPane : UserControl
	{
	}
}
