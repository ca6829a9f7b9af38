/*
 * Backs one selected member of a report hierarchy: it holds a connection, a hierarchy name and a
 * wrapped MemberSelection, and exposes a caption, a tooltip, dropdown entries and format, edit and
 * remove commands for the view to bind to. SetContext must run first; it stores the context,
 * resets the level cache, wraps the selection and, for KPI items or KPI-expression in-cell charts,
 * prepares the shared _kpiItem and _kpiChart state. Items is rebuilt on every read from
 * data-engine metadata, and each entry carries a Click callback. The callbacks end in
 * UpdateSelection, which writes the new choice into the current selection and raises
 * MemberSelectionChanged along with the header notifications. The KPI handlers switch the
 * selection's item between _kpiItem and _kpiChart.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;

using TalmeVio.Collections;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.ReportDefinition.CustomMembers;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Model;
using TalmeVio.Resources;
using TalmeVio.View;
using TalmeVio.View.Tabular;
using TalmeVio.ViewModel.Forms;

using Aggregate = TalmeVio.Data.ReportDefinition.CustomMembers.Aggregate;

namespace TalmeVio.ViewModel.ViewModels.ReportDefinition
{


    /// <summary>
    /// Implements IMember over a MemberSelectionViewModel. ParentCollection is assigned by the
    /// owning synced collection, and RemoveItem removes this instance from it.
    /// </summary>
    public class SelectedMemberViewModel : ViewModelBase, IMember
    {
        public SelectedMemberViewModel()
        {
            // Can-execute is tied to FormatButtonEnabled and EditButtonEnabled. RemoveItem gives
            // no can-execute predicate and dereferences ParentCollection, so ParentCollection must
            // be set before that command runs.
            FormatItem = new RelayCommand((_) => OnFormatItem(), (_) => FormatButtonEnabled);
            EditItem = new RelayCommand((_) => OnEditItem(), (_) => EditButtonEnabled);
            RemoveItem = new RelayCommand((_) => ParentCollection.Remove(this));
        }

        /// <summary>
        /// Any null among the selection, connection or hierarchy sends it to Clear instead. The
        /// order of assignments matters: Connection must come before Hierarchy, because the
        /// Hierarchy setter queries the connection's cube to compute IsMeasure. The cache is reset
        /// before the selection is wrapped, and IsKpi runs only afterwards because it reads
        /// MemberSelection.
        /// </summary>
        public void SetContext(Connection connection, string hierarchy, MemberSelection memberSelection, bool allowMicrochartSelection, bool showMeasureNumberFormatting, bool allowKpiCharts, bool showMemberDropdown)
        {
            if (memberSelection == null || connection == null || hierarchy == null)
            {
                Clear();
                return;
            }

            Connection = connection;
            Hierarchy = hierarchy;
            AllowMicrochartSelection = allowMicrochartSelection;
            ShowMeasureNumberFormatting = showMeasureNumberFormatting;
            AllowKpiCharts = allowKpiCharts;
            ShowMemberDropdown = showMemberDropdown;
            // Levels cached for a previous selection or hierarchy would otherwise feed the
            // descendants captions and menus.
            ClearLevelsCache();

            SelectedItem = new MemberSelectionViewModel
            {
                Selection = memberSelection,
            };

            // Resolves _kpiItem and _kpiChart only when the selection is a KPI or a chart whose
            // value expression names one.
            if (IsKpi())
            {
                SetupKpi();
            }
        }

        #region Public properties


        /// <summary>
        /// A new connection recomputes IsMeasuresMultiLevel from the provider's
        /// MEASURES_MULTI_LEVEL support. The null property name tells bindings that every property
        /// changed.
        /// </summary>
        public Connection Connection
        {
            get => _connection;
            set
            {
                if (_connection != value)
                {
                    _connection = value;
                    IsMeasuresMultiLevel = DataEngine.GetProviderSupportsProp(Connection, "MEASURES_MULTI_LEVEL");

                    OnPropertyChanged(null);
                }
            }
        }

        public string Hierarchy
        {
            get => _hierarchy;
            set
            {
                if (_hierarchy != value)
                {
                    _hierarchy = value;
                    // IsMeasure is evaluated only here, by comparing against the cube's measures
                    // hierarchy name on the current Connection. This is why SetContext assigns
                    // Connection first.
                    IsMeasure = Hierarchy == DataEngine.GetCubeProp(Connection, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");
                    
                    OnPropertyChanged(null);
                }
            }
        }

        public bool IsMeasure { get; private set; }
        public bool IsMeasuresMultiLevel { get; private set; }

        public bool ShowMemberDropdown { get; set; }

        public MemberSelectionViewModel SelectedItem
        {
            get => _selectedItem;
            set
            {
                if (this._selectedItem != value)
                {
                    this._selectedItem = value;
                    OnPropertyChanged(null);
                }
            }
        }

        /// <summary>
        /// This is null whenever SelectedItem is null, and most of the computed properties below
        /// guard on that.
        /// </summary>
        private MemberSelection MemberSelection => SelectedItem?.Selection;
        public string UniqueName => MemberSelection?.Item?.UniqueName;

        /// <summary>
        /// Items is also notified because the dropdown offers the in-cell chart entry only while
        /// this flag is true.
        /// </summary>
        public bool AllowMicrochartSelection
        {
            get { return _allowMicrochartSelection; }
            set
            {
                if (_allowMicrochartSelection != value)
                {
                    _allowMicrochartSelection = value;
                    OnPropertyChanged(nameof(AllowMicrochartSelection));
                    OnPropertyChanged(nameof(Items));
                }
            }
        }

        /// <summary>
        /// Items is also notified because chart variants are appended to the KPI dropdown only
        /// while this flag is true.
        /// </summary>
        public bool AllowKpiCharts
        {
            get { return _allowKpiCharts; }
            set
            {
                if (_allowKpiCharts != value)
                {
                    _allowKpiCharts = value;
                    OnPropertyChanged(nameof(AllowKpiCharts));
                    OnPropertyChanged(nameof(Items));
                }
            }
        }

        /// <summary>
        /// Defaults to true, so measure formatting shows until the context turns it off.
        /// </summary>
        private bool _showMeasureNumberFormatting = true;
        public bool ShowMeasureNumberFormatting
        {
            get => _showMeasureNumberFormatting;
            set
            {
                if (_showMeasureNumberFormatting != value)
                {
                    _showMeasureNumberFormatting = value;
                    OnPropertyChanged(nameof(ShowMeasureNumberFormatting));
                    OnPropertyChanged(nameof(FormatButtonVisible));
                    OnPropertyChanged(nameof(FormatButtonEnabled));
                }
            }
        }

        public event EventHandler MemberSelectionChanged;

        /// <summary>
        /// Raises the event first, then closes the dropdown and refreshes the header-bound
        /// properties. Items needs no notification here because it is rebuilt on every read.
        /// </summary>
        private void OnMemberSelectionChanged()
        {
            MemberSelectionChanged?.Invoke(this, EventArgs.Empty);
            IsDropdownOpen = false;
            OnPropertyChanged("Caption");
            OnPropertyChanged("Tooltip");
            OnPropertyChanged("FormatButtonVisible");
            OnPropertyChanged("FormatButtonEnabled");
        }

        /// <summary>
        /// Writes the given selection into the existing SelectedItem.Selection through CopyFrom
        /// rather than replacing SelectedItem, so the wrapper instance stays the same. SelectedItem
        /// must be non-null here.
        /// </summary>
        public void UpdateSelection(MemberSelection selection)
        {
            SelectedItem.Selection.CopyFrom(selection);
            OnMemberSelectionChanged();
        }

        #region Dropdown + Header properties

        /// <summary>
        /// These three are recomputed on every get; reading Items triggers data-engine metadata
        /// queries each time.
        /// </summary>
        public string Caption => GetCaption();
        public string Tooltip => GetTooltip();
        public List<MemberSelectionItem> Items => GetDropdownItems();

        /// <summary>
        /// No dropdown is offered for in-cell charts, for Level items, or when the context hid the
        /// member dropdown.
        /// </summary>
        public bool HasDropdownItems => MemberSelection != null && !MemberSelection.IsMicroChart && !(MemberSelection.Item is Level) && ShowMemberDropdown;
        /// <summary>
        /// Visible for in-cell charts, or for any item on a measures hierarchy when number
        /// formatting is shown.
        /// </summary>
        public bool FormatButtonVisible => (MemberSelection?.Item is MicroChartMember) || (IsMeasure && ShowMeasureNumberFormatting);
        /// <summary>
        /// Enabled for in-cell charts, for plain named measures, and for KPI charts. A KPI chart is
        /// a MicroChartMember, so the first test already covers it.
        /// </summary>
        public bool FormatButtonEnabled => (MemberSelection?.Item is MicroChartMember) || (IsMemberSelectionNormalMeasure) || IsKpiChart();

        public bool EditButtonVisible => EditButtonEnabled;
        public bool EditButtonEnabled => (MemberSelection?.Item is TableFilterSelectionItem);

        /// <summary>
        /// A plain measure is a non-custom selection whose item has a non-empty unique name, on a
        /// measures hierarchy that shows formatting.
        /// </summary>
        private bool IsMemberSelectionNormalMeasure => (IsMeasure && ShowMeasureNumberFormatting && MemberSelection != null && !MemberSelection.IsCustom && (!string.IsNullOrEmpty(MemberSelection?.Item.UniqueName)));

        /// <summary>
        /// The resource key is built from "Format " plus the item's ToString text. In-cell charts
        /// use a fixed key instead.
        /// </summary>
        public string FormatButtonTooltip
        {
            get
            {
                if (MemberSelection?.Item is MicroChartMember) { return TextResources.GetString("Format InCell Chart"); }
                return TextResources.GetString("Format " + MemberSelection?.Item.ToString());
            }
        }

        #endregion Dropdown + Header properties 

        #region INotifyPropertyChanged

        private bool _isDragHover;
        public bool IsDragHover
        {
            get { return _isDragHover; }
            set
            {
                if (_isDragHover != value)
                {
                    _isDragHover = value;
                    OnPropertyChanged("IsDragHover");
                }
            }
        }

        private bool _isDropdownOpen;
        public bool IsDropdownOpen
        {
            get { return _isDropdownOpen; }
            set
            {
                if (_isDropdownOpen != value)
                {
                    _isDropdownOpen = value;
                    OnPropertyChanged("IsDropdownOpen");
                }
            }
        }

        #endregion INotifyPropertyChanged

        public SyncedObservableCollection<MemberSelection, SelectedMemberViewModel> ParentCollection { get; internal set; }

        #endregion Public properties

        #region Private members

        /// <summary>
        /// Takes every MemberSelectionType value in enum declaration order, minus those rejected by
        /// IsDefaultAllowedSelectionType. That order becomes the order of the dropdown entries.
        /// </summary>
        private List<MemberSelectionType> GetDefaultSelectionTypes()
        {
            return new List<MemberSelectionType>(System.Enum.GetValues(typeof(MemberSelectionType)).Cast<MemberSelectionType>().Where(IsDefaultAllowedSelectionType));
        }

        /// <summary>
        /// Custom, All, AsFilter and WhereTotalOlapValueIs are excluded from the default list.
        /// GetDropdownItems adds All back for custom items and for MDX or Level items.
        /// </summary>
        private bool IsDefaultAllowedSelectionType(MemberSelectionType type)
        {
            switch (type)
            {
                case MemberSelectionType.Custom: 
                case MemberSelectionType.All: 
                case MemberSelectionType.AsFilter: 
                case MemberSelectionType.WhereTotalOlapValueIs:
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Keeps Connection. Setting Hierarchy to null recomputes IsMeasure, and setting
        /// SelectedItem to null makes the computed properties fall back to their empty results.
        /// </summary>
        public void Clear()
        {
            Hierarchy = null;
            SelectedItem = null;

            ClearLevelsCache();
            OnPropertyChanged("Caption");
        }

        /// <summary>
        /// Requires a non-null MemberSelection. It returns null when the selection is not an
        /// in-cell chart.
        /// </summary>
        private SelectionItem GetMCMember()
        {
            if (MemberSelection.IsMicroChart)
            {
                var mcMember = (MicroChartMember)MemberSelection.Item;
                return GetMicroChartSelectionItem(mcMember, DataEngine, Connection);
            }

            return null;
        }

        /// <summary>
        /// Picks an item to represent the chart's value part. It first tries the first
        /// value-dimension member, then a member initialised from the value expression. If that
        /// initialisation throws, it falls back to the first aggregate-dimension member unless that
        /// member is a CurrentMember, and otherwise to the first member of the chart's own
        /// selection. It returns null when the value part has no aggregate or neither source is
        /// present.
        /// </summary>
        private static SelectionItem GetMicroChartSelectionItem(MicroChartMember mcMember, DataEngine dataEngine, Connection connection)
        {
            Aggregate valuePart = mcMember.Parts["value"]?.Aggregate;
            if (valuePart != null)
            {
                if (valuePart.ValueDimensionSelection != null && valuePart.ValueDimensionSelection.MemberSelections.Count > 0)
                {
                    return valuePart.ValueDimensionSelection.MemberSelections[0].Item;
                }
                else if (!string.IsNullOrEmpty(valuePart.ValueExpression))
                {
                    // Any exception from InitMember is caught and handled by the fallbacks below.
                    try
                    {
                        return dataEngine.InitMember(connection, valuePart.ValueExpression);
                    }
                    catch
                    {
                        if (valuePart.AggregateDimensionSelection != null && valuePart.AggregateDimensionSelection.MemberSelections.Count > 0 && !(valuePart.AggregateDimensionSelection.MemberSelections.First().Item is CurrentMember))
                        {
                            return valuePart.AggregateDimensionSelection.MemberSelections.First().Item;
                        }

                        return mcMember.MemberSelection.MemberSelections.First().Item;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// The values -1 and null together mean "not loaded", which is the state GetLevels tests
        /// before querying.
        /// </summary>
        private void ClearLevelsCache()
        {
            _memberLevelCache = -1;
            _levelsCache = null;
        }

        private List<Dictionary<string, string>> _levelsCache = null;
        private int _memberLevelCache = -1;
        /// <summary>
        /// Loads once per cache reset: the selected member's level number and the hierarchy's
        /// levels sorted by LEVEL_NUMBER. With onlyLowerLevels it keeps only levels deeper than the
        /// member. For a member at level 1 with levels 0 to 3, that leaves levels 2 and 3. A
        /// CurrentMember, or any item that is not a member, keeps the level at -1, so every level
        /// counts as lower.
        /// </summary>
        private void GetLevels(bool onlyLowerLevels, out int selectionMemberLevel, out List<Dictionary<string, string>> levelsMetadata)
        {
            // When the item is null or the hierarchy is empty, nothing is stored, so the next call
            // tries to load again.
            if (_memberLevelCache == -1 && _levelsCache == null)
            {
                SelectionItem item = MemberSelection?.Item;
                if (item != null && !string.IsNullOrEmpty(Hierarchy))
                {
                    if (item is Member || item is CurrentMember)
                    {
                        _memberLevelCache = item is Member ? int.Parse(DataEngine.GetMemberProp(Connection, item.UniqueName, "LEVEL_NUMBER")) : -1;
                    }
                    else if (item is DefaultMember)
                    {
                        string mbrUname = DataEngine.GetHierProp(Connection, Hierarchy, "DEFAULT_MEMBER");
                        _memberLevelCache = int.Parse(DataEngine.GetMemberProp(Connection, mbrUname, "LEVEL_NUMBER"));
                    }

                    // Sorting numerically keeps the list in depth order. Callers then index it by
                    // level number, which holds only while level numbers run 0, 1, 2 and so on
                    // without gaps.
                    _levelsCache = DataEngine.GetHierLevels(Connection, Hierarchy).OrderBy(lvl => Convert.ToInt32(lvl["LEVEL_NUMBER"])).ToList();
                }
            }

            selectionMemberLevel = _memberLevelCache;

            if (onlyLowerLevels)
            {
                levelsMetadata = _levelsCache.Where(m => Convert.ToInt32(m["LEVEL_NUMBER"]) > _memberLevelCache).ToList();
            }
            else
            {
                levelsMetadata = _levelsCache;
            }
        }

        /// <summary>
        /// The resource mask for the selection type may use {0} for the item caption and {1} for
        /// the offset value. Descendants types append level captions, and NTop and NBottom wrap the
        /// mask in nMembersFormat.
        /// </summary>
        private string GetCaption()
        {
            if (SelectedItem == null) { return string.Empty; }
            // The KPI check must come before the chart check, because KPI charts are
            // MicroChartMembers too.
            if (IsKpi()) { return GetCaptionForKpi(); }
            if ((MemberSelection.Item is MicroChartMember)) { return GetCaptionForInCellChart(); }

            MemberSelectionType type = MemberSelection.SelectionType;
            string mask = TextResources.GetString(type.ToString());

            if (type == MemberSelectionType.DescendantsAt || type == MemberSelectionType.DescendantsBetween)
            {
                mask += " " + GetLevelCaptionForDescendants(MemberSelection.Offset);
                if (type == MemberSelectionType.DescendantsBetween)
                {
                    mask += " - " + GetLevelCaptionForDescendants(MemberSelection.Offset2);
                }
            }

            if (type == MemberSelectionType.NBottom || type == MemberSelectionType.NTop)
            {
                // The type mask becomes argument {0} of nMembersFormat. The combined string is
                // then formatted again below with the caption and the offset.
                mask = string.Format(TextResources.GetString("nMembersFormat"), mask);
            }

            return string.Format(mask, SelectedItem.Caption, MemberSelection.Offset.Value);
        }

        /// <summary>
        /// Uses the offset as an index into the full sorted level list. With four levels, an offset
        /// of 2 yields the third level's caption, while an offset of 7, or a negative one, falls
        /// back to printing the number.
        /// </summary>
        private string GetLevelCaptionForDescendants(IVariable<int> offset)
        {
            int rootLevel;
            List<Dictionary<string, string>> levelsMetadata;
            GetLevels(false, out rootLevel, out levelsMetadata);

            int selectedLevel = offset.Value;
            if (levelsMetadata.Count > selectedLevel && selectedLevel >= 0)
            {
                return levelsMetadata[selectedLevel]["LEVEL_CAPTION"];
            }

            return selectedLevel.ToString();
        }

        /// <summary>
        /// The caption names the chart's represented member when one can be found, and is generic
        /// otherwise.
        /// </summary>
        private string GetCaptionForInCellChart()
        {
            SelectionItem memberItem = GetMCMember();
            return (memberItem != null) ? string.Format(TextResources.GetString("mcMemberCaptionFormat"), memberItem.GetCaption()) : TextResources.GetString("mcMemberCaption");
        }

        /// <summary>
        /// For Member items it walks the PARENT_UNIQUE_NAME chain and builds one "level: caption"
        /// line per ancestor, root first. The walk stops at an empty parent name or a
        /// MetadataException. The result is the caption, a blank line, then those lines.
        /// </summary>
        private string GetTooltip()
        {
            List<string> ancestors = new List<string>();
            if (MemberSelection?.Item is Member)
            {
                Dictionary<string, string>[] levels = DataEngine.GetHierLevels(Connection, Hierarchy).OrderBy(lvl => int.Parse(lvl["LEVEL_NUMBER"])).ToArray();

                string pMbr = DataEngine.GetMemberProp(this.Connection, (MemberSelection.Item as OlapObject).UniqueName, "PARENT_UNIQUE_NAME");
                while (!string.IsNullOrEmpty(pMbr))
                {
                    try
                    {
                        Dictionary<string, string> mbrProps = DataEngine.GetMemberProps(this.Connection, pMbr);
                        string mbrName = mbrProps["MEMBER_CAPTION"];
                        int mbrLevel = int.Parse(mbrProps["LEVEL_NUMBER"]);

                        // The ancestor's LEVEL_NUMBER is used directly as an index into the sorted
                        // levels array.
                        string lvlName = levels[mbrLevel]["LEVEL_CAPTION"];
                        // Inserting at the front turns the child-to-root walk into root-first
                        // order.
                        ancestors.Insert(0, lvlName + ": " + mbrName);

                        pMbr = mbrProps["PARENT_UNIQUE_NAME"];
                    }
                    catch (TalmeVio.Data.Access.MetadataException)
                    {
                        pMbr = null;
                    }
                }
            }

            if (ancestors.Count > 0)
            {
                return (Caption + "\n\n" + ancestors.Join("\n"));
            }

            return Caption;
        }

        /// <summary>
        /// Returns null with no selection, the KPI part list for KPIs, and an empty list for list
        /// items. Otherwise it adds selection-type entries, then the in-cell chart and calculation
        /// entries, then tabular aggregate entries, with the "More:" submenu last if it gained
        /// children.
        /// </summary>
        private List<MemberSelectionItem> GetDropdownItems()
        {
            if (MemberSelection == null)
            {
                return null;
            }

            if (IsKpi()) { return GetDropdownItems_Kpi(); }

            var items = new List<MemberSelectionItem>();

            // Collects the overflow entries and is appended at the end only when it has children.
            var moreItem = new MemberSelectionItem(Context, TextResources.GetString("More:"));
            if (MemberSelection.Item is ListSelectionItem) { return items; }

            SelectionItem clickedItem = null;
            if (MemberSelection.IsMicroChart)
            {
                clickedItem = GetMCMember();
            }
            else
            {
                clickedItem = MemberSelection.Item;
            }

            // Selection-type entries are offered for non-measure hierarchies, and for measures
            // only when the provider supports multi-level measures.
            if (!IsMeasure || IsMeasuresMultiLevel)
            {
                List<MemberSelectionType> selectionTypes = GetDefaultSelectionTypes();

                // Custom items gain All. MDX items and Levels get a fixed list instead of the
                // defaults.
                if (clickedItem is CustomSelectionItem) { selectionTypes.Add(MemberSelectionType.All); }
                else if (clickedItem is MdxSelectionItem || clickedItem is Level) { selectionTypes = new List<MemberSelectionType>() { MemberSelectionType.All, MemberSelectionType.Children, MemberSelectionType.DescendantsAt, MemberSelectionType.DescendantsBetween, MemberSelectionType.All, MemberSelectionType.PercentThroughLevel }; }

                string itemCaption = clickedItem.GetCaption();
                foreach (MemberSelectionType type in selectionTypes)
                {
                    // The entry text comes from the "simp"-prefixed resource and the tooltip from
                    // the type's own resource, both formatted with the item caption. The tooltip's
                    // {1} is filled with an empty string.
                    string simplifiedName = string.Format(TextResources.GetString("simp" + type.ToString()), itemCaption);
                    var newItem = new MemberSelectionItem(Context, simplifiedName)
                    {
                        Tooltip = string.Format(TextResources.GetString(type.ToString()), itemCaption, "")
                        ,
                        MemberSelectionType = type,
                    };

                    if (type == MemberSelectionType.DescendantsAt)
                    {
                        GetDropdownItems_DescendantsAt(clickedItem, type, newItem);
                        items.Add(newItem);
                    }
                    else if (type == MemberSelectionType.DescendantsBetween)
                    {
                        GetDropdownItems_DescendantsBetween(clickedItem, type, newItem);

                        // DescendantsBetween is placed directly after DescendantsAt when that
                        // entry exists, whatever the enum order.
                        int dABIndex = items.FindIndex(item => item.MemberSelectionType == MemberSelectionType.DescendantsAt);
                        if (dABIndex != -1)
                        {
                            items.Insert(dABIndex + 1, newItem);
                        }
                        else
                        {
                            items.Add(newItem);
                        }
                    }
                    else if (type == MemberSelectionType.NBottom || type == MemberSelectionType.NTop || type == MemberSelectionType.PercentThroughLevel)
                    {
                        int[] presets;
                        bool isInCell;
                        if (type == MemberSelectionType.PercentThroughLevel)
                        {
                            presets = new[] { 1, 2, 3, 4 };
                            isInCell = true;
                        }
                        else
                        {
                            presets = new[] { 3, 11, 23, 35 };
                            isInCell = false;
                        }

                        foreach (var number in presets)
                        {
                            string mask = string.Format(TextResources.GetString("nMembersFormat"), number);
                            var subSubItem = new MemberSelectionItem(Context, mask)
                            {
                                Click = OnDropdownItemClicked,
                                MemberSelection = new MemberSelection(clickedItem, type, number)
                            };

                            newItem.Children.Add(subSubItem);
                        }

                        // The picker starts from the current selection's Offset. Its template
                        // selection carries offset 0, which OnCountRangeUpdated replaces with the
                        // picked value.
                        var entryItem = new MemberSelectionIntPickerItem(Context, MemberSelection.Offset)
                        {
                            MemberSelection = new MemberSelection(clickedItem, type, 0),
                            ValueChanged = OnCountRangeUpdated,
                        };
                        newItem.Children.Add(entryItem);
                        if (isInCell) { moreItem.Children.Add(newItem); } else { items.Add(newItem); }
                    }
                    else
                    {
                        newItem.MemberSelection = new MemberSelection(clickedItem, type, 0);
                        newItem.Click = OnDropdownItemClicked;

                        // If fewer than five types are listed, all of them stay at the top level.
                        // Otherwise only All, Member, Descendants and Children stay there, and the
                        // rest move under "More:".
                        if (selectionTypes.Count < 5 || type == MemberSelectionType.All || type == MemberSelectionType.Member || type == MemberSelectionType.Descendants || type == MemberSelectionType.Children)
                        {
                            items.Add(newItem);
                        }
                        else
                        {
                            moreItem.Children.Add(newItem);
                        }
                    }

                    // The &= keeps any earlier disabled state. All stays enabled, while every
                    // other type also needs the database's member-selection-types capability.
                    newItem.IsEnabled &= type == MemberSelectionType.All || DatabaseCapabilities.Enabled(DataEngine, Connection, TalmeVio.Model.DatabaseCapabilities.Capabilities.MemberSelectionTypes);
                }
            }

            // Levels and MDX items get neither the in-cell chart entry nor the calculation entry.
            if (!(clickedItem is Level || clickedItem is MdxSelectionItem))
            {
                if (AllowMicrochartSelection)
                {
                    var mcMemberItem = new MemberSelectionItem(Context, TextResources.GetString("memSelTypeMicrochart"))
                    {
                        MemberSelection = new MemberSelection(new MicroChartMember()),
                        IsEnabled = DatabaseCapabilities.Enabled(DataEngine, Connection, TalmeVio.Model.DatabaseCapabilities.Capabilities.MdxInCellCharts),
                        Click = OnDropdownItemClicked,
                    };
                    mcMemberItem.Tooltip = mcMemberItem.Caption;

                    items.Add(mcMemberItem);
                }

                // The calculation entry is offered only for measures that are not already in-cell
                // charts.
                if (IsMeasure && !MemberSelection.IsMicroChart)
                {
                    var mcCalculationItem = new MemberSelectionItem(Context, TextResources.GetString("memSelTypeCalculation"))
                    {
                        IsEnabled = DatabaseCapabilities.Enabled(DataEngine, Connection, TalmeVio.Model.DatabaseCapabilities.Capabilities.CreateMembers),
                        Click = OnCalculationItemClicked,
                    };

                    mcCalculationItem.Tooltip = mcCalculationItem.Caption;

                    items.Add(mcCalculationItem);
                }
            }

            // Only when the measure's column is found: numeric columns get Sum, Average, Minimum
            // and Maximum, and every column gets CountA and DistinctCount. The current aggregate
            // is checked, and a rename entry follows, all framed by separators.
            if (clickedItem is TabularAggregateMeasure)
            {
                TabularAggregateMeasure tabagg = (TabularAggregateMeasure)clickedItem;
                var column = DataEngine.GetColumnForTabularAggregateMeasure(Connection, tabagg);
                if (column != null)
                {
                    items.Add(new MemberSelectionSeparatorItem(Context));

                    if (TalmeVio.Data.Properties.Column.GetDataType(column) == DataTypes.Numeric)
                    {
                        items.AddRange(new MemberSelectionItem[]
                        {
                            CreateTabularAggregateDDItem(tabagg, TabularAggregateTypes.Sum, "TabularAggregateTypes.Sum"),
                            CreateTabularAggregateDDItem(tabagg, TabularAggregateTypes.Average, "TabularAggregateTypes.Average"),
                            CreateTabularAggregateDDItem(tabagg, TabularAggregateTypes.Minimum, "TabularAggregateTypes.Minimum"),
                            CreateTabularAggregateDDItem(tabagg, TabularAggregateTypes.Maximum, "TabularAggregateTypes.Maximum"),
                        });
                    }

                    items.AddRange(new MemberSelectionItem[]
                    {
                        CreateTabularAggregateDDItem(tabagg, TabularAggregateTypes.CountA, "TabularAggregateTypes.CountA"),
                        CreateTabularAggregateDDItem(tabagg, TabularAggregateTypes.DistinctCount, "TabularAggregateTypes.DistinctCount"),
                    });

                    items.Add(new MemberSelectionSeparatorItem(Context));

                    var renameItem = new MemberSelectionRenameItem(Context)
                    {
                        Caption = TextResources.GetString("Rename"),
                        Click = OnRenameItemClicked,
                    };
                    items.Add(renameItem);
                }
            }

            if (moreItem.Children.Count > 0) { items.Add(moreItem); }

            return items;
        }


        /// <summary>
        /// Builds a two-level menu of start level i and end level j, where j &gt; i, over the lower
        /// levels. Offsets are i + rootLevel and j + rootLevel. For a member at level 0 with lower
        /// levels 1, 2 and 3, the pairs are (1,2), (1,3) and (2,3). Fewer than two lower levels
        /// give a disabled "None" entry.
        /// </summary>
        private void GetDropdownItems_DescendantsBetween(SelectionItem baseItem, MemberSelectionType typeToAdd, MemberSelectionItem newItem)
        {
            int rootLevel;
            List<Dictionary<string, string>> levelsMetadata;
            GetLevels(true, out rootLevel, out levelsMetadata);

            if (levelsMetadata.Count < 2)
            {
                newItem.Children.Add(new MemberSelectionItem(Context, TextResources.GetString("None")) { IsEnabled = false });
            }
            else
            {
                for (int i = 1; i <= levelsMetadata.Count - 1; i++)
                {
                    string iLC = levelsMetadata[i - 1]["LEVEL_CAPTION"];
                    MemberSelectionItem subItem = new MemberSelectionItem(Context, iLC);
                    newItem.Children.Add(subItem);

                    for (int j = i + 1; j <= levelsMetadata.Count; j++)
                    {
                        string jLC = levelsMetadata[j - 1]["LEVEL_CAPTION"];
                        MemberSelectionItem subSubItem = new MemberSelectionItem(Context, jLC)
                        {
                            Click = OnDropdownItemClicked,
                            MemberSelection = new MemberSelection(baseItem, typeToAdd, i + rootLevel)
                            {
                                Offset2 = new IntVariable(j + rootLevel),
                            }
                        };

                        subItem.Children.Add(subSubItem);
                    }
                }
            }
        }

        /// <summary>
        /// Adds one entry per lower level, with offset i + rootLevel. A member at level 1 with
        /// lower levels 2 and 3 gets offsets 2 and 3. A CurrentMember has rootLevel -1, so its
        /// first entry is offset 0. No lower levels give a disabled "None" entry.
        /// </summary>
        private void GetDropdownItems_DescendantsAt(SelectionItem baseItem, MemberSelectionType typeToAdd, MemberSelectionItem newItem)
        {
            int rootLevel;
            List<Dictionary<string, string>> levelsMetadata;
            GetLevels(true, out rootLevel, out levelsMetadata);

            if (levelsMetadata.Count == 0)
            {
                newItem.Children.Add(new MemberSelectionItem(Context, TextResources.GetString("None")) { IsEnabled = false });
            }
            else
            {
                for (int i = 1; i <= levelsMetadata.Count; i++)
                {
                    string iLC = levelsMetadata[i - 1]["LEVEL_CAPTION"];
                    MemberSelectionItem subItem = new MemberSelectionItem(Context, iLC)
                    {
                        Click = OnDropdownItemClicked,
                        MemberSelection = new MemberSelection(baseItem, typeToAdd, i + rootLevel)
                    };

                    newItem.Children.Add(subItem);
                }
            }
        }

        /// <summary>
        /// The entry is checked when its aggregate matches the measure's current aggregate, so the
        /// dropdown shows the active choice.
        /// </summary>
        private MemberSelectionItem CreateTabularAggregateDDItem(TabularAggregateMeasure tabagg, TabularAggregateTypes agg, string text)
        {
            return new MemberSelectionCheckableItem(Context, TextResources.GetString(text))
            {
                TabularAggregateType = agg,
                Checked = agg == tabagg.Aggregate,
                Click = OnTabularAggregateItemClicked,
            };
        }

        // nested class due to partial class changes + not planning on being accessed anywhere else
        public class MemberSelectionItem : ListItemWithChildrenViewModelBase
        {
            /// <summary>
            /// The text serves as both the caption and the tooltip; the separator, rename and
            /// picker subclasses pass null.
            /// </summary>
            public MemberSelectionItem(ApplicationContext ctx, string text) : base(ctx, text, text, false, null) { Tooltip = text; }

            /// <summary>
            /// Selecting the entry runs its Click callback. This covers both an IsSelected change
            /// and an all-properties notification while the entry is selected, and it is how menu
            /// choices reach the handlers below.
            /// </summary>
            internal override void OnPropertyChanged([CallerMemberName] string property = "")
            {
                base.OnPropertyChanged(property);
                if (property == null || property == nameof(IsSelected))
                {
                    if (IsSelected)
                    {
                        Click?.Invoke(this);
                    }
                }
            }

            /// <summary>
            /// All entries are bolded so they stand out in the list.
            /// </summary>
            public FontWeight FontWeight => (MemberSelectionType == TalmeVio.Data.ReportDefinition.MemberSelectionType.All) ? FontWeights.Bold : FontWeights.Normal;
            public Action<MemberSelectionItem> Click { get; set; }

            /// <summary>
            /// Null except on entries built for a selection type. The DescendantsBetween placement
            /// search relies on it.
            /// </summary>
            public MemberSelectionType? MemberSelectionType { get; set; }
            public MemberSelection MemberSelection { get; set; }
            public TabularAggregateTypes TabularAggregateType { get; set; }
        }

        public class MemberSelectionSeparatorItem : MemberSelectionItem
        {
            public MemberSelectionSeparatorItem(ApplicationContext ctx) : base(ctx, null) { }
        }

        public class MemberSelectionRenameItem : MemberSelectionItem
        {
            public MemberSelectionRenameItem(ApplicationContext ctx) : base(ctx, null) { }
        }

        public class MemberSelectionCheckableItem : MemberSelectionItem
        {
            public MemberSelectionCheckableItem(ApplicationContext ctx, string text) : base(ctx, text)
            {
            }

            public bool Checked { get; set; }
        }

        public class MemberSelectionIntPickerItem : MemberSelectionItem
        {
            public MemberSelectionIntPickerItem(ApplicationContext ctx, IVariable<int> initialValue) : base(ctx, null)
            {
                // The picker's untyped change value is cast to IVariable<int> and forwarded to
                // ValueChanged together with this item.
                Picker = new IntRangeViewModel(ctx, initialValue, true, v => ValueChanged?.Invoke(this, (IVariable<int>)v), false)
                {
                    UseTypedRangeVariablesInChangeEvent = true,
                };
            }

            public IntRangeViewModel Picker { get; }
            public IVariable<int> Value => Picker.GetVariable();
            public Action<MemberSelectionIntPickerItem, IVariable<int>> ValueChanged { get; set; }
        }

        /// <summary>
        /// Resolves the measure, through the chart when the item is an in-cell chart, and opens a
        /// prompt prefilled with its caption. On confirm it sets the caption and derives a unique
        /// name from it within the hierarchy. The cast assumes a TabularAggregateMeasure, which is
        /// the only case where the rename entry is built.
        /// </summary>
        private void OnRenameItemClicked(MemberSelectionItem sender)
        {
            SelectionItem item = (MemberSelection.Item is MicroChartMember) ? GetMCMember() : MemberSelection.Item;
            TabularAggregateMeasure tabagg = (TabularAggregateMeasure)item;
            FormExtensions.ShowDialog<IPromptText>(f =>
            {
                f.Prompt = TextResources.GetString("Rename");
                f.Result = tabagg.Caption;
            }, f =>
            {
                tabagg.Caption = f.Result;
                tabagg.UniqueName = DataEngine.FixMemberName(Connection, tabagg.Caption, Hierarchy);

                OnPropertyChanged("Caption");
            });

            // Runs whether or not the prompt was confirmed.
            OnMemberSelectionChanged();
        }

        /// <summary>
        /// Sets the chosen aggregate. When the column is found, the caption and unique name are
        /// regenerated from the column and the aggregate; otherwise the old caption and name stay.
        /// </summary>
        private void OnTabularAggregateItemClicked(MemberSelectionItem sender)
        {
            var tabagg = (TabularAggregateMeasure)((MemberSelection.Item is MicroChartMember) ? GetMCMember() : MemberSelection.Item);
            tabagg.Aggregate = sender.TabularAggregateType;

            var column = DataEngine.GetColumnForTabularAggregateMeasure(Connection, tabagg);
            if (column != null)
            {
                tabagg.Caption = TabularCaptionHelper.GetCaption(column, tabagg.Aggregate);
                tabagg.UniqueName = DataEngine.FixMemberName(Connection, tabagg.Caption, Hierarchy);
            }

            OnMemberSelectionChanged();
        }

        /// <summary>
        /// The picker's template selection object itself gets the picked offset before it is copied
        /// into the current selection.
        /// </summary>
        private void OnCountRangeUpdated(MemberSelectionIntPickerItem sender, IVariable<int> value)
        {
            MemberSelection newSelection = sender.MemberSelection;
            newSelection.Offset = value;
            UpdateSelection(newSelection);
        }

        /// <summary>
        /// Any other entry's prepared selection is copied into the current one.
        /// </summary>
        private void OnDropdownItemClicked(MemberSelectionItem sender)
        {
            if (sender.MemberSelection.IsMicroChart) // MCs should fire the microchart form and return a member selection
            {
                EditMC();
                return;
            }

            UpdateSelection(sender.MemberSelection);
        }

        /// <summary>
        /// Opens the in-cell chart form, initialised from the whole selection when it is already a
        /// chart and from its bare item otherwise. Only a true dialog result replaces the item with
        /// the produced chart and raises the change.
        /// </summary>
        private void EditMC()
        {
            MicroChartMember outputMC = null;
            if (FormExtensions.ShowDialog<IMicroChartForm>(f =>
                {
                    if (MemberSelection.IsMicroChart)
                    {
                        f.InitMicroChartForm(Workbook, Connection, MemberSelection, Hierarchy);
                    }
                    else
                    {
                        f.InitMicroChartForm(Workbook, Connection, MemberSelection.Item, Hierarchy);
                    }
                },
                f =>
                {
                    outputMC = f.MicroChartMember;
                }) == true)
            {
                MemberSelection.Item = outputMC;
                UpdateSelection(MemberSelection);
            }
        }

        /// <summary>
        /// Builds a dimension for the hierarchy and opens the calculation form on the current item.
        /// On confirm, the item, type and offset are copied from that dimension's first selection.
        /// </summary>
        private void OnCalculationItemClicked(MemberSelectionItem sender)
        {
            Dimension dim = DataEngine.InitDimension(Connection, Hierarchy);

            SelectionItem underlyingItem = MemberSelection.Item;
            // A rank calculation ranked over the measures hierarchy is unwrapped to its first
            // rank-by selection, so the form edits that selection rather than the rank.
            if (underlyingItem is RankCalculatedMember rankCalc)
            {
                if (rankCalc.RankBy.Dimensionality?.FirstOrDefault() == DataEngine.GetCubeProp(Connection, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME"))
                {
                    underlyingItem = rankCalc.RankBy.Selections[0];
                }
            }

            if (FormExtensions.ShowDialog<IMeasuresCalcForm>(f => f.InitialiseWithSelectionItem(dim, Connection, underlyingItem)) == true)
            {
                var selection = dim.MemberSelections[0];
                MemberSelection.Item = selection.Item;
                MemberSelection.SelectionType = selection.SelectionType;
                MemberSelection.Offset = selection.Offset;

                UpdateSelection(MemberSelection);
            }
        }

        /// <summary>
        /// Switches the selection back from a chart to the KPI itself, showing the chosen part.
        /// </summary>
        private void OnKpiItemClicked(KpiParts kpiPart)
        {
            MemberSelection.Item = _kpiItem;
            _kpiItem.Part = kpiPart;
            UpdateSelection(MemberSelection);
        }

        /// <summary>
        /// Value and Goal use a bullet chart; Status and Trend use an icon. Defaults are applied
        /// before the expression is set because a change of chart type rebuilds the parts,
        /// including "value". Goal is expressed as value divided by goal, so its expression still
        /// starts with KPIVALUE.
        /// </summary>
        private void OnKpiChartItemClicked(KpiParts kpiPart)
        {
            MemberSelection.Item = _kpiChart;
            _kpiItem.Part = kpiPart;
            switch (kpiPart)
            {
                case KpiParts.Value:
                    SetupMicroChartMemberDefaults(MicroChartTypes.KpiBullet);
                    _kpiChart.Parts["value"].Expression.ValueExpression = $"KPIVALUE(\"{_kpiItem.UniqueName}\")";
                    break;
                case KpiParts.Goal:
                    SetupMicroChartMemberDefaults(MicroChartTypes.KpiBullet);
                    _kpiChart.Parts["value"].Expression.ValueExpression = $"KPIVALUE(\"{_kpiItem.UniqueName}\") / KPIGOAL(\"{_kpiItem.UniqueName}\")";
                    break;
                case KpiParts.Status:
                    SetupMicroChartMemberDefaults(MicroChartTypes.KpiIcon);
                    _kpiChart.Parts["value"].Expression.ValueExpression = $"KPISTATUS(\"{_kpiItem.UniqueName}\")";
                    break;
                case KpiParts.Trend:
                    SetupMicroChartMemberDefaults(MicroChartTypes.KpiIcon);
                    _kpiChart.Parts["value"].Expression.ValueExpression = $"KPITREND(\"{_kpiItem.UniqueName}\")";
                    break;
                default: throw new InvalidEnumArgumentException(nameof(kpiPart), (int)kpiPart, typeof(KpiParts));
            }
            UpdateSelection(MemberSelection);
        }

        #region Commands
        public ICommand FormatItem { get; private set; }
        public ICommand EditItem { get; private set; }
        public ICommand RemoveItem { get; private set; }
        #endregion Commands

        #region Command Handlers
        /// <summary>
        /// Measures that are not charts get the member-format dialog, KPI charts get the chart
        /// designer, and every other case opens the in-cell chart editor.
        /// </summary>
        private void OnFormatItem()
        {
            if (IsMeasure && !MemberSelection.IsMicroChart)
            {
                FormExtensions.ShowDialog<IFormatMemberForm>(f => f.Initialise(Hierarchy, MemberSelection.Item.UniqueName, false, true));
            }
            else if (IsKpiChart())
            {
                FormatKpiChart();
            }
            else
            {
                EditMC();
            }
        }

        /// <summary>
        /// Only table-filter items open an editor; the dialog receives the filter itself.
        /// </summary>
        private void OnEditItem()
        {
            var item = MemberSelection?.Item;
            if (item is TableFilterSelectionItem tblFilt)
            {
                FormExtensions.ShowDialog<ITableFilterSelectionItemEditor>(f => f.TableFilter = tblFilt);
            }
        }
        #endregion Command Handlers Events



        #endregion Private members

        #region KPI



        /// <summary>
        /// For a KPI item, it keeps the KPI and creates a fresh chart with a GUID-based unique name
        /// in the measures hierarchy and icon defaults. For a KPI chart, it reads the KPI name
        /// between the prefix and the first closing quote and parenthesis. For example,
        /// KPISTATUS("[Sales]") has an 11-character prefix, which yields [Sales] and the Status
        /// part.
        /// </summary>
        private void SetupKpi()
        {
            if (MemberSelection.Item is Kpi kpi)
            {
                _kpiItem = kpi;
                _kpiChart = new MicroChartMember();
                _kpiChart.Caption = "InCell Chart";
                _kpiChart.UniqueName = DataEngine.FixMemberName(Connection, Guid.NewGuid().ToString(), DataEngine.GetCubeProp(Connection, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME"));

                SetupMicroChartMemberDefaults(MicroChartTypes.KpiIcon);
            }
            else if (MemberSelection.Item is MicroChartMember mc)
            {
                _kpiChart = mc;
                MicroChartMemberPart mcmtPart = _kpiChart.Parts["value"];
                if (mcmtPart != null && mcmtPart.Type == DynamicallyTypedMember.Types.Expression && TryGetKpiPart(mcmtPart, out KpiParts kpiPart, out string prefix))
                {
                    string kpiName = mcmtPart.Expression.ValueExpression.Substring(prefix.Length, mcmtPart.Expression.ValueExpression.IndexOf("\")") - prefix.Length);
                    _kpiItem = (Kpi)DataEngine.InitKpi(Connection, kpiName);
                    _kpiItem.Part = kpiPart;
                }
            }
        }

        /// <summary>
        /// True for KPI items, and for charts whose value part is an expression starting, in any
        /// letter case, with the KPIVALUE, KPISTATUS or KPITREND prefix. A non-null MemberSelection
        /// is required.
        /// </summary>
        private bool IsKpi()
        {
            if (MemberSelection.Item is Kpi) { return true; }
            MicroChartMemberPart mcmtPart = (MemberSelection.Item as MicroChartMember)?.Parts?["value"];
            if (mcmtPart != null && mcmtPart.Type == DynamicallyTypedMember.Types.Expression)
            {
                if (mcmtPart.Expression.ValueExpression.StartsWith("KPIVALUE(\"", StringComparison.OrdinalIgnoreCase) ||
                    mcmtPart.Expression.ValueExpression.StartsWith("KPISTATUS(\"", StringComparison.OrdinalIgnoreCase) ||
                    mcmtPart.Expression.ValueExpression.StartsWith("KPITREND(\"", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A bullet chart is reported as Goal because goal charts store an expression that starts
        /// with KPIVALUE and so parses as Value. Returns null when no KPI was resolved.
        /// </summary>
        private string GetCaptionForKpi()
        {
            if (_kpiItem == null) { return null; }
            if (MemberSelection.Item is MicroChartMember && _kpiChart.ChartType == (int)MicroChartTypes.KpiBullet)
            {
                return GetCaptionForKpiPart(KpiParts.Goal, true);
            }
            switch (_kpiItem.Part)
            {
                case KpiParts.Value: return GetCaptionForKpiPart(KpiParts.Value, IsKpiChart());
                case KpiParts.Goal: return GetCaptionForKpiPart(KpiParts.Goal, false);
                case KpiParts.Status: return GetCaptionForKpiPart(KpiParts.Status, IsKpiChart());
                case KpiParts.Trend: return GetCaptionForKpiPart(KpiParts.Trend, IsKpiChart());
                default: throw new InvalidEnumArgumentException(nameof(_kpiItem.Part), (int)_kpiItem.Part, typeof(KpiParts));
            }
        }

        /// <summary>
        /// Lists one entry per KPI part in the order GetOrderedValues returns, then the same parts
        /// as chart variants when AllowKpiCharts is set. Returns null when no KPI was resolved.
        /// </summary>
        private List<MemberSelectionItem> GetDropdownItems_Kpi()
        {
            if (_kpiItem == null) { return null; }
            var items = new List<MemberSelectionItem>();
            items.AddRange(Enum.GetOrderedValues(typeof(KpiParts)).Cast<KpiParts>().Select(p => new MemberSelectionItem(Context, GetCaptionForKpiPart(p, false)) { Click = _ => OnKpiItemClicked(p) }));

            if (AllowKpiCharts)
            {
                items.AddRange(Enum.GetOrderedValues(typeof(KpiParts)).Cast<KpiParts>().Select(p => new MemberSelectionItem(Context, GetCaptionForKpiPart(p, true)) { Click = _ => OnKpiChartItemClicked(p) }));
            }

            return items;
        }

        /// <summary>
        /// The result is the KPI caption, a space and the part's resource text, with a chart suffix
        /// when requested; a Status chart, for instance, ends in " Icon". _kpiItem must be set.
        /// </summary>
        internal string GetCaptionForKpiPart(KpiParts part, bool isChart)
        {
            string strRes, chartSuffix;
            switch (part)
            {
                case KpiParts.Value: strRes = "KpiPartValue"; chartSuffix = " Bar"; break;
                case KpiParts.Goal: strRes = "KpiPartGoal"; chartSuffix = " Bullet"; break;
                case KpiParts.Status: strRes = "KpiPartStatus"; chartSuffix = " Icon"; break;
                case KpiParts.Trend: strRes = "KpiPartTrend"; chartSuffix = " Icon"; break;
                default: throw new InvalidEnumArgumentException(nameof(part), (int)part, typeof(KpiParts));
            }
            var result = _kpiItem.Caption + " " + TextResources.GetString(strRes);
            if (isChart) { result = result + chartSuffix; }
            return result;
        }

        /// <summary>
        /// Only the boolean result is used; the parsed part and prefix are discarded.
        /// </summary>
        private bool IsKpiChart()
        {
            return TryGetKpiPart((MemberSelection?.Item as MicroChartMember)?.Parts["value"], out KpiParts kpi, out string prefix);
        }

        /// <summary>
        /// Returns false with Value and a null prefix when there is no part or no expression. Goal
        /// is never produced, because goal charts start with KPIVALUE.
        /// </summary>
        private bool TryGetKpiPart(MicroChartMemberPart microChartMemberPart, out KpiParts kpiPart, out string prefix)
        {
            kpiPart = KpiParts.Value;
            prefix = null;

            if (microChartMemberPart == null || microChartMemberPart.Expression?.ValueExpression == null) { return false; }

            if (microChartMemberPart.Expression.ValueExpression.StartsWith("KPIVALUE(\"", StringComparison.OrdinalIgnoreCase))
            {
                kpiPart = KpiParts.Value;
                prefix = "KPIVALUE(\"";
                return true;
            }

            if (microChartMemberPart.Expression.ValueExpression.StartsWith("KPISTATUS(\"", StringComparison.OrdinalIgnoreCase))
            {
                kpiPart = KpiParts.Status;
                prefix = "KPISTATUS(\"";
                return true;
            }

            if (microChartMemberPart.Expression.ValueExpression.StartsWith("KPITREND(\"", StringComparison.OrdinalIgnoreCase))
            {
                kpiPart = KpiParts.Trend;
                prefix = "KPITREND(\"";
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only an actual change of chart type resets the parameters to that type's defaults and
        /// the parts to a single empty-expression "value" part. Keeping the same type preserves the
        /// existing settings.
        /// </summary>
        private void SetupMicroChartMemberDefaults(MicroChartTypes chartType)
        {
            int currentChartType = _kpiChart.ChartType;
            _kpiChart.ChartType = (int)chartType;
            if (_kpiChart.ChartType != currentChartType)
            {
                _kpiChart.Parameters.Clear();
                _kpiChart.Parts.Clear();

                _kpiChart.Parameters.AddRange(InCellChartController.GetDefaultParameters(chartType));
                // Chart variables are refreshed against the workbook's active worksheet after the
                // parameters change.
                InCellChartController.UpdateVariables(Context.Workbook.ActiveWorksheet, _kpiChart);

                var valuePart = new MicroChartMemberPart();
                valuePart.Name = "value";
                valuePart.Expression = new ExpressionMember();
                _kpiChart.Parts.Add(valuePart);
            }
        }

        /// <summary>
        /// Opens the designer with the chart's current type and parameters. On confirm, the
        /// parameters are replaced with the designer's list without its first three entries, the
        /// variables are refreshed and the selection change is raised.
        /// </summary>
        private void FormatKpiChart()
        {
            IList<string> parameters = null;

            if (FormExtensions.ShowDialog<IInCellChartDesigner>(f =>
            {
                f.Init((MicroChartTypes)_kpiChart.ChartType, _kpiChart.Parameters, false);
            }, f =>
            {
                parameters = f.ParametersWithoutFirstThree;
            }) == true)
            {
                _kpiChart.Parameters.Clear();
                _kpiChart.Parameters.AddRange(parameters);
                InCellChartController.UpdateVariables(Context.Workbook.ActiveWorksheet, _kpiChart);

                UpdateSelection(MemberSelection);
            }
        }
        #endregion KPI

        /// <summary>
        /// Set by SetupKpi and by the KPI click handlers; the KPI captions, the dropdown and the
        /// format paths read them.
        /// </summary>
        Kpi _kpiItem = null;
        MicroChartMember _kpiChart = null;

        Connection _connection;
        string _hierarchy;
        MemberSelectionViewModel _selectedItem;
        bool _allowMicrochartSelection;
        bool _allowKpiCharts;
    }
}
