/*
 * Declares a form that returns its imported items as a list of view models.
 */
using System.Collections.Generic;
using TalmeVio.ViewModel.ViewModels;

namespace TalmeVio.ViewModel.Forms
{
	public interface IPanoramaImport : TalmeVio.ViewModel.Forms.IForm
	{
		List<ViewModelBase> ImportedItems { get; }

	}
}
