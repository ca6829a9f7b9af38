/*
 * Edits a workbook's publication options. The constructor copies the saved state into bindable
 * lists the user can change: worksheet selections, multi-sheet slicers, PowerPoint slides, a save
 * permission and the slicer-to-sheet mapping. AcceptEdit writes those copies back to the
 * PublicationOptions object, the workbook's slicers and its permissions. The slicer and worksheet
 * selections drive a grid of SlicerToSheetItem cells, and UpdateSheetToSlicerList rebuilds that
 * grid when a slicer's selection changes or the slicer or worksheet drop-down closes. Slicer order
 * is stored on the DimensionSlicer models, so a reorder rebuilds the slicer list and carries the
 * unsaved selections across by Guid.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Xml.Linq;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Model;
using TalmeVio.Model.Charting;
using TalmeVio.Resources;
using TalmeVio.ViewModel.BaseClasses;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.ViewModel
{
    public class PublicationOptionsViewModel : ObjectPropertiesBaseViewModel
    {
        /// <summary>
        /// Kept for AcceptEdit and for seeding the grid checkboxes from the saved slicer-to-sheet
        /// mapping.
        /// </summary>
        private PublicationOptions _options;
        private List<ListItemViewModelBase> _multiSheetEndWorksheets;
        private List<ListItemViewModelBase> _multiSheetStartWorksheets;
        private List<ListItemViewModelBase> _multiSheetWorksheets;
        private ObservableCollectionEx<DimensionSlicerViewModel> _multiSheetSlicers;
        private SyncedObservableCollection<PowerPointSlide, PowerPointSlideViewModel> _slides;
        /// <summary>
        /// Copied from the options in the constructor and written back only in AcceptEdit.
        /// </summary>
        private bool _useMultiSheetToSlicer;
        /// <summary>
        /// Mirrors the SaveToPowerPointMultisheet permission; it is true only when that permission
        /// is exactly Allowed.
        /// </summary>
        private bool _powerpointMutlisheetEnabled;

        public PublicationOptionsViewModel(ApplicationContext ctx, PublicationOptions options) : base(ctx, options)
        {
            _options = options;
            EditingObject = options.PowerPointSlides;
            // Called before CreateSlicersViewModel sorts the slicers by their Order values.
            Workbook.InitialiseObjectOrders();

            // Worksheet name serves as both name and caption, and AcceptSheetSelections later
            // finds the worksheet again by that name.
            MultiSheetWorksheets = new List<ListItemViewModelBase>(
                Workbook.Worksheets.UserWorksheets.Select(sh => new ListItemViewModelBase(ctx, sh.Name, sh.Name)
                {
                    IsSelected = options.MultisheetPropagateWorksheets.Contains(sh)
                }));

            // When the saved main list selects no sheet, the first user worksheet is preselected.
            // With no user worksheets the list stays empty and nothing is selected.
            if (!MultiSheetWorksheets.Any(sh => sh.IsSelected))
            {
                var firstNonSystem = MultiSheetWorksheets.FirstOrDefault();
                if (firstNonSystem != null)
                {
                    firstNonSystem.IsSelected = true;
                }
            }

            MultiSheetStartWorksheets = new List<ListItemViewModelBase>(
                Workbook.Worksheets.UserWorksheets.Select(sh => new ListItemViewModelBase(ctx, sh.Name, sh.Name)
                {
                    IsSelected = options.MultisheetPropagateStartWorksheets.Contains(sh)
                }));

            MultiSheetEndWorksheets = new List<ListItemViewModelBase>(
                Workbook.Worksheets.UserWorksheets.Select(sh => new ListItemViewModelBase(ctx, sh.Name, sh.Name)
                {
                    IsSelected = options.MultisheetPropagateEndWorksheets.Contains(sh)
                }));

            CreateSlicersViewModel();

            // The factory builds a slide view model for each PowerPointSlide in the options, and
            // the selector maps a view model back to its slide.
            Slides = new SyncedObservableCollection<PowerPointSlide, PowerPointSlideViewModel>(options.PowerPointSlides,
                CreateSlideViewModel, svm => svm.Slide);
            AddSlide = new RelayCommand(_ =>
            {
                Slides.Add(new PowerPointSlide());
            });
            DeleteSlide = new RelayCommand(slide =>
                {
                    Slides.Remove((PowerPointSlideViewModel)slide);
                }
            );

            PickPowerpointTemplate = new RelayCommand(_ => OnPickPowerpointTemplate());

            // Any permission value other than Allowed shows as unticked. On accept it is written
            // back as either Allowed or Denied.
            PowerPointMultiSheet = Workbook.Permissions.IsAllowed[BookPermissions.SaveToPowerPointMultisheet] == PermissionAllowed.Allowed;

            // The command parameter must be a DimensionSlicerViewModel; the cast throws for
            // anything else.
            MoveSlicerUp = new RelayCommand(s => ChangeOrder((DimensionSlicerViewModel)s, true));
            MoveSlicerDown = new RelayCommand(s => ChangeOrder((DimensionSlicerViewModel)s, false));

            // This collection must exist before the UpdateSheetToSlicerList call at the end of the
            // constructor.
            SlicerToSheets = new ObservableCollection<SlicerToSheetItem>();

            // Only minutes and seconds are offered as refresh units, each with a localised label.
            RefreshFrequencyUnits = new Dictionary<DateTimeIntervalType, string>()
            {
                { DateTimeIntervalType.Minutes, TextResources.GetString("Minutes")},
                { DateTimeIntervalType.Seconds, TextResources.GetString("Seconds")}
            };

            // An unset unit defaults to minutes, the same unit that the AutoRefresh setter forces.
            if (RefreshFrequencyUnit == DateTimeIntervalType.NotSet)
            {
                RefreshFrequencyUnit = DateTimeIntervalType.Minutes;
            }

            UseMultiSheetToSlicer = _options.UseMultiSheetSlicerToSheet;
            // Builds the initial grid after both the slicer and worksheet lists exist.
            UpdateSheetToSlicerList();
        }

        /// <summary>
        /// Rebuilds the slicer list from the workbook, sorted by each slicer's Order. Each item's
        /// selection starts from the model's AvailableForMultisheet flag.
        /// </summary>
        private void CreateSlicersViewModel()
        {
            if (MultiSheetSlicers != null)
            {
                // Detaches the handler from the old collection so the replaced list no longer
                // triggers grid rebuilds.
                MultiSheetSlicers.ItemPropertyChanged -= MultiSheetSlicers_ItemPropertyChanged;
            }

            try
            {
                MultiSheetSlicers = new ObservableCollectionEx<DimensionSlicerViewModel>(
                    Workbook.AllDimensionSlicers.OrderBy(s => s.Order).Select<DimensionSlicer, DimensionSlicerViewModel>(slicer => 
                        new DimensionSlicerViewModel(Context, slicer){IsSelected = slicer.AvailableForMultisheet}));
            }
            catch (Exception ex)
            {
                // On failure an empty list is used so later code can still enumerate it, and the
                // error is logged and shown to the user.
                MultiSheetSlicers = new ObservableCollectionEx<DimensionSlicerViewModel>();
                Logger.Error(ex, "Error creating MultiSheetSlicers.");
                ex.MessageBox();
            }

            // Runs on both the normal and the error path, so the current collection always carries
            // exactly this handler.
            MultiSheetSlicers.ItemPropertyChanged += MultiSheetSlicers_ItemPropertyChanged;
        }

        /// <summary>
        /// Only IsSelected changes matter, because only selected slicers appear as grid columns.
        /// </summary>
        private void MultiSheetSlicers_ItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(DimensionSlicerViewModel.IsSelected))
            {
                UpdateSheetToSlicerList();
            }
        }

        /// <summary>
        /// Swaps the Order values of the slicer and its neighbour, then rebuilds the list so it
        /// re-sorts. For example, with Orders A=1, B=2, C=3, moving C up swaps B and C to give A,
        /// C, B.
        /// </summary>
        private void ChangeOrder(DimensionSlicerViewModel slicer, bool up)
        {
            var slicers = MultiSheetSlicers.ToList();
            var index = slicers.IndexOf(slicer);

            var otherIndex = up ? index - 1 : index + 1;
            // The first item cannot move up and the last cannot move down, so the request is
            // ignored.
            if (otherIndex < 0 || otherIndex >= slicers.Count)
            {
                return;
            }
            var other = slicers[otherIndex];

            var tmp = other.Slicer.Order;
            other.Slicer.Order = slicer.Slicer.Order;
            slicer.Slicer.Order = tmp;

            // ordering is stored in the DimensionSlicer model
            var selected = slicers.ToDictionary(s => s.Slicer.Guid, s => s.IsSelected);
            CreateSlicersViewModel();
            foreach (var newSlicer in MultiSheetSlicers)
            {
                newSlicer.IsSelected = selected[newSlicer.Slicer.Guid];
            }
        }

        public override void AcceptEdit()
        {
            // Base properties are committed first, then the collections that this class manages
            // itself.
            base.AcceptEdit();

            // Each model list is replaced with the selected worksheets, looked up by name.
            AcceptSheetSelections(_options.MultisheetPropagateWorksheets, MultiSheetWorksheets);
            AcceptSheetSelections(_options.MultisheetPropagateStartWorksheets, MultiSheetStartWorksheets);
            AcceptSheetSelections(_options.MultisheetPropagateEndWorksheets, MultiSheetEndWorksheets);

            foreach (var slicer in Workbook.AllDimensionSlicers)
            {
                // Any workbook slicer with no selected view model, including one missing from the
                // list, ends up not available for multi-sheet.
                slicer.AvailableForMultisheet = MultiSheetSlicers.Any(vm => vm.Slicer == slicer && vm.IsSelected);
            }

            foreach (var slide in Slides)
            {
                slide.AcceptEdit();
            }

            // Unticking stores Denied rather than restoring whatever non-Allowed value was there
            // before.
            Workbook.Permissions.IsAllowed[BookPermissions.SaveToPowerPointMultisheet] = PowerPointMultiSheet ? PermissionAllowed.Allowed : PermissionAllowed.Denied;

            _options.UseMultiSheetSlicerToSheet = UseMultiSheetToSlicer;
            // The mapping is rebuilt from scratch, so pairs missing from the grid, such as those
            // for deselected slicers or sheets, are dropped.
            _options.MultiSheetSlicerToSheet.Clear();
            foreach (var item in SlicerToSheets)
            {
                // Label cells carry no slicer or sheet, so only checked data cells produce
                // entries.
                if (!item.IsLabel && item.IsChecked)
                {
                    if (!_options.MultiSheetSlicerToSheet.TryGetValue(item.SlicerGuid, out var sheetList))
                    {
                        sheetList = new List<string>();
                        _options.MultiSheetSlicerToSheet[item.SlicerGuid] = sheetList;
                    }

                    // Prevents a sheet from being listed twice for the same slicer.
                    if (!sheetList.Contains(item.Sheet))
                    {
                        sheetList.Add(item.Sheet);
                    }
                }
            }
        }

        /// <summary>
        /// Clears the model list and refills it in the view model's order. Worksheet lookup by name
        /// uses the Name given when the list items were built.
        /// </summary>
        private void AcceptSheetSelections(List<Worksheet> modellist, List<ListItemViewModelBase> vmlist)
        {
            modellist.Clear();
            foreach (var item in vmlist)
            {
                if (item.IsSelected)
                {
                    modellist.Add(Workbook.Worksheets[item.Name]);
                }
            }
        }

        public string SelectedMultiSheetWorksheets
        {
            // Comma-separated captions of the ticked sheets, or an empty string when none are
            // ticked; used as the closed drop-down's summary.
            get { return string.Join(", ", MultiSheetWorksheets.Where(sh => sh.IsSelected).Select(sh => sh.Caption)); }
        }

        public string SelectedMultiSheetSlicers
        {
            get { return string.Join(", ", MultiSheetSlicers.Where(sh => sh.IsSelected).Select(sh => sh.Caption)); }
        }

        public string SelectedMultiSheetStartWorksheets
        {
            get { return string.Join(", ", MultiSheetStartWorksheets.Where(sh => sh.IsSelected).Select(sh => sh.Caption)); }
        }

        public string SelectedMultiSheetEndWorksheets
        {
            get { return string.Join(", ", MultiSheetEndWorksheets.Where(sh => sh.IsSelected).Select(sh => sh.Caption)); }
        }

        public List<ListItemViewModelBase> MultiSheetEndWorksheets
        {
            get { return _multiSheetEndWorksheets; }
            // Raises a change only when a different list instance is assigned, not when items
            // inside the list change.
            private set
            {
                if (MultiSheetEndWorksheets != value)
                {
                    _multiSheetEndWorksheets = value;
                    OnPropertyChanged(nameof(MultiSheetEndWorksheets));
                }
            }
        }

        public List<ListItemViewModelBase> MultiSheetStartWorksheets
        {
            get { return _multiSheetStartWorksheets; }
            private set
            {
                if (MultiSheetStartWorksheets != value)
                {
                    _multiSheetStartWorksheets = value;
                    OnPropertyChanged(nameof(MultiSheetStartWorksheets));
                }
            }
        }

        public List<ListItemViewModelBase> MultiSheetWorksheets
        {
            get { return _multiSheetWorksheets; }
            private set
            {
                if (MultiSheetWorksheets != value)
                {
                    _multiSheetWorksheets = value;
                    OnPropertyChanged(nameof(MultiSheetWorksheets));
                }
            }
        }

        public ObservableCollectionEx<DimensionSlicerViewModel> MultiSheetSlicers
        {
            get { return _multiSheetSlicers; }
            private set
            {
                if (MultiSheetSlicers != value)
                {
                    _multiSheetSlicers = value;
                    OnPropertyChanged(nameof(MultiSheetSlicers));
                }
            }
        }

        /// <summary>
        /// Write-only property bound to the drop-down's open state. Every open or close refreshes
        /// the summary text.
        /// </summary>
        public bool SlicerComboOpen
        {
            set
            {
                OnPropertyChanged(nameof(SelectedMultiSheetSlicers));

                // Update the generic Excel sheet to slicer vm
                if (!value)
                {
                    UpdateSheetToSlicerList();
                }
            }
        }

        public bool WorksheetComboOpen
        {
            set
            {
                OnPropertyChanged(nameof(SelectedMultiSheetWorksheets));

                // Update the generic Excel sheet to slicer vm
                if (!value)
                {
                    UpdateSheetToSlicerList();
                }
            }
        }

        /// <summary>
        /// The start and end sheets are not part of the grid, so only their summary text is
        /// refreshed.
        /// </summary>
        public bool WorksheetStartComboOpen
        {
            set
            {
                OnPropertyChanged(nameof(SelectedMultiSheetStartWorksheets));
            }
        }
        
        public bool WorksheetEndComboOpen
        {
            set
            {
                OnPropertyChanged(nameof(SelectedMultiSheetEndWorksheets));
            }
        }

        /// <summary>
        /// Derived from the frequency: auto refresh is on exactly when AutoRefreshFrequency is
        /// above zero.
        /// </summary>
        public bool AutoRefresh
        {
            get => AutoRefreshFrequency > 0;
            set
            {
                // Turning on sets 5 minutes and turning off sets -1. Both also reset the unit to
                // minutes, so a custom interval is lost on a toggle.
                if (value != AutoRefresh)
                {
                    RefreshFrequencyUnit = DateTimeIntervalType.Minutes;
                    AutoRefreshFrequency = !value ? -1 : 5;
                }
            }
        }

        public DateTimeIntervalType RefreshFrequencyUnit
        {
            get => GetValue<DateTimeIntervalType>();
            set => SetValue(value);
        }

        public Dictionary<DateTimeIntervalType, string> RefreshFrequencyUnits { get; private set; }

        public int AutoRefreshFrequency
        {
            get => GetValue<int>();
            set
            {
                // AutoRefresh is re-announced only when SetValue returns true, so a bound checkbox
                // follows frequency edits, such as a change from 5 to 0.
                if (SetValue(value))
                {
                    OnPropertyChanged(nameof(AutoRefresh));
                }
            }
        }

        public bool PreferAliasedImages
        {
            get => GetValue<bool>();
            set => SetValue(value);
        }

        public bool AllowScheduleImage
        {
            get => GetValue<bool>();
            set => SetValue(value);
        }

        public bool AllowScheduleText
        {
            get => GetValue<bool>();
            set => SetValue(value);
        }

        public bool GlobalParameters
        {
            get => GetValue<bool>();
            set => SetValue(value);
        }

        public bool MultisheetEnablePrint
        {
            get => GetValue<bool>();
            set => SetValue(value);
        }

        public bool MultisheetEnableSaveToExcel
        {
            get => GetValue<bool>();
            set => SetValue(value);
        }
        public string MultisheetNameOverride
        {
            get => GetValue<string>();
            set => SetValue(value);
        }
        public string PowerPointDownloadTemplate
        {
            get => GetValue<string>();
            set => SetValue(value);
        }

        public bool UsePowerPointTemplate
        {
            get => GetValue<bool>();
            set => SetValue(value);
        }

        /// <summary>
        /// The path is captured in the dialog's result callback but applied only when the dialog
        /// returns true. A null result counts as cancelled, leaving the current template unchanged.
        /// </summary>
        private void OnPickPowerpointTemplate()
        {
            var template = "";

            if (FormExtensions.ShowDialog<IRepositoryBrowser>(f =>
                {
                    f.ItemTypes = RepositoryItemTypes.Connection | RepositoryItemTypes.Document;
                },
                f =>
                {
                    template = f.SelectedItem.Path;
                }).GetValueOrDefault())
            {
                PowerPointDownloadTemplate = template;
            }
        }

        public ICommand MoveSlicerUp { get; private set; }
        public ICommand MoveSlicerDown { get; private set; }
        public ICommand PickPowerpointTemplate { get; private set; }

        public ICommand AddSlide { get; private set; }
        public ICommand DeleteSlide { get; private set; }

        public SyncedObservableCollection<PowerPointSlide, PowerPointSlideViewModel> Slides
        {
            get => _slides;
            // Raises a change on every assignment, even when the same instance is assigned again.
            private set
            {
                _slides = value;
                OnPropertyChanged(nameof(Slides));
            }
        }

        private PowerPointSlideViewModel CreateSlideViewModel(PowerPointSlide slide)
        {
            // Passes this view model to each slide view model as a parameter.
            return new PowerPointSlideViewModel(_ctx, slide, this);
        }

        public ObservableCollection<SlicerToSheetItem> SlicerToSheets { get; private set; }

        /// <summary>
        /// One cell of the slicer-to-sheet grid. SheetIndex is the row and SlicerIndex the column.
        /// A cell is either a text label or a checkbox linking one slicer Guid to one sheet name.
        /// </summary>
        public class SlicerToSheetItem : ViewModelBase
        {
            private bool _isChecked;

            /// <summary>
            /// Data cell: the caller passes the row first, so sheetIndex is the row and slicerIndex
            /// the column.
            /// </summary>
            public SlicerToSheetItem(int sheetIndex, int slicerIndex, bool isChecked, Guid slicerGuid, string sheet)
            {
                SheetIndex = sheetIndex;
                SlicerIndex = slicerIndex;
                _isChecked = isChecked;
                IsLabel = false;
                SlicerGuid = slicerGuid;
                Sheet = sheet;
                ColumnSpan = 1;
            }

            /// <summary>
            /// Label cell: column and row are given in the opposite order to the data constructor.
            /// SlicerGuid stays empty and Sheet stays null.
            /// </summary>
            public SlicerToSheetItem(int labelColumn, int labelRow, string label, int columnSpan = 1)
            {
                SlicerIndex = labelColumn;
                SheetIndex = labelRow;
                Caption = label;
                IsLabel = true;
                ColumnSpan = columnSpan;
            }

            public int ColumnSpan { get; private set; }

            public Color Backcolour
            {
                get
                {
                    // Only labels with text are coloured, so the blank spacer cell and every
                    // checkbox cell get Color.Empty.
                    if (IsLabel && !string.IsNullOrEmpty(Caption))
                    {
                        return WhiteLabelController.PrimaryBush50;
                    }
                    return Color.Empty;
                }
            }

            public Guid SlicerGuid { get; private set; }

            public string Sheet { get; private set; }

            public string Caption { get; private set; }
            public int SheetIndex { get; private set; }
            public int SlicerIndex { get; private set; }
            public bool IsLabel { get; private set; }


            public bool IsChecked
            {
                get { return _isChecked; }
                set
                {
                    if (_isChecked != value)
                    {
                        _isChecked = value;
                        OnPropertyChanged(nameof(IsChecked));
                    }
                }
            }
        }

        public bool UseMultiSheetToSlicer
        {
            get { return _useMultiSheetToSlicer; }
            set
            {
                if (_useMultiSheetToSlicer != value)
                {
                    _useMultiSheetToSlicer = value;
                    OnPropertyChanged(nameof(UseMultiSheetToSlicer));
                }
            }
        }

        /// <summary>
        /// Rebuilds the grid from the selected slicers (columns) and sheets (rows). With 2 slicers
        /// and 3 sheets, the Slicers header sits at column 1, row 0 and spans 2 columns, and the
        /// spacer sits at column 0, row 1. Slicer captions fill row 1 in columns 1 and 2, sheet
        /// captions fill column 0 in rows 2 to 4, and 6 checkbox cells fill rows 2 to 4 in columns
        /// 1 and 2. MultiSheetSlicerCount is 3 and MultiSheetSheetCount is 5.
        /// </summary>
        private void UpdateSheetToSlicerList()
        {
            var mSlicers = MultiSheetSlicers.Where(vm => vm.IsSelected).ToArray();
            var mSheets = MultiSheetWorksheets.Where(vm => vm.IsSelected).ToArray();
            MultiSheetSlicerCount = mSlicers.Length + 1; // Additional Slicers label
            MultiSheetSheetCount = mSheets.Length + 2; // Like above, and a blank space before (Excel to Slicer)
            SlicerToSheets.Clear();
            // The header spans one column per selected slicer, so the span is 0 when no slicer is
            // selected.
            SlicerToSheets.Add(new SlicerToSheetItem(1, 0, TextResources.GetString("Slicers"), MultiSheetSlicerCount-1));
            SlicerToSheets.Add(new SlicerToSheetItem(0, 1, "")); // Spacer between first and second labels
            for (var i = 0; i < mSlicers.Length; i++)
            {
                SlicerToSheets.Add(new SlicerToSheetItem(i + 1, 1, mSlicers[i].Caption));
            }
            for (var i = 0; i < mSheets.Length; i++)
            {
                SlicerToSheets.Add(new SlicerToSheetItem(0, i + 2, mSheets[i].Caption));
            }
            for (var slicerCol = 0; slicerCol < mSlicers.Length; slicerCol++)
            {
                var slicerGuid = mSlicers[slicerCol].Slicer.Guid;
                for (var sheetRow = 0; sheetRow < mSheets.Length; sheetRow++)
                {
                    var sheetName = mSheets[sheetRow].Name;
                    // Checkbox state comes from the saved mapping in the options, not from the
                    // previous grid, so ticks made since the last AcceptEdit are reset by each
                    // rebuild.
                    SlicerToSheets.Add(new SlicerToSheetItem(sheetRow + 2, slicerCol + 1, _options.MultiSheetSlicerToSheet?.ContainsKey(slicerGuid) == true && _options.MultiSheetSlicerToSheet[slicerGuid].Contains(sheetName), slicerGuid, sheetName));
                }
            }

            // These counts have no backing notification, so they are announced here, after the
            // cells are in place.
            OnPropertyChanged(nameof(MultiSheetSheetCount));
            OnPropertyChanged(nameof(MultiSheetSlicerCount));
        }

        /// <summary>
        /// Column and row counts including the label column and rows. They are set only by
        /// UpdateSheetToSlicerList.
        /// </summary>
        public int MultiSheetSlicerCount { get; private set; }
        public int MultiSheetSheetCount { get; private set; }

        public bool PowerPointMultiSheet
        {
            get => _powerpointMutlisheetEnabled;
            set
            {
                if (_powerpointMutlisheetEnabled != value)
                {
                    _powerpointMutlisheetEnabled = value;
                    OnPropertyChanged(nameof(PowerPointMultiSheet));
                }
            }
        }
    }
}
