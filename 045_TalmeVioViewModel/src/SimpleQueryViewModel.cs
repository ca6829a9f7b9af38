/*
 * Edits an SQL query. Assigning Query makes it the editing object, builds a fresh parameter view
 * model and refreshes every binding. Every change to CommandText, including text appended from a
 * double-clicked object, extracts the parameters again. For drag and drop, the dragged data
 * carries the object's query text, and drops are refused unless a subclass allows them.
 */
using System.Windows;
using System.Windows.Input;

using TalmeVio.Core;
using TalmeVio.Data;
using TalmeVio.Data.Relational;

namespace TalmeVio.ViewModel
{
	public partial class SimpleQueryViewModel<T> : SerialisableObjectViewModelBase, ISimpleQueryViewModel
	{
		private SqlQuery _query;

		public SimpleQueryViewModel() { }
		public SimpleQueryViewModel(ApplicationContext ctx) : base(ctx)
		{
			// Only this constructor creates the double-click command.
			QueryObjectDoubleClicked = new RelayCommand(AddCommandText);
		}

		public ICommand QueryObjectDoubleClicked { get; private set; }

		public SqlQuery Query
		{
			get => _query;
			set
			{
				if (_query != value)
				{
					// The same instance becomes the base EditingObject, so base edit handling acts
					// on this query.
					EditingObject = _query = value;

					Parameters = new QueryParameterCollectionViewModel(Context, Query);

					OnPropertyChanged(null);
					UpdateTopLevelTreeItems();
				}
			}
		}

		public void AddCommandText(object vm)
		{
			// The += goes through the CommandText setter, so the parameters are re-extracted after
			// each insertion; a null text appends nothing.
			CommandText += GetObjectQueryText(vm);
		}

		public string CommandText
		{
			get => _query.CommandText;
			set
			{
				if (value != _query.CommandText)
				{
					_query.CommandText = value;
					OnPropertyChanged();

					UpdateParameters();
				}
			}
		}

		private void UpdateParameters()
		{
			// Passes both the extracted parameter list and the current text to the parameter view
			// model.
			Parameters.Update(SqlGenerator.GetParameters(CommandText, false, _query.EnclosedParameters), CommandText);
		}

		public QueryParameterCollectionViewModel Parameters { get; set; }

		public DragDropEffects GetDragEffects(object dataContext, object subContext)
		{
			if (!IsAllowableDrop(dataContext, subContext))
				return DragDropEffects.None;
			return DragDropEffects.All;
		}

		public object GetData(object dataContext, object subContext)
		{
			// subContext is cast to ViewModelBase, and text is attached only when the object
			// yields some.
			var res = GetDataObject((ViewModelBase)subContext);
			var t = GetObjectQueryText(subContext);
			if (t != null)
				res.SetText(t);
			return res;
		}

		/// <summary>
		/// Returns false by default, which makes GetDragEffects return None.
		/// </summary>
		protected virtual bool IsAllowableDrop(object dataContext, object subContext)
		{
			return false;
		}
	}
}
