using System.Collections.ObjectModel;

namespace TalmeVio.ViewModel
{
	/// <summary>
	/// The object tree of the query editor, filled by each data source's editor.
	/// </summary>
	public partial class SimpleQueryViewModel<T>
	{
		/// <summary>
		/// The text that an item of the tree adds to the query; null for an item that adds none.
		/// </summary>
		protected virtual string GetObjectQueryText(object vm)
		{
			return null;
		}

		/// <summary>
		/// Reloads the top level of the tree for the current query.
		/// </summary>
		protected virtual void UpdateTopLevelTreeItems()
		{
		}

		/// <summary>
		/// The top level of the tree.
		/// </summary>
		public virtual ObservableCollection<T> TreeItems => null;
	}
}
