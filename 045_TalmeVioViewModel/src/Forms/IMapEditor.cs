/*
 * Declares a form whose only setup input is an IMap.
 */
using TalmeVio.Model;
using TalmeVio.ViewModel.Interfaces;
using TalmeVio.ViewModel.ViewModels;

namespace TalmeVio.ViewModel.Forms
{
	public interface IMapEditor : TalmeVio.ViewModel.Forms.IForm
	{
		void SetContext(IMap map);
	}
}
