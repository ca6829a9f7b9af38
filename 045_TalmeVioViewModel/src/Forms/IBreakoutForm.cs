using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.ViewModel.ViewModels;

namespace TalmeVio.ViewModel.Forms
{
	/// <summary>
	/// Breaks a dimension out into the destination range; result in ViewModel.
	/// </summary>
	public interface IBreakoutForm : TalmeVio.ViewModel.Forms.IForm
	{
		void Init(Range destRange, Connection conn, Dimension defaultDim);

		BreakoutViewModel ViewModel { get; }
	}
}
