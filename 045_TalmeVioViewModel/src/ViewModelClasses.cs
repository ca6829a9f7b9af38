/*
 * Declares small view-model contracts: an awaitable command, a member with a unique name, a
 * multiselect tree's selected items, a simple SQL query model with drag-and-drop hooks, and a
 * table-or-view flag.
 */
using TalmeVio.Extensions;
using System.Windows.Input;

using System.Windows;
using TalmeVio.Model;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using TalmeVio.Model.DataModel;


namespace TalmeVio.ViewModel
{
	public interface IAsyncCommand : ICommand
	{
		/// <summary>
		/// Lets callers await the command, since ICommand.Execute itself returns void.
		/// </summary>
		Task ExecuteAsync(object parameter);
	}

	/// <summary>
	/// Internal, so only this assembly can implement or refer to it.
	/// </summary>
	internal interface IMember
	{
		string UniqueName { get; }
	}

	public interface IMultiselectTreeViewViewModel
	{
		ObservableCollection<ListItemWithChildrenViewModelBase> SelectedItems { get; }
	}

	public interface ISimpleQueryViewModel
	{
		string CommandText { get; set; }
		QueryParameterCollectionViewModel Parameters { get; set; }
		TalmeVio.Data.Relational.SqlQuery Query { get; set; }
		ICommand QueryObjectDoubleClicked { get; }

		void AddCommandText(object vm);
		object GetData(object dataContext, object subContext);
		/// <summary>
		/// Returns the WPF DragDropEffects allowed for a data context and sub-context, alongside
		/// GetData, which supplies the dragged data.
		/// </summary>
		DragDropEffects GetDragEffects(object dataContext, object subContext);
	}

	public interface ITableViewModel
	{
		bool IsView { get; }
	}
}
