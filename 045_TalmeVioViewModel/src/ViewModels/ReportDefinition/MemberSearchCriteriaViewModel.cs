/*
 * Holds the editable criteria for a member search on one hierarchy: the text, the member property
 * to match, the match type, the case sensitivity and an optional level limit. SetContext must run
 * first. It stores the connection and hierarchy, builds each dropdown from what the provider
 * reports it supports, and then either loads values from a saved Search object or falls back to
 * defaults. RefreshMemberProperties rebuilds the property list, and the branch it takes depends on
 * whether a Search is being edited, on LimitByLevel and on the hierarchy type. AcceptEdit writes
 * the chosen values back into the Search before the base class completes the edit.
 */
using TalmeVio.Model;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Autofac;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Resources;

namespace TalmeVio.ViewModel.ViewModels.ReportDefinition
{
    /// <summary>
    /// When EditingObject is a Search, this edits that saved object; otherwise it only collects
    /// criteria that a caller reads for an immediate search.
    /// </summary>
    public class MemberSearchCriteriaViewModel : SerialisableObjectViewModelBase
    {
        private TalmeVio.Data.Connection _connection;
        /// <summary>
        /// The hierarchy whose UniqueName scopes every property and level lookup made here.
        /// </summary>
        private TalmeVio.Data.ReportDefinition.Dimension _hierarchy;
        private string _searchText;
        private bool _showAdvanced;
        private bool _limitByLevel;
        private List<EnumViewModelHelper.EnumDropDownItemViewModel<SearchStringTypes>> _searchTypes;
        private EnumViewModelHelper.EnumDropDownItemViewModel<SearchStringTypes> _selectedSearchType;
        private LevelPickerViewModel _levelPicker;
        private MemberPropertyDropdownViewModel _selectedMemberProperty;
        private List<EnumViewModelHelper.EnumDropDownItemViewModel<CaseSensitivities>> _caseSensitivityTypes;
        private EnumViewModelHelper.EnumDropDownItemViewModel<CaseSensitivities> _selectedCaseSensitivity;
        /// <summary>
        /// Editor for the text of a saved Search, assigned only when SetContext receives a Search
        /// object.
        /// </summary>
        private StringRangeViewModel _searchTextRange;

        public void SetContext(TalmeVio.Data.Connection connection, TalmeVio.Data.ReportDefinition.Dimension hierarchy, TalmeVio.Data.ReportDefinition.Search searchObject = null)
        {
            _connection = connection;
            _hierarchy = hierarchy;
            // EditingObject must be set before RefreshMemberProperties below, because
            // ForSelectionObject reads it to choose the hierarchy-wide property branch.
            EditingObject = searchObject;
            // Search types are rebuilt from the provider's capabilities, and StartsWith becomes
            // the default because it is always in the list.
            SearchTypes = EnumViewModelHelper.CreateEnumCollectionSubset(GetAvailableSearchTypes(connection));
            SelectedSearchType = EnumViewModelHelper.SetSelectedItem(SearchTypes, SearchStringTypes.StartsWith);
            // The refresh replaces every dropdown item with a new instance, so the previous choice
            // is remembered and matched again by Name rather than by reference.
            var oldSelectedMemberProperty = SelectedMemberProperty;
            RefreshMemberProperties();
            if (oldSelectedMemberProperty != null)
            {
                SelectedMemberProperty = MemberProperties.FirstOrDefault(mp => mp.Name == oldSelectedMemberProperty.Name);
            }
            // With no previous choice, or one whose name has gone, the first item is used. That
            // item is always the stock MEMBER_CAPTION entry, so the selection is not null after
            // this.
            SelectedMemberProperty ??= MemberProperties.FirstOrDefault();

            LevelPicker = new LevelPickerViewModel(connection, _hierarchy.UniqueName);

            // Case sensitivity options follow provider support: Insensitive needs LCase, Sensitive
            // needs StrComp, and Database is always added last. For example, a provider that
            // supports only LCase offers Insensitive and Database.
            var csTypes = new List<CaseSensitivities>();
            if (Context.DataEngine.GetProviderSupportsProp(_connection, "LCase"))
            {
                csTypes.Add(CaseSensitivities.Insensitive);
            }
            if (Context.DataEngine.GetProviderSupportsProp(_connection, "StrComp"))
            {
                csTypes.Add(CaseSensitivities.Sensitive);
            }
            csTypes.Add(CaseSensitivities.Database);

            CaseSensitivityTypes = EnumViewModelHelper.CreateEnumCollectionSubset(csTypes);

            // When a saved Search is being edited, its stored values override the defaults above,
            // and the advanced section is opened so they can be seen.
            if (Search != null)
            {
                SearchTextRange = new StringRangeViewModel(Context, Search.Text);
                // A stored property that the provider no longer lists falls back to the first
                // entry, Caption.
                SelectedMemberProperty = MemberProperties.FirstOrDefault(mp => mp.Name == Search.Property) ?? MemberProperties.FirstOrDefault();
                SelectedCaseSensitivity = EnumViewModelHelper.SetSelectedItem(CaseSensitivityTypes, Search.CaseSensitivity);
                // If the stored search type is not among those offered for this connection,
                // StartsWith is selected instead.
                SelectedSearchType = EnumViewModelHelper.SetSelectedItem(SearchTypes, Search.SearchStringType) ?? EnumViewModelHelper.SetSelectedItem(SearchTypes, SearchStringTypes.StartsWith);
                ShowAdvanced = true;
            }
            else
            {
                // A new search starts from the case sensitivity held in Settings.
                SelectedCaseSensitivity = EnumViewModelHelper.SetSelectedItem(CaseSensitivityTypes, Settings.CaseSensitivity);
                ShowAdvanced = false;
            }
            // If the chosen case sensitivity is not in the list built for this provider, Database
            // is selected; it is always present.
            if (SelectedCaseSensitivity == null)
            {
                SelectedCaseSensitivity = EnumViewModelHelper.SetSelectedItem(CaseSensitivityTypes, CaseSensitivities.Database);
            }
            // ForSelectionObject is derived from EditingObject and has no setter, so its change is
            // announced here.
            OnPropertyChanged("ForSelectionObject");
        }

