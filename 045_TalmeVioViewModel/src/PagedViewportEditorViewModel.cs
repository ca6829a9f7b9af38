/*
 * Supports editing a paged viewport. It wraps a PagedViewportViewModel and passes through its
 * viewport and overlay collections. The viewport and overlay selections are stored on that wrapped
 * model, so change notifications from it are raised again here for bindings on this class.
 * Commands add, edit and delete viewports and overlays. A new viewport is kept only when its
 * editor dialog returns true. CancelEdit lets the base class restore the edited object, then
 * resyncs the wrapper collections, reattaches workbook objects, and reselects the previous
 * viewport by its Guid.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using TalmeVio.Model;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.ViewModel
{
    public class PagedViewportEditorViewModel : SerialisableObjectViewModelBase
    {
        /// <summary>
        /// Wraps the raw model in a new PagedViewportViewModel and continues in the constructor
        /// below.
        /// </summary>
        public PagedViewportEditorViewModel(ApplicationContext ctx, PagedViewport pagedviewport)
            : this(ctx, new PagedViewportViewModel(ctx, pagedviewport))
        {

        }

        public PagedViewportEditorViewModel(ApplicationContext ctx, PagedViewportViewModel pagedviewport)
            : base(ctx)
        {
            PagedViewport = pagedviewport;

            // The raw model is handed to the base class as the edited object. After a cancel,
            // CancelEdit below rebuilds the wrapper collections from this same model.
            EditingObject = pagedviewport.PagedViewport;

            // Selections can also change inside the wrapped model, for example when an overlay is
            // clicked. This subscription lets bindings on this class see those changes.
            PagedViewport.PropertyChanged += PagedViewport_PropertyChanged;

            Add = new RelayCommand(_ => OnAdd());
            // Edit, Delete and EditViewport are enabled only while a viewport is selected.
            // DeleteOverlay is enabled only while an overlay is selected.
            Edit = new RelayCommand(_ => OnEdit(), _ => SelectedViewPort != null);
            Delete = new RelayCommand(_ => OnDelete(), _ => SelectedViewPort != null);
            AddOverlay = new RelayCommand(_ => OnAddOverlay());
            DeleteOverlay = new RelayCommand(_ => OnDeleteOverlay(), _ => SelectedOverlay != null);
            EditViewport = new RelayCommand(_ => OnEditViewport(), _ => SelectedViewPort != null);

            SearchResults = new ObservableCollection<ImageSource>();

            // A range picker with no initial range. When the user commits a variable, it is passed
            // to OnNewViewport.
            NewViewPort = new RangeViewModel(_ctx, null, false, r => OnNewViewport(r));
        }

        public override string HelpUrl => "https://help.example/paged-viewports-4bc5339e-9288-405c-b322-6e343f9a479f";

        /// <summary>
        /// Only range variables are handled; any other variable type is ignored. The picked range
        /// becomes a new Range-type viewport, which is then linked to the selected overlay.
        /// </summary>
        private void OnNewViewport(IVariable var)
        {
            if (var is RangeVariable rangevar)
            {
                Viewport newviewerport = PagedViewport.PagedViewport.Viewports.NewViewport();
                newviewerport.Range = rangevar.Range;
                newviewerport.Type = Viewport.Types.Range;

                // Adding through ViewPorts returns the wrapper view model that LinkedViewport
                // expects. The LinkedViewport setter then stores that viewport's Guid on the
                // overlay model.
                ViewportViewModel x = ViewPorts.Add(newviewerport);
                SelectedOverlay.LinkedViewport = x;
            }
        }

        public override void CancelEdit()
        {
            // The Guid is saved before the restore because the current selection is a wrapper
            // object, and the wrappers are resynced below. Guid.Empty stands for no selection.
            Guid savesel = SelectedViewPort?.Viewport.Guid ?? Guid.Empty;

            base.CancelEdit();

            // The restored model lists may differ from what the wrappers hold, so both collections
            // are resynced to them.
            ViewPorts.UpdateWrappedCollection(PagedViewport.PagedViewport.Viewports);
            Overlays.UpdateWrappedCollection(PagedViewport.PagedViewport.Overlays);

            foreach (ViewportViewModel vp in ViewPorts)
            {
                // Each viewport is reattached to the workbook after the restore.
                vp.Viewport.AttachSpreadsheetObjects(Workbook);
            }

            // If no viewport has the saved Guid, the selection becomes null.
            SelectedViewPort = ViewPorts.FirstOrDefault(vp => vp.Viewport?.Guid == savesel);
        }

        private void OnEditViewport()
        {
            SelectedViewPort.OnEdit();
        }

        private void PagedViewport_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // These names must match the property names raised by PagedViewportViewModel, or the
            // re-raise silently stops working.
            if (e.PropertyName == "ActiveOverlay")
            {
                OnPropertyChanged("SelectedOverlay");
                OnPropertyChanged("IsOverlaySelected");
            }
            if (e.PropertyName == "ActiveViewPort")
            {
                OnPropertyChanged("SelectedViewPort");
            }
        }

        private void OnAddOverlay()
        {
            // A new overlay starts at 50 by 50 with no click action.
            PagedViewportOverlay overlay = new PagedViewportOverlay
            {
                Width = 50,
                Height = 50,
                Action = PagedViewportOverlayAction.None
            };

            Overlays.Add(overlay);
        }

        private void OnDeleteOverlay()
        {
            Overlays.Remove(SelectedOverlay);
        }

        /// <summary>
        /// The new-style dialog is used when the setting is on, unless Shift is held at the moment
        /// of the call. Holding Shift therefore forces the other dialog.
        /// </summary>
        private bool UseVueUI => _ctx.Settings.UseNewGridTaskPane && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);

        private void OnAdd()
        {
            // The viewport comes from the model's factory. It is added to ViewPorts and selected
            // only if the dialog returns true.
            Viewport vp = PagedViewport.PagedViewport.Viewports.NewViewport();
            vp.Type = Viewport.Types.Range;
            if (FormExtensions.ShowDialog<IViewportEditor, IVueViewportEditor>(UseVueUI, f => { f.Viewport = vp; }) == true)
            {
                SelectedViewPort = ViewPorts.Add(vp);
            }
        }

        private void OnEdit()
        {
            // Runs whatever Edit command the selected viewport view model carries. EditViewport
            // instead calls that view model's OnEdit directly.
            SelectedViewPort.Edit.Execute(null);
        }

        private void OnDelete()
        {
            ViewPorts.Remove(SelectedViewPort);
        }

        public ICommand AddOverlay { get; set; }
        public ICommand DeleteOverlay { get; set; }
        public ICommand EditOverlay { get; set; }
        public ICommand Add { get; set; }
        public ICommand Delete { get; set; }
        public ICommand EditViewport { get; set; }
        public ICommand Edit { get; set; }

        public RangeViewModel NewViewPort { get; private set; }

        public PagedViewportViewModel PagedViewport { get; private set; }

        /// <summary>
        /// These properties are pass-throughs, so they show whatever collections SetPagedViewport
        /// last built on the wrapped model.
        /// </summary>
        public SyncedSerialisableObservableCollection<Viewport, ViewportViewModel> ViewPorts => PagedViewport.ViewPorts;

        public SyncedSerialisableObservableCollection<PagedViewportOverlay, ViewportOverlayViewModel> Overlays => PagedViewport.Overlays;

        public bool IsViewportSelected => SelectedViewPort != null;
        public bool IsOverlaySelected => SelectedOverlay != null;

        /// <summary>
        /// The value lives on the wrapped model. Setting it here also makes
        /// PagedViewport_PropertyChanged fire, so bindings can receive the same notification twice.
        /// </summary>
        public ViewportOverlayViewModel SelectedOverlay
        {
            get
            {
                return PagedViewport.ActiveOverlay;
            }
            set
            {
                if (PagedViewport.ActiveOverlay != value)
                {
                    PagedViewport.ActiveOverlay = value;
                    OnPropertyChanged("SelectedOverlay");
                    OnPropertyChanged("IsOverlaySelected");
                }
            }
        }

        /// <summary>
        /// The getter resolves the wrapped model's stored Guid, so it returns null when no viewport
        /// matches that Guid.
        /// </summary>
        public ViewportViewModel SelectedViewPort
        {
            get
            {
                return PagedViewport.ActiveViewPort;
            }
            set
            {
                if (PagedViewport.ActiveViewPort != value)
                {
                    PagedViewport.ActiveViewPort = value;
                    OnPropertyChanged("SelectedViewPort");
                    OnPropertyChanged("IsViewportSelected");
                }
            }
        }

        private string _searchTerm;

        public string SearchTerm
        {
            get => _searchTerm;
            set
            {
                if (_searchTerm != value)
                {
                    _searchTerm = value;
                    OnPropertyChanged("SearchTerm");
                }
            }
        }

        public ObservableCollection<ImageSource> SearchResults { get; private set; }

        /// <summary>
        /// Forwards to the wrapped model's Name, which ignores sets while it has no model.
        /// </summary>
        public string Name
        {
            get
            {
                return PagedViewport.Name;
            }
            set
            {
                if (value != Name)
                {
                    PagedViewport.Name = value;
                    OnPropertyChanged("Name");
                }
            }
        }

    }
}
