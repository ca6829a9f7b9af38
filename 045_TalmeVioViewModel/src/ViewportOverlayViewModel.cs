/*
 * Wraps one overlay of a paged viewport for binding. Most properties read and write straight
 * through to the PagedViewportOverlay model and notify themselves plus any property derived from
 * them. The constructor builds range pickers for the link target, image range and tooltip, whose
 * callbacks write the user's choices back to the model, and a synced collection of output
 * parameters. The click action is exposed both as the Action enum and as three radio-style
 * booleans. Position combines an alignment with margins, and changing alignment zeroes the margin
 * that no longer applies. RenderImage chooses between a bitmap of a cell range and the stored
 * image.
 */
using System.Drawing;
using System;
using TalmeVio.Model;
using TalmeVio.Resources;

namespace TalmeVio.ViewModel
{
    public class ViewportOverlayViewModel : SerialisableObjectViewModelBase
    {
        /// <summary>
        /// Assigning LinkedViewport goes through its setter. A non-null wrapper rewrites the
        /// model's ViewportGuid. Null leaves the Guid untouched, because the backing field is
        /// already null and the setter sees no change.
        /// </summary>
        public ViewportOverlayViewModel(ApplicationContext ctx, PagedViewportOverlay overlay, ViewportViewModel linkedViewport) : base(ctx)
        {
            Overlay = overlay;
            LinkedViewport = linkedViewport;
            Label = new DashboardLabelViewModel(_ctx, overlay.Label);
            LinkToRange = new RangeViewModel(_ctx, overlay.LinkToRange, true, (r) => overlay.LinkToRange = r);
            ImageRange = new RangeViewModel(_ctx, overlay.ImageRange, true, (r) => overlay.ImageRange = r);
            // A variable that is not an IVariable<string> is stored as null by the as-cast. The
            // tooltip flags are re-raised so bindings pick up the new text.
            Tooltip = new StringRangeViewModel(_ctx, overlay.Tooltip, true, r =>
            {
                overlay.Tooltip = r as IVariable<string>;
                OnPropertyChanged("HasTooltip");
                OnPropertyChanged("TooltipValue");
            });

            // Keeps wrappers for the overlay's output parameters in step with the model's list.
            Outputs = new SyncedSerialisableObservableCollection<OutputParameter, ViewportOutputViewModel>(
                overlay.Outputs,
                m => { return new ViewportOutputViewModel(_ctx, m); },
                vm => vm.Output);
        }

        public PagedViewportOverlay Overlay { get; private set; }

        public DashboardLabelViewModel  Label { get; private set; }

        /// <summary>
        /// Has no storage of its own and is simply the inverse of IsImage. The IsImage setter
        /// raises IsLabel's notification.
        /// </summary>
        public bool IsLabel
        {
            get => IsImage == false;
            set
            {
                IsImage = !value;
            }
        }

        public SyncedSerialisableObservableCollection<OutputParameter, ViewportOutputViewModel> Outputs { get; private set; }

        /// <summary>
        /// This flag and the two below are derived from Action, so every setter notifies all three.
        /// Setting one to true selects its action.
        /// </summary>
        public bool IsClickNone
        {
            get
            {
                return Overlay.Action == PagedViewportOverlayAction.None;
            }
            set
            {
                if (IsClickNone != value)
                {
                    Overlay.Action = PagedViewportOverlayAction.None;
                    OnPropertyChanged("IsClickNone");
                    OnPropertyChanged("IsClickLinkto");
                    OnPropertyChanged("IsClickViewport");
                }
            }
        }

        public string Name
        {
            get
            {
                return Overlay.Name;
            }
            set
            {
                if (Name != value)
                {
                    Overlay.Name = value;
                    OnPropertyChanged("Name");
                }
            }
        }

        public bool IsClickViewport
        {
            get
            {
                return Overlay.Action == PagedViewportOverlayAction.LinkToViewport;
            }
            set
            {
                if (IsClickViewport != value)
                {
                    Overlay.Action = PagedViewportOverlayAction.LinkToViewport;
                    OnPropertyChanged("IsClickViewport");
                    OnPropertyChanged("IsClickLinkto");
                    OnPropertyChanged("IsClickNone");
                }
            }
        }

        public bool IsClickLinkto
        {
            get
            {
                return Overlay.Action == PagedViewportOverlayAction.LinkToUrl;
            }
            set
            {
                if (IsClickLinkto != value)
                {
                    Overlay.Action = PagedViewportOverlayAction.LinkToUrl;
                    OnPropertyChanged("IsClickLinkto");
                    OnPropertyChanged("IsClickViewport");
                    OnPropertyChanged("IsClickNone");
                }
            }
        }

