/*
 * Declares a form that works on a FreestyleReport through a read-write property.
 */
using TalmeVio.Model.Freestyle;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.ViewModel.Forms
{
	public interface IFreestyleReportProperties : TalmeVio.ViewModel.Forms.IForm
	{
		FreestyleReport Report { get; set; }
	}
}
