/*
 * Edits a list of dashboard categories. SetCategories supplies a synced collection, which becomes
 * both the bound list and the object being edited. Add creates a new category and selects the
 * view-model that the collection returns for it. Delete removes the selected category and is only
 * enabled while one is selected. SetCategories must run before Add, because Categories is null
 * until then.
 */
using TalmeVio.Model;
using System.Windows.Input;

namespace TalmeVio.ViewModel
{
	using Model;

	public class DashboardCategoriesEditorViewModel : SerialisableObjectViewModelBase
	{

		public override string HelpUrl
		{
			get { return "https://help.example/dashboard-sheets-b51f063a-8d92-4f64-8238-43b7db0f0ecd"; }
		}

		/// <summary>
		/// This constructor leaves the Add and Delete commands null.
		/// </summary>
		public DashboardCategoriesEditorViewModel() { }

		public DashboardCategoriesEditorViewModel(ApplicationContext ctx) : base(ctx)
		{
			Add = new RelayCommand(_ => DoAdd());
			Delete = new RelayCommand(_ => DoDelete(), _ => Category != null);
		}

		private void DoAdd()
		{
			// The collection's Add returns the wrapping view-model, which becomes the new
			// selection.
			Category = Categories.Add(new DashboardCategory());
		}

		private void DoDelete()
		{
			if (Category != null)
				 Categories.Remove(Category);
		}

		public void SetCategories(SyncedSerialisableObservableCollection<DashboardCategory, DashboardCategoryViewModel> categories)
		{
			EditingObject = Categories = categories;
		}

		public ICommand Add { get; set; }

		public ICommand Delete { get; set; }

		private DashboardCategoryViewModel _category;
		public DashboardCategoryViewModel Category
		{
			get { return _category; }
			set { if (_category != value) { _category = value; OnPropertyChanged("Category"); } }
		}

		private SyncedSerialisableObservableCollection<DashboardCategory, DashboardCategoryViewModel> _categories;
		public SyncedSerialisableObservableCollection<DashboardCategory, DashboardCategoryViewModel> Categories
		{
			get { return _categories; }
			set
			{
				if (_categories != value)
				{
					_categories = value;
					OnPropertyChanged("Categories");
				}
			}
		}

	}
}
