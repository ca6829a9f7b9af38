/*
 * Edits a slicer list. Its slicers are shown through a synced collection of
 * WorkbookSlicerViewModel items, and its commands add, import, delete, reorder and edit them.
 * Alignment is exposed as start, center and end choices that map onto the list's horizontal
 * alignment when the list is horizontal and onto its vertical alignment otherwise, so every
 * orientation change re-raises those properties. A size change on one slicer is mirrored onto the
 * others under a reentrancy flag. AcceptEdit commits the edit and then passes the resulting slicer
 * models to DimensionSlicerController.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Model;
using TalmeVio.Resources;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.ViewModels;

namespace TalmeVio.ViewModel
{
    public class DimensionSlicerListViewModel : ResizeableControlViewModel
    {
        /// <summary>
        /// Set while a resize is being mirrored, so that property changes raised by the mirroring
        /// itself are ignored.
        /// </summary>
        bool _inSync;
        /// <summary>
        /// Backing field for IsHorizontal. It starts false, and the constructor relies on that.
        /// </summary>
        bool _isHorizontal;

        public override string HelpUrl => @"https://help.vendor.example/slicer-lists-44a82e59-1338-4f0f-ab2b-6191d0d74c4f";


        public DimensionSlicerListViewModel(ApplicationContext ctx, DimensionSlicerList list) : base(ctx)
        {
            // The list becomes the edited object, and SlicerList is read by every pass-through
            // property below.
            EditingObject = SlicerList = list;

            AddSlicer = new RelayCommand(_ => OnAddSlicer());
            // Moving is enabled only when a slicer is selected and there is room in that
            // direction.
            MoveUp = new RelayCommand(_ => OnMove(-1), _ => CanMoveUp());
            MoveDown = new RelayCommand(_ => OnMove(1), _ => CanMoveDown());
            // Edit runs the selected slicer's own Edit command with the command parameter. Nothing
            // happens if that slicer has no such command.
            DeleteSlicer = new RelayCommand(c => OnSlicerDeleteRequested(), _ => SelectedSlicer != null);
            EditSlicer = new RelayCommand(c => SelectedSlicer.Edit?.Execute(c), _ => SelectedSlicer != null);
            ImportSlicer = new RelayCommand(_ => OnImportSlicer());

            // Each slicer model is wrapped in a view model that refreshes itself once on creation.
            // The second delegate maps a view model back to its model, and the third gives a view
            // model the list's current orientation.
            Slicers = new SyncedSerialisableObservableCollection<WorkbookDimensionSlicer, WorkbookSlicerViewModel>(SlicerList.Slicers, m =>
            {
                var vm = new WorkbookSlicerViewModel(_ctx, null, m, "");
                vm.InitialRefreshSlicer();

                return vm;
            }, vm => vm.WorkbookSlicer, vm => vm.IsHorizontal = IsHorizontal);

            // Mirror changes in the slicers to all other slicers
            Slicers.ItemPropertyChanged += Slicers_ItemPropertyChanged;
            // When the list model asks for a slicer to be deleted, the matching view model is
            // dropped from Slicers.
            SlicerList.RequestDeleteSlicer += new EventHandler<EventArgsWithReturnValue<DimensionSlicer, bool>>(SlicerList_SlicerDeleted);

            // Because _isHorizontal starts false, the setter only does work here for a horizontal
            // list. In that case it pushes true to the model and to every slicer view model.
            IsHorizontal = list.IsHorizontal;
        }

        #region SlicerDeleting

        public event EventHandler SlicerDeleteRequested;


        /// <summary>
        /// A subscriber to SlicerDeleteRequested takes over the deletion entirely; the selected
        /// slicer is removed here only when there is no subscriber. The handler is copied to a
        /// local before the null check.
        /// </summary>
        private void OnSlicerDeleteRequested()
        {
            var h = SlicerDeleteRequested;
            if (h != null)
                h(this, new EventArgs());
            else
                Slicers.Remove(SelectedSlicer);
        }


        #endregion

        #region Synchronising Slicers

        private void Slicers_ItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // SyncSlicerResize changes other slicers, and their own notifications would re-enter
            // this handler. The flag makes those nested calls return at once.
            if (_inSync) return;

            _inSync = true;
            WorkbookSlicersViewModel.SyncSlicerResize(sender, e, Slicers);
            _inSync = false;
        }

        #endregion

        public override void AcceptEdit()
        {
            base.AcceptEdit();
            // Runs after the base commit. It sends the underlying slicer of each view model, in
            // list order, to the controller.
            new DimensionSlicerController(DataEngine, Workbook).UpdateSlicers(Slicers.Select(s => s.Slicer).ToList());
        }

        /// <summary>
        /// The event's Data is the slicer to delete. If no view model wraps it, nothing changes.
        /// </summary>
        void SlicerList_SlicerDeleted(object sender, EventArgsWithReturnValue<DimensionSlicer, bool> e)
        {
            DimensionSlicer slicer = e.Data;
            var vm = Slicers.FirstOrDefault(s => s.Slicer == slicer);
            if (vm != null) Slicers.Remove(vm);
        }

        #region Alignment

        public bool IsAlignmentStart
        {
            get
            {
                // Start means Left for a horizontal list and Top for a vertical one.
                return IsHorizontal ? SlicerList.HorizontalAlignment == CellFormat.HorizontalAlignments.Left : SlicerList.VerticalAlignment == CellFormat.VerticalAlignments.Top;
            }
            set
            {
                // Only setting true has an effect, as with a radio button, so clearing Start does
                // not choose another alignment. Only the axis that matches the orientation is
                // written; the other axis keeps its value.
                if (IsAlignmentStart != value && value)
                {
                    if (IsHorizontal) SlicerList.HorizontalAlignment = CellFormat.HorizontalAlignments.Left;
                    else SlicerList.VerticalAlignment = CellFormat.VerticalAlignments.Top;

                    // All three choices and both raw alignments are raised, because selecting one
                    // choice clears the others.
                    OnPropertyChanged("IsAlignmentStart");
                    OnPropertyChanged("IsAlignmentCenter");
                    OnPropertyChanged("IsAlignmentEnd");

                    OnPropertyChanged("HorizontalAlignment");
                    OnPropertyChanged("VerticalAlignment");
                }
            }

        }

        /// <summary>
        /// Label for the end choice: the Right text for a horizontal list and the Bottom text for a
        /// vertical one.
        /// </summary>
        public string AlignmentEnd => IsHorizontal ? TextResources.GetString("HorizontalAlignments_Right") : TextResources.GetString("VerticalAlignments_Bottom");

        public string AlignmentStart => IsHorizontal ? TextResources.GetString("HorizontalAlignments_Left") : TextResources.GetString("VerticalAlignments_Top");

        public bool IsAlignmentCenter
        {
            get
            {
                return IsHorizontal ? SlicerList.HorizontalAlignment == CellFormat.HorizontalAlignments.Center : SlicerList.VerticalAlignment == CellFormat.VerticalAlignments.Center;
            }
            set
            {
                // Center maps to Center on either axis. As with Start, setting false is ignored.
                if (IsAlignmentCenter != value && value)
                {
                    if (IsHorizontal) SlicerList.HorizontalAlignment = CellFormat.HorizontalAlignments.Center;
                    else SlicerList.VerticalAlignment = CellFormat.VerticalAlignments.Center;

                    OnPropertyChanged("IsAlignmentCenter");
                    OnPropertyChanged("IsAlignmentStart");
                    OnPropertyChanged("IsAlignmentEnd");

                    OnPropertyChanged("HorizontalAlignment");
                    OnPropertyChanged("VerticalAlignment");
                }
            }

        }

        /// <summary>
        /// From modeller, we only ever need the value relevant to horizontal or vertical
        /// so return the "none" value if it is not relevant
        /// </summary>
        public CellFormat.HorizontalAlignments HorizontalAlignment
        {
            get
            {
                return IsHorizontal ? SlicerList.HorizontalAlignment : CellFormat.HorizontalAlignments.Automatic;
            }
            set
            {
                // The comparison uses the reported value. For a vertical list, assigning Automatic
                // does nothing, while any other value is written to the model even though the
                // getter keeps reporting Automatic.
                if (HorizontalAlignment != value)
                {
                    SlicerList.HorizontalAlignment = value;
                    OnPropertyChanged("HorizontalAlignment");
                }
            }
        }

        /// <summary>
        /// From modeller, we only ever need the value relevant to horizontal or vertical
        /// so return the "none" value if it is not relevant
        /// </summary>
        public CellFormat.VerticalAlignments VerticalAlignment
        {
            get
            {
                return IsHorizontal ? CellFormat.VerticalAlignments.Automatic : SlicerList.VerticalAlignment;
            }
            set
            {
                // Mirrors HorizontalAlignment. For a horizontal list the comparison is against
                // Automatic, so only a value other than Automatic reaches the model.
                if (VerticalAlignment != value)
                {
                    SlicerList.VerticalAlignment = value;
                    OnPropertyChanged("VerticalAlignment");
                }
            }
        }

        public bool IsAlignmentEnd
        {
            get
            {
                return IsHorizontal ? SlicerList.HorizontalAlignment == CellFormat.HorizontalAlignments.Right : SlicerList.VerticalAlignment == CellFormat.VerticalAlignments.Bottom;
            }
            set
            {
                // End maps to Right or Bottom. Setting false is ignored.
                if (IsAlignmentEnd != value && value)
                {
                    if (IsHorizontal) SlicerList.HorizontalAlignment = CellFormat.HorizontalAlignments.Right;
                    else SlicerList.VerticalAlignment = CellFormat.VerticalAlignments.Bottom;

                    OnPropertyChanged("IsAlignmentEnd");
                    OnPropertyChanged("IsAlignmentCenter");
                    OnPropertyChanged("IsAlignmentStart");

                    OnPropertyChanged("HorizontalAlignment");
                    OnPropertyChanged("VerticalAlignment");
                }
            }

        }

        #endregion

        /// <summary>
        /// Example: with four slicers and the third selected, moving down removes it from index 2
        /// and reinserts it at index 3, which makes it last. The CanMove checks keep i + dir inside
        /// the shortened list. The selection is then set back to the moved slicer.
        /// </summary>
        private void OnMove(int dir)
        {
            var slicer = SelectedSlicer;
            var i = Slicers.IndexOf(SelectedSlicer);
            Slicers.Remove(slicer);
            Slicers.Insert(i + dir, slicer);
            SelectedSlicer = slicer;
        }

        private bool CanMoveDown()
        {
            // Disabled when nothing is selected or the selected slicer is already last.
            return SelectedSlicer != null && Slicers.IndexOf(SelectedSlicer) < Slicers.Count - 1;
        }

        private bool CanMoveUp()
        {
            return SelectedSlicer != null && Slicers.IndexOf(SelectedSlicer) > 0;
        }


        internal override void OnEdit()
        {
            // OnEdited runs only when the dialog returns true; any other result skips it.
            if (FormExtensions.ShowDialog<IDimensionSlicerListEditor>(f => f.DimensionSlicerListViewModel = this) == true)
                OnEdited();
        }

        public int Margin
        {
            get
            {
                // An empty list reports 0.
                if (Slicers.Count == 0) return 0;

                // Takes the largest bottom or right margin across all slicers. For example,
                // bottoms of 3 and 5 with rights of 4 give 5.
                return (int)Math.Max(Slicers.Max(s => s.BottomMargin.Bottom), Slicers.Max(s => s.RightMargin.Right));
            }

            set
            {
                if (Margin != value)
                {
                    // Writes the value to both margins of every slicer's model and raises the
                    // slicer view models' margin properties, so afterwards the getter returns
                    // exactly this value. With no slicers the loop does nothing and the getter
                    // still returns 0.
                    foreach (var s in Slicers)
                    {
                        s.WorkbookSlicer.Margin.Bottom = value;
                        s.WorkbookSlicer.Margin.Right = value;
                        s.OnPropertyChanged("BottomMargin");
                        s.OnPropertyChanged("RightMargin");
                    }
                    OnPropertyChanged("Margin");
                }
            }
        }

        public WorkbookSlicerViewModel SelectedSlicer { get; set; }

        public bool HandledAfterLoad { get; set; }

        private void OnImportSlicer()
        {
            ListItemViewModelBase item = null;
            // The picker offers only DimensionSlicerCollection items, and the second delegate
            // stores the picked item.
            if (FormExtensions.ShowDialog<IWorkbookItemPicker>(f => f.FilterItems(i => i is DimensionSlicerCollection), f => item = f.SelectedItem) == true)
            {
                if (item != null)
                    ImportItem(item);
                // Report links are refreshed for every linked report whenever the dialog returns
                // true, even if nothing was picked.
                var repctlr = new ReportLinkController(Workbook);
                foreach (ILinkedReport reportDef in Workbook.LinkedReports)
                    repctlr.UpdateCustomSelectionLinks(reportDef);
            }
        }

        #region Slicer Creation

        public event EventHandler<EventArgsWithReturnValue<DimensionSlicer, bool>> RequestDeleteSlicer;

        private bool OnDeleteSlicer(DimensionSlicer slicer)
        {
            var e = new EventArgsWithReturnValue<DimensionSlicer, bool>(slicer);

            RequestDeleteSlicer?.Invoke(this, e);

            return e.Value;
        }

        /// <summary>
        /// Moves the picked slicers into this list: a sheet or folder node imports its children,
        /// and each slicer leaves the worksheet that held it.
        /// </summary>
        private void ImportItem(ListItemViewModelBase item)
        {
            if (item is ListItemWithChildrenViewModelBase folder)
            {
                // The children are copied first, so the recursion walks a snapshot of the folder
                // even if importing changes it.
                foreach (var child in folder.Children.ToList())
                    ImportItem(child);
            }
            else if (item is DimensionSlicerViewModel slicerVm)
            {
                var slicer = slicerVm.Slicer;
                // The slicer is removed from every worksheet, so it ends up held only by this
                // list.
                foreach (var sheet in Workbook.Worksheets)
                    sheet.DimensionSlicers.Remove(slicer);

                WorkbookDimensionSlicer wbSlicer = new WorkbookDimensionSlicer(slicer);
                // These are the same defaults a newly added slicer gets: width 100 when
                // horizontal, height 30 with a title or 15 without when vertical, and 3 for the
                // right and bottom margins.
                wbSlicer.WidthWhenHorizontal = 100;
                wbSlicer.HeightWhenVertical = slicer.ShowTitle ? 30 : 15;
                wbSlicer.Margin.Right = wbSlicer.Margin.Bottom = 3;
                // Add returns the view model that wraps the new model, and that view model is made
                // visible.
                Slicers.Add(wbSlicer).IsVisible = true;
            }
        }

        private void OnAddSlicer()
        {
            // select a connection to query
            Connection conn = null;
            RelationalConnection relconn = null;
            // With exactly one connection of either kind, that connection is used without asking,
            // and the other variable stays null because its list is empty. With none or several,
            // the connection manager dialog picks one.
            if (Workbook.Connections.Count + Workbook.RelationalConnections.Count == 1)
            {
                conn = Workbook.Connections.FirstOrDefault();
                relconn = Workbook.RelationalConnections.FirstOrDefault();
            }
            else
            {
                FormExtensions.ShowDialog<IConnectionManager>(f =>
                {
                    f.PickConnection = true;
                    f.SetConnections(Workbook.Connections, Workbook.RelationalConnections);
                    f.QueryType = QueryTypes.Multidimensional;
                }, f =>
                {
                    conn = f.SelectedMultiDimensionalConnection;
                    relconn = f.SelectedRelationalConnection;
                });
            }


            // slicer will be created from either a multidimensional dimension or a relational query
            DimensionSlicer slicer = null;
            // A multidimensional connection wins when both kinds were returned.
            if (conn != null)
            {
                // return distinct items from a dimension in the connection
                FormExtensions.ShowDialog<IDimensionSlicerEditor, IVueDimensionSlicerEditor>(UseViewUI, f => f.NewSlicer(conn, false), f => slicer = f.Slicer);
            }
            else if (relconn != null)
            {
                ITableQuery query = null;
                FormExtensions.ShowDialog<IQueryEditor>(f => f.Connection = relconn, f => query = f.Query);

                // Leaving the query editor without a query ends the add with nothing created.
                if (query == null) return;

                slicer = new DimensionSlicer()
                {
                    DataSourceType = DataSourceTypes.TableQuery,
                    Query = query,
                    SlicerType = DimensionSlicer.DimensionSlicerType.Listbox
                };
                // The default appearance is set first, and the slicer defaults from the
                // application settings are then applied on top of it.
                new DimensionSlicerController(DataEngine, Workbook).SetupDefaultAppearance(slicer);

                // Set default slicer settings for slicer list
                DimensionSlicer.SetDefaults(slicer, _ctx.Settings.SlicerDefaults);

                // Any result other than true from the slicer editor discards the new slicer.
                if (FormExtensions.ShowDialog<IDimensionSlicerEditor>(frm => frm.Slicer = slicer) != true)
                    slicer = null;
            }

            // Add the slicer to the workbook
            if (slicer != null)
            {
                // Same sizing and margin defaults as in ImportItem.
                WorkbookDimensionSlicer wbSlicer = new WorkbookDimensionSlicer(slicer);
                wbSlicer.WidthWhenHorizontal = 100;
                wbSlicer.HeightWhenVertical = slicer.ShowTitle ? 30 : 15;
                wbSlicer.Margin.Right = wbSlicer.Margin.Bottom = 3;
                Slicers.Add(wbSlicer).IsVisible = true;
            }
        }

        #endregion

        public bool ShowSlicerPicker
        {
            get { return SlicerList.ShowSlicerPicker; }
            set
            {
                // These pass-through properties write to SlicerList and notify only when the value
                // actually changes.
                if (ShowSlicerPicker != value)
                {
                    SlicerList.ShowSlicerPicker = value;
                    OnPropertyChanged("ShowSlicerPicker");
                }
            }
        }

        public DimensionSlicerList SlicerList { get; private set; }

        public SyncedSerialisableObservableCollection<WorkbookDimensionSlicer, WorkbookSlicerViewModel> Slicers { get; private set; }

        public ICommand AddSlicer { get; set; }

        public ICommand EditSlicer { get; set; }

        public ICommand DeleteSlicer { get; set; }

        public ICommand ImportSlicer { get; set; }

        public ICommand MoveUp { get; set; }

        public ICommand MoveDown { get; set; }

        public bool IsHorizontal
        {
            get { return _isHorizontal; }
            set
            {
                if (_isHorizontal != value)
                {
                    _isHorizontal = value;
                    // The model and every slicer view model take the new orientation, so later
                    // reads of SlicerList.IsHorizontal agree with this property.
                    SlicerList.IsHorizontal = value;

                    OnPropertyChanged("IsHorizontal");

                    foreach (var s in Slicers)
                        s.IsHorizontal = value;

                    // changing the isHorizontal changes the alignment property - raise a prop changed to update ui
                    OnPropertyChanged("IsAlignmentCenter");
                    OnPropertyChanged("IsAlignmentStart");
                    OnPropertyChanged("IsAlignmentEnd");
                    // if the checkboxes ever show as one greyed out and one ticked - it's a bug here
                    OnPropertyChanged("AlignmentStart");
                    OnPropertyChanged("AlignmentEnd");

                    // The raw alignments switch between the model value and Automatic as the
                    // orientation changes, so they are raised too.
                    OnPropertyChanged("HorizontalAlignment");
                    OnPropertyChanged("VerticalAlignment");
                }
            }
        }

        public int BorderThickness
        {
            get { return SlicerList.BorderThickness; }
            set
            {
                if (BorderThickness != value)
                {
                    SlicerList.BorderThickness = value;
                    OnPropertyChanged("BorderThickness");
                }
            }
        }

        public System.Drawing.Color BorderColour
        {
            get { return SlicerList.BorderColour; }
            set
            {
                if (BorderColour != value)
                {
                    SlicerList.BorderColour = value;
                    OnPropertyChanged("BorderColour");
                }
            }
        }

        public System.Drawing.Color Background
        {
            get { return SlicerList.Backcolour; }
            set
            {
                if (Background != value)
                {
                    SlicerList.Backcolour = value;
                    OnPropertyChanged("Background");
                }
            }
        }
        public bool PrintObject
        {
            get { return SlicerList.PrintObject; }
            set
            {
                if (PrintObject != value)
                {
                    SlicerList.PrintObject = value;
                    OnPropertyChanged("PrintObject");
                }
            }
        }


        public FloatingObjectPlacement Placement
        {
            get { return SlicerList.Placement; }
            set
            {
                // Compares against the model directly, which has the same effect as the other
                // pass-throughs.
                if (SlicerList.Placement != value)
                {
                    SlicerList.Placement = value;
                    OnPropertyChanged("Placement");
                }
            }
        }

    }

}