        /// <summary>
        /// EditingObject cast to a Search; it is null when SetContext received no Search object.
        /// </summary>
        private TalmeVio.Data.ReportDefinition.Search Search => (TalmeVio.Data.ReportDefinition.Search)EditingObject;

        public override void AcceptEdit()
        {
            // Only a saved Search receives the edited values; without one, nothing is written and
            // the criteria stay in this view model.
            if (Search != null)
            {
                // The stored text comes from SearchTextRange, the editor created for saved
                // searches, not from SearchText.
                Search.Text = SearchTextRange.GetVariable();
                Search.Property = SelectedMemberProperty?.Name;
                Search.CaseSensitivity = SelectedCaseSensitivity.Value;
                Search.SearchStringType = SelectedSearchType.Value;
            }

            base.AcceptEdit();
        }

        /// <summary>
        /// True while a saved Search is being edited; it also makes the member property list
        /// hierarchy-wide.
        /// </summary>
        public bool ForSelectionObject => Search != null;

        /// <summary>
        /// Plain search text used for an immediate search; a saved Search takes its text from
        /// SearchTextRange instead.
        /// </summary>
        public string SearchText
        {
            get => _searchText;
            set
            {
                if (_searchText != value)
                {
                    _searchText = value;
                    OnPropertyChanged(nameof(SearchText));
                }
            }
        }

        public StringRangeViewModel SearchTextRange
        {
            get => _searchTextRange;
            set
            {
                if (ReferenceEquals(_searchTextRange, value)) return;
                _searchTextRange = value;
                OnPropertyChanged(nameof(SearchTextRange));
            }
        }

        public List<EnumViewModelHelper.EnumDropDownItemViewModel<SearchStringTypes>> SearchTypes
        {
            get => _searchTypes;
            set
            {
                if (ReferenceEquals(_searchTypes, value)) return;
                _searchTypes = value;
                OnPropertyChanged(nameof(SearchTypes));
            }
        }

        public EnumViewModelHelper.EnumDropDownItemViewModel<SearchStringTypes> SelectedSearchType
        {
            get => _selectedSearchType;
            set
            {
                if (ReferenceEquals(_selectedSearchType, value)) return;
                _selectedSearchType = value;
                OnPropertyChanged(nameof(SelectedSearchType));
            }
        }

