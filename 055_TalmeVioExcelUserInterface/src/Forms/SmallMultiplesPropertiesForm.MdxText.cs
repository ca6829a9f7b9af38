#if !REPORTER
using DialogResult = System.Windows.Forms.DialogResult;

using TalmeVio.Excel.Model;

using TalmeVio.Model;

namespace TalmeVio.Excel.UserInterface.Forms
{
	public partial class SmallMultiplesPropertiesForm : BaseForm
	{
		private void UpdateMdxText()=>txtMDX.Text=_workbookSet.DataEngine.GetCommandText(_chart.Report);
	}
}
#endif