        /// <summary>
        /// Notifies the three click flags as well, because they are read from the same value.
        /// </summary>
        public PagedViewportOverlayAction Action
        {
            get
            {
                return Overlay.Action;
            }
            set
            {
                if (Overlay.Action != value)
                {
                    Overlay.Action = value;
                    OnPropertyChanged("Action");
                    OnPropertyChanged("IsClickLinkto");
                    OnPropertyChanged("IsClickNone");
                    OnPropertyChanged("IsClickViewport");
                }
            }
        }

        public bool IsImage
        {
            get
            {
                return Overlay.IsImage;
            }
            set
            {
                if (Overlay.IsImage != value)
                {
                    Overlay.IsImage = value;
                    OnPropertyChanged("IsImage");
                    OnPropertyChanged("IsLabel");
                }
            }
        }

        public bool IsImageRange
        {
            get
            {
                return Overlay.IsImageRange;
            }
            set
            {
                if (IsImageRange != value)
                {
                    Overlay.IsImageRange = value;
                    OnPropertyChanged("IsImageRange");
                }
            }
        }

        /// <summary>
        /// Computed on every read and not cached. A valid image range yields a bitmap of that
        /// range; otherwise the stored Image is returned, which may be null. RefreshImage and
        /// overlay clicks raise its notification to force a re-read.
        /// </summary>
        public System.Drawing.Image RenderImage
        {
            get
            {
                if (IsImageRange == true)
                {
                    if (ImageRange?.Range?.IsValid ?? false)
                    {
                        return ImageRange.Range.GetBitmap();
                    }
                }

                return Image;
            }
        }

        public System.Drawing.Image Image
        {
            get
            {
                return Overlay.Image;
            }
            set
            {
                if (Overlay.Image != value)
                {
                    Overlay.Image = value;
                    OnPropertyChanged("Image");
                    OnPropertyChanged("RenderImage");
                }
            }

        }

        /// <summary>
        /// Only affects later Width and Height sets; turning it on does not resize the overlay.
        /// </summary>
        public bool KeepRatio
        {
            get
            {
                return Overlay.KeepRatio;
            }
            set
            {
                if (Overlay.KeepRatio != value)
                {
                    Overlay.KeepRatio = value;
                    OnPropertyChanged("KeepRatio");
                }
            }
        }

        private ViewportViewModel _linkedViewport;

        public ViewportViewModel LinkedViewport
        {
            get
            {
                return _linkedViewport;
            }
            set
            {
                if (_linkedViewport != value)
                {
                    _linkedViewport = value;

                    if (value != null)
                    {
                        // The Guid is persisted on the model so that SetPagedViewport can re-link
                        // the overlay when it rebuilds its wrappers.
                        Overlay.ViewportGuid = _linkedViewport.Viewport.Guid;
                    }
                    else
                    {
                        Overlay.ViewportGuid = Guid.Empty;
                    }

                    OnPropertyChanged("LinkedViewport");

                }
            }
        }

        public double BottomMargin
        {
            get
            {
                return Overlay.BottomMargin;
            }
            set
            {
                if (Overlay.BottomMargin != value)
                {
                    Overlay.BottomMargin = value;
                    OnPropertyChanged("BottomMargin");
                }
            }
        }



        /// <summary>
        /// Only the margins on the anchored sides can be edited. Center anchors top and left, Right
        /// anchors right only, and Bottom anchors bottom only.
        /// </summary>
        public bool CanSetTop => VAlignment == PagedViewportOverlayVerticalAlignment.Top || VAlignment == PagedViewportOverlayVerticalAlignment.Center;
        public bool CanSetLeft => HAlignment == PagedViewportOverlayHorizontalAlignment.Left || HAlignment == PagedViewportOverlayHorizontalAlignment.Center;
        public bool CanSetRight => HAlignment == PagedViewportOverlayHorizontalAlignment.Right;
        public bool CanSetBottom => VAlignment == PagedViewportOverlayVerticalAlignment.Bottom;


        public PagedViewportOverlayVerticalAlignment VAlignment
        {
            get
            {
                return Overlay.VAlignment;
            }
            set
            {
                if (Overlay.VAlignment != value)
                {
                    Overlay.VAlignment = value;
                    OnPropertyChanged("VAlignment");

                    // For example, switching to Bottom zeroes TopMargin, while switching to Top or
                    // Center zeroes BottomMargin. The margin setter raises its own notification.
                    if (VAlignment == PagedViewportOverlayVerticalAlignment.Bottom)
                    {
                        TopMargin = 0;
                    }
                    else
                    {
                        BottomMargin = 0;
                    }

                    OnPropertyChanged("CanSetTop");
                    OnPropertyChanged("CanSetBottom");
                }
            }
        }

