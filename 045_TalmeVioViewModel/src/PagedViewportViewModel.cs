/*
 * Presents a paged viewport, a resizable control that shows one active viewport at a time, with
 * clickable overlays on top. SetPagedViewport binds a model and builds synced wrapper collections
 * for its viewports and overlays. Overlays find their linked viewport wrapper by Guid, so the
 * viewport collection is built first. The active viewport is stored as a Guid on the model and
 * looked up through ViewPorts on each read. Clicking an overlay makes it active, raises
 * OutputRange outside edit mode, and then either switches the active viewport or raises LinkTo,
 * depending on the overlay's action. OnEdit opens the editor dialog on this instance, and Refresh
 * re-registers workbook refresh formulae.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using TalmeVio.Model;
using TalmeVio.Resources;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.ViewModel
{
    public class PagedViewportViewModel : ResizeableControlViewModel
    {
        public PagedViewportViewModel(ApplicationContext ctx)
            : this(ctx, null)
        {
        }

        /// <summary>
        /// With a null model, PagedViewport, ViewPorts and Overlays stay null until
        /// SetPagedViewport is called. In that state, the Name, colour and border getters fall back
        /// to defaults.
        /// </summary>
        public PagedViewportViewModel(ApplicationContext ctx, PagedViewport pagedviewport) : base(ctx)
        {
            if (pagedviewport != null)
            {
                SetPagedViewport(pagedviewport);
            }
            OverlayClicked = new RelayCommand(p => OnOverlayClicked(p));
        }

        /// <summary>
        /// Raised when an overlay is clicked outside edit mode.
        /// </summary>
        public event EventHandler OutputRange;

        private void OnOutputRange()
        {
            OutputRange?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Raised when an overlay whose action is LinkToUrl is clicked outside edit mode.
        /// </summary>
        public event EventHandler LinkTo;

        private void OnLinkTo()
        {
            LinkTo?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// The command parameter is expected to be the clicked overlay wrapper; any other object
        /// does nothing. The overlay becomes active even in edit mode, which lets the editor select
        /// it by clicking.
        /// </summary>
        private void OnOverlayClicked(object parm)
        {
            if (parm is ViewportOverlayViewModel overlay)
            {
                ActiveOverlay = overlay;

                // While editing, clicks only select and never raise output events.
                if (IsEditing == false)
                {
                    OnOutputRange();
                }

                switch (overlay.Overlay.Action)
                {
                    case PagedViewportOverlayAction.LinkToViewport:
                        // LinkedViewport may be null. In that case the active viewport is cleared
                        // to Guid.Empty.
                        ActiveViewPort = overlay.LinkedViewport;
                        break;
                    case PagedViewportOverlayAction.LinkToUrl:
                        if (IsEditing == false)
                        {
                            OnLinkTo();
                        }
                        break;
                    default:
                        break;
                }

                // re-assess the label/image in all overlays
                foreach (var ovl in Overlays)
                {
                    ovl.OnPropertyChanged("RenderImage");
                }
            }
        }

        private RangeViewModel _outputOverlayRange;

        public RangeViewModel OutputOverlayRange
        {
            get => _outputOverlayRange;
            set
            {
                if (_outputOverlayRange != value)
                {
                    _outputOverlayRange = value;
                    OnPropertyChanged("OutputOverlayRange");
                }
            }
        }

        private ViewportOverlayViewModel _activeOverlay;

        public ViewportOverlayViewModel ActiveOverlay
        {
            get
            {
                return _activeOverlay;
            }
            set
            {
                if (_activeOverlay != value)
                {
                    _activeOverlay = value;
                    OnPropertyChanged("ActiveOverlay");
                }
            }
        }

        public PagedViewport PagedViewport { get; private set; }

        public override string Name
        {
            get
            {
                // Without a model, the name falls back to a localized resource string.
                return PagedViewport?.Name ?? TextResources.GetString("pagedViewPort");
            }
            set
            {
                if (PagedViewport != null && Name != value)
                {
                    PagedViewport.Name = value;
                    OnPropertyChanged("Name");
                }
            }
        }


        public override string Caption
        {
            get => Name;
            // Caption is an alias for Name. Setting it raises change notifications for both.
            set
            {
                if (Caption != value)
                {
                    Name = value;
                    OnPropertyChanged("Caption");
                }
            }
        }

        public System.Drawing.Color BorderColor
        {
            get { return PagedViewport?.BorderColor ?? System.Drawing.Color.Transparent; }
            set
            {
                if (PagedViewport.BorderColor != value)
                {
                    PagedViewport.BorderColor = value;
                    OnPropertyChanged("BorderColor");
                }
            }
        }

        public int BorderRadius
        {
            get { return PagedViewport?.BorderRadius ?? 0; }
            set
            {
                if (PagedViewport.BorderRadius != value)
                {
                    PagedViewport.BorderRadius = value;
                    OnPropertyChanged("BorderRadius");
                }
            }
        }

        public int BorderWidth
        {
            get { return PagedViewport?.BorderWidth ?? 0; }
            set
            {
                if (PagedViewport.BorderWidth != value)
                {
                    PagedViewport.BorderWidth = value;
                    OnPropertyChanged("BorderWidth");
                }
            }
        }

        public System.Drawing.Color BackgroundColor
        {
            get { return PagedViewport?.BackColor ?? System.Drawing.Color.Transparent; }
            set
            {
                if (PagedViewport.BackColor != value)
                {
                    PagedViewport.BackColor = value;
                    OnPropertyChanged("BackgroundColor");
                }
            }
        }

        public bool PrintObject
        {
            get { return PagedViewport.PrintObject; }
            set
            {
                if (PrintObject != value)
                {
                    PagedViewport.PrintObject = value;
                    OnPropertyChanged("PrintObject");
                }
            }
        }

        public FloatingObjectPlacement Placement
        {
            get { return PagedViewport.Placement; }
            set
            {
                if (Placement != value)
                {
                    PagedViewport.Placement = value;
                    OnPropertyChanged("Placement");
                }
            }
        }

        public bool HasActiveViewPort => ActiveViewPort != null;

        /// <summary>
        /// The getter searches ViewPorts linearly for the wrapper whose Guid matches the model's
        /// ActiveViewportGuid. It returns null when ViewPorts is not built or nothing matches.
        /// </summary>
        public ViewportViewModel ActiveViewPort
        {
            get
            {
                if (ViewPorts != null)
                {
                    return ViewPorts.FirstOrDefault(vm => vm.Viewport.Guid == PagedViewport.ActiveViewportGuid);
                }
                else
                {
                    return null;
                }
            }

            set
            {
                // Null is stored as Guid.Empty.
                Guid vpguid = Guid.Empty;

                if (value != null)
                {
                    vpguid = value.Viewport.Guid;
                }

                if (PagedViewport.ActiveViewportGuid != vpguid)
                {
                    PagedViewport.ActiveViewportGuid = vpguid;

                    //set the viewport to full size because here, with paged viewports you only get one.
                    if (PagedViewport.ActiveViewport != null)
                    {
                        // The model resolves the new Guid to a viewport, which is stretched to the
                        // paged viewport's far edges while keeping its offset. For example, a
                        // width of 400 with Left 10 gives 390, and Height is derived from Top the
                        // same way.
                        PagedViewport.ActiveViewport.Width = PagedViewport.Width - PagedViewport.ActiveViewport.Left;
                        PagedViewport.ActiveViewport.Height = PagedViewport.Height - PagedViewport.ActiveViewport.Top;
                    }

                    if (value != null)
                    {
                        // The new active viewport takes on this control's move and size state.
                        // ViewPorts_ItemPropertyChanged carries changes back the other way.
                        value.MoveSizeEnabled = MoveSizeEnabled;
                    }

                    OnPropertyChanged("ActiveViewPort");
                    OnPropertyChanged("HasActiveViewPort");
                }
            }
        }

        public SyncedSerialisableObservableCollection<Viewport, ViewportViewModel> ViewPorts { get; set; }
        public SyncedSerialisableObservableCollection<PagedViewportOverlay, ViewportOverlayViewModel> Overlays { get; set; }

        public void SetPagedViewport(PagedViewport value)
        {
            PagedViewport = value;

            // Each viewport wrapper gets an Edit command that opens this control's editor, and
            // shares this control's Delete and Copy commands.
            ViewPorts = new SyncedSerialisableObservableCollection<Viewport, ViewportViewModel>(
                PagedViewport.Viewports,
                v => new ViewportViewModel(_ctx, v) { Edit = new RelayCommand(_ => OnEdit()), Delete = Delete, Copy = Copy },
                vm => vm.Viewport
            );

            // A viewport can report a change to MoveSizeEnabled; this subscription carries it up
            // to this control.
            ViewPorts.ItemPropertyChanged += ViewPorts_ItemPropertyChanged;

            // Each overlay wrapper looks up its linked viewport wrapper by ViewportGuid, so
            // ViewPorts must already exist. If no viewport matches, the link is null. The overlay
            // copies IsEditing once, at the time it is created.
            Overlays = new SyncedSerialisableObservableCollection<PagedViewportOverlay, ViewportOverlayViewModel>(
                PagedViewport.Overlays,
                v => { return new ViewportOverlayViewModel(_ctx, v, ViewPorts.FirstOrDefault(vp => vp.Viewport.Guid == v.ViewportGuid)) { IsEditing = IsEditing }; },
                vm => vm.Overlay
            );

            // The callback writes the chosen range back to the model.
            OutputOverlayRange = new RangeViewModel(_ctx, value.OutputOverlayRange, true, (r) => value.OutputOverlayRange = r);

            // notify everything changed
            OnPropertyChanged(null);
        }

        private bool _isEditing;

        public bool IsEditing
        {
            get => _isEditing;
            set
            {
                if (_isEditing != value)
                {
                    _isEditing = value;
                    OnPropertyChanged("IsEditing");
                }
            }
        }

        /// <summary>
        /// Copies a viewport's move and size state up to this control, keeping the two in step.
        /// </summary>
        private void ViewPorts_ItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "MoveSizeEnabled")
            {
                MoveSizeEnabled = ((ViewportViewModel)sender).MoveSizeEnabled;
            }
        }

        /// <summary>
        /// The active overlay is cleared before the dialog opens. Refresh runs only if the dialog
        /// returns true. IsEditing is reset to false afterwards, whatever the result.
        /// </summary>
        internal override void OnEdit()
        {
            ActiveOverlay = null;

            if (FormExtensions.ShowDialog<IPagedViewportEditor, IVuePagedViewportEditor>(UseViewUI, f =>
            {
                f.Init();
                f.PagedViewportViewModel = this;
            }) == true)
            {
                OnEdited();
                Refresh();
            }
            IsEditing = false;
        }

        public ICommand OverlayClicked { get; set; }

        /// <summary>
        /// Refreshes only the active viewport. When canSetFormula is true, it registers a refresh
        /// formula for the paged viewport and for each viewport that has a driving range.
        /// </summary>
        public void Refresh(bool canSetFormula = true)
        {
            if (ActiveViewPort != null)
            {
                ActiveViewPort.Refresh(true, canSetFormula);
            }

            // we also need to set refresh formulae on the viewports.  
            if (PagedViewport != null)
            {
                if (canSetFormula)
                {
                    Workbook.SetRefreshFormula("pagedviewport", PagedViewport);

                    foreach (Viewport vp in PagedViewport.Viewports)
                    {
                        if (ViewportViewModel.ViewportHasDrivingRange(vp))
                        {
                            Workbook.SetRefreshFormula("viewport", vp);
                        }
                    }
                }
            }
            // A null property name tells bindings that every property may have changed.
            OnPropertyChanged(null);
        }

    }
}