        /// <summary>
        /// Always yields the four positive match types. The four negated types are added only when
        /// a connection is given and the provider supports Not. The yield order sets the dropdown
        /// order.
        /// </summary>
        IEnumerable<Tuple<SearchStringTypes, string>> GetAvailableSearchTypes(TalmeVio.Data.Connection connection)
        {
            yield return new Tuple<SearchStringTypes, string>(SearchStringTypes.StartsWith, TalmeVio.Resources.TextResources.GetString("searchStartsWith"));
            yield return new Tuple<SearchStringTypes, string>(SearchStringTypes.Exact, TalmeVio.Resources.TextResources.GetString("searchExactMatch"));
            yield return new Tuple<SearchStringTypes, string>(SearchStringTypes.Contains, TalmeVio.Resources.TextResources.GetString("searchContains"));
            yield return new Tuple<SearchStringTypes, string>(SearchStringTypes.EndsWith, TalmeVio.Resources.TextResources.GetString("searchEndsWith"));

            if (connection != null && DataEngine.GetProviderSupportsProp(connection, "Not"))
            {
                yield return new Tuple<SearchStringTypes, string>(SearchStringTypes.NotStartsWith, TalmeVio.Resources.TextResources.GetString("searchNotStartsWith"));
                yield return new Tuple<SearchStringTypes, string>(SearchStringTypes.NotExact, TalmeVio.Resources.TextResources.GetString("searchNotExactMatch"));
                yield return new Tuple<SearchStringTypes, string>(SearchStringTypes.NotContains, TalmeVio.Resources.TextResources.GetString("searchNotContains"));
                yield return new Tuple<SearchStringTypes, string>(SearchStringTypes.NotEndsWith, TalmeVio.Resources.TextResources.GetString("searchNotEndsWith"));
            }
        }

        public bool ShowAdvanced
        {
            get => _showAdvanced;
            set
            {
                if (_showAdvanced != value)
                {
                    _showAdvanced = value;
                    OnPropertyChanged(nameof(ShowAdvanced));
                    // ToggleAdvancedCaption is derived from this flag, so its change is raised as
                    // well to keep the toggle text in step.
                    OnPropertyChanged(nameof(ToggleAdvancedCaption));
                }
            }
        }

        public string ToggleAdvancedCaption => TalmeVio.Resources.TextResources.GetString(ShowAdvanced ? "mcHideAdvanced" : "mcShowAdvanced");

        /// <summary>
        /// Read both by the property refresh and by the search. Setting it does not rebuild
        /// MemberProperties, so RefreshMemberProperties must be called for the list to reflect it.
        /// </summary>
        public bool LimitByLevel
        {
            get => _limitByLevel;
            set
            {
                if (_limitByLevel != value)
                {
                    _limitByLevel = value;
                    OnPropertyChanged(nameof(LimitByLevel));
                }
            }
        }

        public LevelPickerViewModel LevelPicker
        {
            get => _levelPicker;

            set
            {
                if (ReferenceEquals(_levelPicker, value)) return;
                _levelPicker = value;
                OnPropertyChanged(nameof(LevelPicker));
            }
        }

        /// <summary>
        /// The collection instance is kept and only its items are replaced, so bindings to
        /// MemberProperties stay attached.
        /// </summary>
        public void RefreshMemberProperties()
        {
            MemberProperties.Clear();
            MemberProperties.AddRange(GetAvailableMemberProperties());
        }

