/*
 * Declares a picker that filters its items with a predicate over objects and exposes the
 * SelectedItem.
 */
using System;
using TalmeVio.ViewModel.ViewModels;

namespace TalmeVio.ViewModel.Forms;

public interface IWorkbookItemPicker : IForm
{
	void FilterItems(Func<Object, bool> includeItem);
	ListItemViewModelBase SelectedItem { get; }
}