        private RangeViewModel _tooltip;

        public RangeViewModel Tooltip
        {
            get => _tooltip;
            set
            {
                if (_tooltip != value)
                {
                    _tooltip = value;
                    OnPropertyChanged("Tooltip");
                }
            }
        }

        public string TooltipValue => Overlay.Tooltip?.Value;

        /// <summary>
        /// False when there is no tooltip variable, because TooltipValue is then null.
        /// </summary>
        public bool HasTooltip => !TooltipValue.IsNullOrEmpty();

        public PagedViewportOverlayHorizontalAlignment HAlignment
        {
            get
            {
                return Overlay.HAlignment;
            }
            set
            {
                if (Overlay.HAlignment != value)
                {
                    Overlay.HAlignment = value;
                    OnPropertyChanged("HAlignment");

                    // Mirrors the vertical case: Right zeroes LeftMargin, and Left or Center
                    // zeroes RightMargin.
                    if (HAlignment == PagedViewportOverlayHorizontalAlignment.Right)
                    {
                        LeftMargin = 0;
                    }
                    else
                    {
                        RightMargin = 0;
                    }

                    OnPropertyChanged("CanSetRight");
                    OnPropertyChanged("CanSetLeft");
                }
            }
        }

        public double TopMargin
        {
            get
            {
                return Overlay.TopMargin;
            }
            set
            {
                if (Overlay.TopMargin != value)
                {
                    Overlay.TopMargin = value;
                    OnPropertyChanged("TopMargin");
                }
            }
        }

        public double RightMargin
        {
            get
            {
                return Overlay.RightMargin;
            }
            set
            {
                if (Overlay.RightMargin != value)
                {
                    Overlay.RightMargin = value;
                    OnPropertyChanged("RightMargin");
                }
            }
        }

        /// <summary>
        /// Forces bindings to re-read RenderImage, for example after the image range's cells have
        /// changed.
        /// </summary>
        public void RefreshImage()
        {
            OnPropertyChanged("RenderImage");
        }

        public double LeftMargin
        {
            get
            {
                return Overlay.LeftMargin;
            }
            set
            {
                if (Overlay.LeftMargin != value)
                {
                    Overlay.LeftMargin = value;
                    OnPropertyChanged("LeftMargin");
                }
            }
        }

        public double Width
        {
            get
            {
                return Overlay.Width;
            }
            set
            {
                if (Overlay.Width != value)
                {
                    Overlay.Width = value;
                    OnPropertyChanged("Width");

                    // With KeepRatio on and a 200 by 100 image, setting Width to 80 gives Height =
                    // 100 / 200 * 80 = 40. The double cast prevents integer division, which would
                    // give 0. Height is written to the model directly so that its setter does not
                    // recompute Width.
                    if (KeepRatio && Image != null)
                    {
                        value = (double)Image.Height / Image.Width * value;

                        Overlay.Height = value;
                        OnPropertyChanged("Height");
                    }
                }
            }
        }

        private RangeViewModel _imageRange;


        public RangeViewModel ImageRange
        {
            get => _imageRange;
            set
            {
                if (_imageRange != value)
                {
                    _imageRange = value;
                    OnPropertyChanged("ImageRange");
                }
            }
        }

        private RangeViewModel _linkToRange;

        public RangeViewModel LinkToRange
        {
            get => _linkToRange;
            set
            {
                if (_linkToRange != value)
                {
                    _linkToRange = value;
                    OnPropertyChanged("LinkToRange");
                }
            }
        }

        public double Height
        {
            get
            {
                return Overlay.Height;
            }
            set
            {
                if (Overlay.Height != value)
                {
                    Overlay.Height = value;
                    OnPropertyChanged("Height");

                    if (KeepRatio && Image != null)
                    {
                        // The inverse of the Width case: with the same 200 by 100 image, Height 40
                        // gives Width = 200 / 100 * 40 = 80.
                        value = (double)Image.Width / Image.Height * value;

                        Overlay.Width = value;
                        OnPropertyChanged("Width");
                    }
                }
            }
        }

        /// <summary>
        /// Set by PagedViewportViewModel when the wrapper is created; it is not updated if the
        /// parent's IsEditing changes later.
        /// </summary>
        public bool IsEditing { get; internal set; }
    }
}