        /// <summary>
        /// Stock entries come first, then the provider's properties sorted by caption.
        /// MEMBER_CAPTION is always the first item; the other four stock identifiers are offered
        /// only when the provider supports MEMCAPPROP.
        /// </summary>
        IEnumerable<MemberPropertyDropdownViewModel> GetAvailableMemberProperties()
        {
            var stockProperties = new List<MemberPropertyDropdownViewModel>();
            stockProperties.Add(new MemberPropertyDropdownViewModel("MEMBER_CAPTION", TalmeVio.Resources.TextResources.GetString("Caption")));

            if (DataEngine.GetProviderSupportsProp(_connection, "MEMCAPPROP"))
            {
                stockProperties.Add(new MemberPropertyDropdownViewModel("MEMBER_UNIQUE_NAME", TalmeVio.Resources.TextResources.GetString("UniqueName")));
                stockProperties.Add(new MemberPropertyDropdownViewModel("MEMBER_KEY", TalmeVio.Resources.TextResources.GetString("MemberKey")));
                stockProperties.Add(new MemberPropertyDropdownViewModel("MEMBER_NAME", TalmeVio.Resources.TextResources.GetString("MemberName")));
                stockProperties.Add(new MemberPropertyDropdownViewModel("PARENT_UNIQUE_NAME", TalmeVio.Resources.TextResources.GetString("ParentUniqueName")));
            }

            List<Dictionary<string, string>> properties;
            // Branch order matters. A saved Search always lists hierarchy-wide properties, even
            // when LimitByLevel is set. Otherwise a selected level narrows the list to that level.
            if (ForSelectionObject)
            {
                properties = DataEngine.GetMemberPropertiesByHierarchy(_connection, _hierarchy.UniqueName);
            }
            else if (LimitByLevel && LevelPicker.SelectedLevel != null)
            {
                properties = DataEngine.GetMemberPropertiesByLevel(_connection, LevelPicker.SelectedLevel.UniqueName);
            }
            else
            {
                // If a PC hierarchy has been selected, only load the properties for the Top level
                // otherwise we'll be pulling every property of every level in the hierarchy.
                // The user is unlikely to want to move off Top for a PC hierarchy anyway.
                if (_hierarchy.IsParentChild)
                {
                    // First throws if the hierarchy reports no levels.
                    var topLevel = DataEngine.GetHierLevels(_connection, _hierarchy.UniqueName).First();
                    var uniqueName = topLevel["LEVEL_UNIQUE_NAME"];

                    properties = DataEngine.GetMemberPropertiesByLevel(_connection, uniqueName);
                }
                else
                {
                    properties = DataEngine.GetMemberPropertiesByHierarchyForAllLevels(_connection, _hierarchy.UniqueName);
                }
            }

            // The sorted provider properties are appended after the stock entries.
            stockProperties.AddRange(OrderMemberProperties(properties));

            return stockProperties;
        }

        /// <summary>
        /// Sorts by caption using a culture-aware, case-insensitive comparison, so the captions
        /// Zone, apple and Beta come out as apple, Beta, Zone. Every dictionary needs
        /// PROPERTY_CAPTION and PROPERTY_NAME keys. The query is lazy and runs when AddRange reads
        /// it.
        /// </summary>
        IEnumerable<MemberPropertyDropdownViewModel> OrderMemberProperties(List<Dictionary<string, string>> properties)
        {
            return properties.OrderBy(prop => prop["PROPERTY_CAPTION"], StringComparer.CurrentCultureIgnoreCase).Select(prop =>
                    new MemberPropertyDropdownViewModel(prop["PROPERTY_NAME"], prop["PROPERTY_CAPTION"]));
        }

        /// <summary>
        /// Its Name is the property the search matches on, and the value stored in a saved Search.
        /// </summary>
        public MemberPropertyDropdownViewModel SelectedMemberProperty
        {
            get => _selectedMemberProperty;
            set
            {
                if (ReferenceEquals(_selectedMemberProperty, value)) return;
                _selectedMemberProperty = value;

                OnPropertyChanged(nameof(SelectedMemberProperty));
            }
        }

        public List<EnumViewModelHelper.EnumDropDownItemViewModel<CaseSensitivities>> CaseSensitivityTypes
        {
            get => _caseSensitivityTypes;
            set
            {
                if (ReferenceEquals(_caseSensitivityTypes, value)) return;
                _caseSensitivityTypes = value;
                OnPropertyChanged(nameof(CaseSensitivityTypes));
            }
        }

        public EnumViewModelHelper.EnumDropDownItemViewModel<CaseSensitivities> SelectedCaseSensitivity
        {
            get => _selectedCaseSensitivity;
            set
            {
                if (ReferenceEquals(_selectedCaseSensitivity, value)) return;
                _selectedCaseSensitivity = value;
                OnPropertyChanged(nameof(SelectedCaseSensitivity));
            }
        }

        /// <summary>
        /// Filled only through RefreshMemberProperties; the getter-only instance never changes.
        /// </summary>
        public ObservableCollection<MemberPropertyDropdownViewModel> MemberProperties { get; } = new ObservableCollection<MemberPropertyDropdownViewModel>();

        /// <summary>
        /// One dropdown entry: Name is the provider identifier used in searches, and Caption is the
        /// text shown.
        /// </summary>
        public class MemberPropertyDropdownViewModel
        {
            public MemberPropertyDropdownViewModel(string name, string caption)
            {
                Name = name;
                Caption = caption;
            }

            public string Name { get; }
            public string Caption { get; }
        }
    }
}
