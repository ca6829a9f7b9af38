/*
 * Lists the views of a connection's cube, sorted by caption, lets the user narrow them with a text
 * filter and pick one. Setting Connection loads the list and selects its first entry. Cube is read
 * from the connection's cube properties on first access and kept. The OK command can execute only
 * while a view is selected.
 */
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data;

namespace TalmeVio.ViewModel.AdvancedMemberSelections
{
	public class CubeViewCollectionViewModel : ViewModelBase
	{
		#region Private Fields

		#region Inputs

		private Connection _connection;
		private ConnectionCubeViewModel _cube;

		#endregion

		#region Outputs

		private List<ListItemViewModelBase> _cubeViews;
		private ListItemViewModelBase _selectedCubeView;
		private bool _linkToView;
		#endregion

		#endregion

		public CubeViewCollectionViewModel(ApplicationContext ctx) : base(ctx)
		{
			((RelayCommand)OK).SetCanExecute(_ => SelectedCubeView != null);
		}

		#region Inputs

		public Connection Connection
		{
			get => _connection;
			set
			{
				_connection = value;
				// Every assignment reloads the list and resets the selection, even when the same
				// connection is assigned again.
				InitViewModel();
			}
		}

		public ConnectionCubeViewModel Cube
		{
			get
			{
				// Once built, _cube is kept, so later Connection changes do not rebuild it.
				if (_cube == null)
				{
					var cube = DataEngine.GetCubeProps(Connection);
					_cube = new ConnectionCubeViewModel(_ctx,  cube["CUBE_NAME"], cube["CUBE_CAPTION"]);
				}
				return _cube;
			}
		}

		#endregion

		#region Outputs


		public List<ListItemViewModelBase> CubeViews
		{
			get => _cubeViews;
			set
			{
				if( value == CubeViews ) return;

				_cubeViews = value;
				OnPropertyChanged("CubeViews");
				// FilteredCubeViews is derived from CubeViews, so bindings to it must be told as
				// well.
				OnPropertyChanged("FilteredCubeViews");
			}
		}

		public ListItemViewModelBase SelectedCubeView
		{
			get => _selectedCubeView;
			set
			{
				if (value == SelectedCubeView) return;

				_selectedCubeView = value;
				OnPropertyChanged("SelectedCubeView");
			}
		}

		public bool LinkToView
		{
			get { return _linkToView; }
			set
			{
				this.CompareAndUpdate(ref _linkToView, value );
			}
		}


		private string _cubeviewFilter;

		public string CubeViewFilter
		{
			get { return _cubeviewFilter; }
			set
			{
				if (value != CubeViewFilter)
				{
					_cubeviewFilter = value;
					OnPropertyChanged("CubeViewFilter");
					OnPropertyChanged("FilteredCubeViews");
				}
			}
		}

		public IEnumerable<ListItemViewModelBase> FilteredCubeViews
		{
			get
			{
				// With no filter the list itself is returned; otherwise a lazy sequence is
				// returned, matched again on each enumeration.
				if (CubeViewFilter.IsNullOrEmpty())
					return CubeViews;

				return CubeViews.Where(cub => ConnectionEditorViewModel.MatchSearch(CubeViewFilter, cub.Caption));
			}
		}

		#endregion

		private void InitViewModel()
		{
			if (_connection == null)
			{
				CubeViews = null;
				SelectedCubeView = null;
				return;
			}

			var views = DataEngine.GetViews(_connection);

			// Sorting makes the default selection the alphabetically first caption: captions
			// "Sales" and "Budget" give "Budget" selected.
			CubeViews = views.Select(v => new ListItemViewModelBase(Context, v["VIEW_NAME"], v["VIEW_CAPTION"])).OrderBy(v => v.Caption).ToList();
			SelectedCubeView = CubeViews.FirstOrDefault();
		}

		public void SetSelectedCubeView(string name)
		{
			// An unknown name sets the selection to null, which disables OK.
			SelectedCubeView = CubeViews.FirstOrDefault(cv => cv.Name == name);
		}

	}
}
