/*
 * Runs a member search on one hierarchy and shows the hits in a grid whose columns are built at
 * run time. SetContext stores the connection, the hierarchy, the optional search-below members and
 * the optional slicer, and passes the connection and hierarchy to the owned criteria view model.
 * The Search command calls DoSearch. DoSearch works out which extra properties to fetch, builds
 * the parameters from the criteria, calls the data engine, and rebuilds ResultColumns and Results
 * together. SelectedMembers then returns the chosen unique names: the highlighted row in
 * single-member mode, or else every checked row.
 */
using TalmeVio.Data;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.Resources;
using TalmeVio.View.DimensionSlice;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.ViewModel.ViewModels.ReportDefinition
{
    public class MemberSearchViewModel : ViewModelBase
    {
        /// <summary>
        /// Used by every dynamic column to pull one key out of a row's Values dictionary.
        /// </summary>
        readonly IValueConverter _dictionaryConvertor;
        TalmeVio.Data.Connection _connection;
        TalmeVio.Data.ReportDefinition.Dimension _hierarchy;
        /// <summary>
        /// Member unique names copied into each search's SearchBelow list when set.
        /// </summary>
        List<string> _searchBelow;
        /// <summary>
        /// When set, a DimensionSliceBuilder adds its settings to each search's parameters.
        /// </summary>
        DimensionSlicer _slicer;

        public override string HelpUrl => "https://docs.example/member-search";
        
        public MemberSearchCriteriaViewModel SearchCriteria { get; } = new MemberSearchCriteriaViewModel();

        /// <summary>
        /// In single-member mode there is no checkbox column, and SelectedMembers prefers
        /// HighlightedItem.
        /// </summary>
        public bool SingleMembersOnly { get; set; }

        public ObservableCollection<GridViewColumn> ResultColumns { get; } = new ObservableCollection<GridViewColumn>();

        public ObservableCollection<SearchResultViewModel> Results { get; } = new ObservableCollection<SearchResultViewModel>();
        public ICommand Search { get; }
        public ICommand ToggleSelectAll { get; }

        /// <summary>
        /// The commands wrap private methods. SetContext must still be called before Search runs,
        /// because DoSearch reads the hierarchy.
        /// </summary>
        public MemberSearchViewModel(IValueConverter dictionaryConvertor)
        {
            _dictionaryConvertor = dictionaryConvertor;
            Search = new RelayCommand(_ => DoSearch());
            ToggleSelectAll = new RelayCommand(_ => OnToggleSelectAll());
        }

        public void SetContext(TalmeVio.Data.Connection connection, TalmeVio.Data.ReportDefinition.Dimension hierarchy, List<string> searchBelow = null, DimensionSlicer slicer=null)
        {
            _connection = connection;
            _hierarchy = hierarchy;
            _searchBelow = searchBelow;
            _slicer = slicer;
            // No Search object is passed, so the criteria act as a fresh search rather than an
            // edit of a saved one.
            SearchCriteria.SetContext(_connection, _hierarchy);
        }

        public bool SelectAll { get; set; }

        /// <summary>
        /// The header checkbox binding writes SelectAll before this command runs, so each row takes
        /// that new value.
        /// </summary>
        void OnToggleSelectAll()
        {
            foreach (var result in Results)
            {
                result.IsSelected = SelectAll;
            }
        }

        public SearchResultViewModel HighlightedItem { get; set; }

        /// <summary>
        /// Whether the selected search property needs its own result column
        /// </summary>
        private bool AddColumnForSearchProperty()
        {
            // Caption is left out because the fixed member column already shows it.
            if (SearchCriteria.SelectedMemberProperty == null)
            {
                return false;
            }
            else if (SearchCriteria.SelectedMemberProperty.Name == "MEMBER_CAPTION")
            {
                return false;
            }

            return true;
        }

        void DoSearch()
        {
            // Extra properties to fetch for each hit; they supply the grid columns beyond the
            // caption.
            var metaData = new List<MemberProperty>();

            string levelUniqueName = null;
            string ownerHierarchy = null;

            // A selected level fetches every property of that level. For a parent-child hierarchy
            // without a level limit, the top level's properties are fetched with the hierarchy as
            // owner. In that case only the fetched columns change: the level passed in the
            // parameters stays null unless LimitByLevel is set.
            if (SearchCriteria.LimitByLevel)
            {
                levelUniqueName = SearchCriteria.LevelPicker.SelectedLevel?.UniqueName;
            }
            else if (_hierarchy.IsParentChild)
            {
                ownerHierarchy = _hierarchy.UniqueName;
                levelUniqueName = DataEngine.GetHierLevels(_connection, _hierarchy.UniqueName).First()["LEVEL_UNIQUE_NAME"];
            }

            if (!String.IsNullOrEmpty(levelUniqueName))
            {
                var levelProps = DataEngine.GetMemberPropertiesByLevel(_connection, levelUniqueName);

                foreach (var levelProp in levelProps)
                {
                    // The owner is the hierarchy for parent-child, otherwise each property's own
                    // level.
                    metaData.Add(new MemberProperty(ownerHierarchy ?? levelProp["LEVEL_UNIQUE_NAME"], levelProp["PROPERTY_NAME"]));
                }
            }
            else
            {
                // Without a level, only the search property and LEVEL_UNIQUE_NAME are fetched,
                // without duplicates. Searching MEMBER_KEY fetches MEMBER_KEY and
                // LEVEL_UNIQUE_NAME; searching LEVEL_UNIQUE_NAME fetches it once.
                if (AddColumnForSearchProperty())
                {
                    metaData.Add(new MemberProperty((string)null, SearchCriteria.SelectedMemberProperty.Name));
                }

                if (SearchCriteria.SelectedMemberProperty?.Name != "LEVEL_UNIQUE_NAME")
                {
                    metaData.Add(new MemberProperty((string)null, "LEVEL_UNIQUE_NAME"));
                }
            }

            try
            {
                // Any exception from here on, including one thrown while building columns, is
                // shown in a message box instead of propagating.
                MemberSearchParameters p = new MemberSearchParameters(
                    SearchCriteria.SelectedMemberProperty.Name,
	                SearchCriteria.SearchText,
                    SearchCriteria.SelectedSearchType.Value,
                    SearchCriteria.SelectedCaseSensitivity.Value,
                    level: SearchCriteria.LimitByLevel ? SearchCriteria.LevelPicker.SelectedLevel?.UniqueName : null);

                if (_searchBelow != null)
                {
                    p.SearchBelow.AddRange(_searchBelow);
                }

                if (_slicer != null)
                {
                    new DimensionSliceBuilder(_slicer, DataEngine, Workbook).ConfigureSearch(p);
                }

                var results = DataEngine.SearchMembers(_connection, _hierarchy.UniqueName, p, metaData.ToArray());

                // Old columns and rows are cleared only after the search returns, so a search that
                // throws leaves the previous results in place.
                ResultColumns.Clear();
                Results.Clear();

                // Empty results leave the grid empty; GetResultColumns reads the first row and
                // needs at least one.
                if (results.Any())
                {
                    ResultColumns.AddRange(GetResultColumns(results));
                    Results.AddRange(GetResultItems(results));
                }               
            }
            catch (Exception ex)
            {
                ex.MessageBox();
            }
        }

        GridViewColumnHeader GetCheckboxColumnHeader()
        {
            if (!SingleMembersOnly)
            {
                // Each call parses a new header, because a WPF element can have only one parent
                // and each new column needs its own.
                return (GridViewColumnHeader)XamlReader.Parse(@"<GridViewColumnHeader xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation"" xmlns:conv=""clr-namespace:TalmeVio.Excel.UserInterface.Wpf.Convertors"">
                    <CheckBox IsChecked=""{Binding SelectAll}"" Command=""{Binding ToggleSelectAll}"" />
                </GridViewColumnHeader>");
            }

            return null;
        }

        DataTemplate GetCheckboxColumnTemplate()
        {
            // The row checkbox binds to SearchResultViewModel.IsSelected.
            return  (DataTemplate)XamlReader.Parse(@"<DataTemplate xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation"" DataType=""GridViewColumn"">
                    <CheckBox IsChecked=""{Binding IsSelected}"" Margin=""0,0,0,0"" VerticalAlignment=""Center"" HorizontalAlignment=""Center"" />
                </DataTemplate>");
        }

        /// <summary>
        /// Columns in order: the checkbox (multi-select only), the member caption, the search
        /// property unless it is the caption, then each other key of the first row. For example,
        /// with keys MEMBER_CAPTION, MEMBER_UNIQUE_NAME and MEMBER_KEY and a search on MEMBER_KEY,
        /// this yields the checkbox, member, MEMBER_KEY and MEMBER_UNIQUE_NAME columns.
        /// </summary>
        IEnumerable<GridViewColumn> GetResultColumns(List<Dictionary<string, string>> results)
        {
            if (!SingleMembersOnly)
            {
                yield return new GridViewColumn
                {
                    Width = 30,
                    CellTemplate = GetCheckboxColumnTemplate(),
                    Header = GetCheckboxColumnHeader()
                };
            }

            yield return new GridViewColumn
                         {
                             Header = TextResources.GetString("memSetMember"),
                             DisplayMemberBinding = new Binding(nameof(SearchResultViewModel.Caption))
                         };

            if (AddColumnForSearchProperty())
            {
                yield return GetDynamicColumn(SearchCriteria.SelectedMemberProperty.Name);
            }

            // Keys are read from the first row only, so every row is expected to share them.
            // Caption and the search property are skipped because they already have columns.
            foreach (var key in results.First().Select(pair => pair.Key))
            {
                if (key == "MEMBER_CAPTION" || key == SearchCriteria.SelectedMemberProperty.Name)
                    continue;

                yield return GetDynamicColumn(key);
            }
        }

        IEnumerable<SearchResultViewModel> GetResultItems(List<Dictionary<string, string>> results)
        {
            return results.Select(result => new SearchResultViewModel(result));
        }

        /// <summary>
        /// The header is the raw property name; the converter receives that name as its parameter
        /// to pick the key from the row's Values.
        /// </summary>
        GridViewColumn GetDynamicColumn(string memberPropertyName)
        {
            return new GridViewColumn
                   {
                       Header = memberPropertyName,
                       DisplayMemberBinding = new Binding(nameof(SearchResultViewModel.Values))
                                              {
                                                  Converter = _dictionaryConvertor,
                                                  ConverterParameter = memberPropertyName
                                              }
                   };
        }

        /// <summary>
        /// The query runs lazily, so it reflects IsSelected at the time it is enumerated. In
        /// single-member mode with nothing highlighted, it falls back to the checked rows.
        /// </summary>
        public IEnumerable<string> SelectedMembers
        {
            get
            {
                if (SingleMembersOnly && HighlightedItem != null)
                {
                    return new[] { HighlightedItem.UniqueName };
                }

                return Results.Where(r => r.IsSelected).Select(r => r.UniqueName);
            }
        }

        public class SearchResultViewModel : ViewModelBase
        {
            bool _isSelected;

            /// <summary>
            /// Each row dictionary must contain MEMBER_CAPTION and MEMBER_UNIQUE_NAME, or the
            /// constructor throws KeyNotFoundException. The whole dictionary is kept for the
            /// dynamic columns.
            /// </summary>
            public SearchResultViewModel(Dictionary<string, string> metadataDictionary)
            {
                Values = metadataDictionary;
                Caption = metadataDictionary["MEMBER_CAPTION"];
                UniqueName = metadataDictionary["MEMBER_UNIQUE_NAME"];
            }

            public Dictionary<string, string> Values { get; }

            public string Caption { get; }

            public string UniqueName { get; }

            public bool IsSelected
            {
                get => _isSelected;
				set
                {
					if (_isSelected != value)
					{
                        _isSelected = value;
                        OnPropertyChanged(nameof(IsSelected));
                    }
                }
            }
        }
    }
}
