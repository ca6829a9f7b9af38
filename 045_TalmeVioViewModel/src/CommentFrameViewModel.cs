/*
 * Presents one comment frame on a worksheet. It wraps the CommentFrame model, exposes the frame's
 * display settings as bindable properties, and holds the cube comments shown in it.
 * SetCommentFrame must be called before the frame-backed properties are read, because most of them
 * dereference CommentFrame. RefreshComments fetches the frame's comments through
 * CubeCommentController, records the connection used, fills CubeComments and raises
 * AfterCommentRefresh. The Refresh command, a confirmed edit and a detail dialog that reports
 * changes all end in RefreshComments.
 */
using System;
using System.Windows.Input;
using System.Windows.Threading;

using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.ViewModel.Forms;
using System.Windows.Forms;
using System.Drawing;
using Color = System.Drawing.Color;
using TalmeVio.Model;

#nullable enable

namespace TalmeVio.ViewModel
{
    public class CommentFrameViewModel : ResizeableControlViewModel
    {
        #region Fields
        private Connection? _conn;
        private DimensionSlicerHighlight? _slicerFormat;
        private CubeCommentsViewModel? _cubeComments;

        public event EventHandler? AfterCommentRefresh;
        #endregion

        public CommentFrameViewModel(ApplicationContext ctx) : base(ctx)
        {
            // Starts with an empty comment list so bindings have an object before any frame is set
            // or refreshed.
            CubeComments = new CubeCommentsViewModel(_ctx, null, null, false);
            ShowDetail = new RelayCommand((c) => OnShowDetail( c as CubeCommentViewModel));
            ViewSlice = new RelayCommand((c) => OnViewSliceRequired(c as CubeCommentViewModel));
            Refresh = new RelayCommand((_) => OnRefresh());
        }

        private void OnRefresh()
        {
            RefreshComments();
        }

        public event EventHandler<EventArgs<CubeCommentViewModel>>? ViewSliceRequired;
        private void OnViewSliceRequired(CubeCommentViewModel? c)
        {
            ViewSliceRequired?.Invoke(this, new(c!));
        }

        private void OnShowDetail(CubeCommentViewModel? c)
        {
            var edited = false;
            // The newer dialog is used when the setting is on, unless Shift is held at the moment
            // of the click; holding Shift falls back to the older dialog.
            var useVueUI = _ctx.Settings.UseNewGridTaskPane && !(System.Windows.Forms.Control.ModifierKeys == Keys.Shift);
            // The dialog is opened from a later dispatcher turn rather than inside the command
            // handler. The edited check runs after ShowDialog returns, within the same dispatched
            // action.
            Dispatcher.CurrentDispatcher.InvokeAsync(() =>
            {
                FormExtensions.ShowDialog<ICubeComments, IVueCubeComments>(useVueUI, 
                (f) => 
                {
                    // Hands the dialog the connection recorded by the most recent RefreshComments,
                    // together with the clicked comment.
                    f.SetContext(_conn!, c!);
                }, (f) =>
                {
                    edited = f.CommentsChanged;
                });
                if (edited)
                {
                    RefreshComments();
                }
            });
        }

        public void SetCommentFrame(CommentFrame frame)
        {
            // The same CommentFrame becomes the object under edit, so AcceptEdit and CancelEdit
            // act on it.
            EditingObject = CommentFrame = frame;
            LimitByHoursRange = new DoubleRangeViewModel(_ctx, CommentFrame.HourLimit, allowEmpty: true);

            // Registers the frame under the "commentframe" key so the workbook's refresh formula
            // refers to this frame.
            Workbook.SetRefreshFormula("commentframe", CommentFrame);
            // A null property name tells bindings that every property may have changed, since they
            // all read the newly set frame.
            OnPropertyChanged(null);
        }

        public Grid? Grid
        {
            get
            {
                // Looks up the grid by the frame's ReportGuid, which the editor sets when the
                // source is an object rather than a range.
                return Workbook.FindGrid(CommentFrame.ReportGuid);
            }
                
        }

        public Connection? Connection
        {
            get 
            {
                if (CommentFrame != null)
                {
                    // A range-sourced frame uses the workbook connection stored under its
                    // ConnectionID. An object-sourced frame uses the connection of its grid's
                    // report, or null when no grid matches.
                    if (CommentFrame.SourceRange != null)
                        return Workbook.Connections[CommentFrame.ConnectionID];
                    return Grid?.Report.Connection;
                }
                
                return null;
            }
        }

        #region Edit Mode

        public override void AcceptEdit()
        {
            base.AcceptEdit();
            // Syncs the range's UseRange flag with the LimitByHours checkbox before reading its
            // value, so the stored HourLimit follows the checkbox state.
            LimitByHoursRange.UseRange = LimitByHours;
            CommentFrame.HourLimit = LimitByHoursRange.GetVariable();
        }

        internal override void OnEdit()
        {
            // A cancelled or closed dialog gives false or null, and GetValueOrDefault treats null
            // as not confirmed, so nothing is reloaded.
            if (FormExtensions.ShowDialog<ICommentFrameEditor>((f) => f.CommentFrame = this).GetValueOrDefault())
            {
                // The frame's source may have changed in the editor, so the refresh formula is
                // re-registered before the comments are reloaded.
                Workbook.SetRefreshFormula("commentframe", CommentFrame);
                RefreshComments();
                OnPropertyChanged(null);
                OnEdited();
            }
        }
        #endregion

        #region Public Properties

        public ICommand ShowDetail { get; private set; }
        public ICommand ViewSlice { get; private set; }

        public CommentFrame CommentFrame
        {
            get;
            private set;
        }

        public DoubleRangeViewModel LimitByHoursRange
        {
            get;
            private set;
        }

        public bool NoLimit
        {
            get => !LimitByHours;
            // Any change to NoLimit is applied by clearing LimitByHours, whose setter raises the
            // notifications for both properties.
            set { if (NoLimit != value) { LimitByHours = false; } }
        }

        public bool LimitByHours
        {
            get => CommentFrame.LimitByHours;
            set
            {
                if (LimitByHours != value)
                {
                    CommentFrame.LimitByHours = value;
                    OnPropertyChanged(nameof(LimitByHours));
                    OnPropertyChanged(nameof(NoLimit));
                }
            }
        }

        /// <summary>
        /// True when the frame has no source range, or when no frame is set yet.
        /// </summary>
        public bool ShowSource => this.CommentFrame?.SourceRange == null;

        public String DetailsCaption
        {
            get
            {
                if (!string.IsNullOrEmpty(CommentFrame.DetailsCaption))
                    return CommentFrame.DetailsCaption;
                // An empty or null custom caption falls back to the localised
                // "commentFrameDetails" text. EditDetailsCaption exposes the raw value for
                // editing.
                return this.GetString("commentFrameDetails");
            }
        }

        public String EditDetailsCaption
        {
            get => CommentFrame.DetailsCaption;
            set
            {
                if (CommentFrame.DetailsCaption != value)
                {
                    CommentFrame.DetailsCaption = value;
                    OnPropertyChanged(nameof(EditDetailsCaption));
                    // DetailsCaption is derived from this value, so both names are raised.
                    OnPropertyChanged(nameof(DetailsCaption));
                }
            }
        }

        public bool ShowDetails
        {
            get => CommentFrame!.ShowDetails; set { if (ShowDetails != value) { CommentFrame.ShowDetails = value; OnPropertyChanged(nameof(ShowDetails)); } }
        }

        public bool HideUserName
        {
            get => CommentFrame!.HideUserName; set { if (HideUserName != value) { CommentFrame.HideUserName = value; OnPropertyChanged(nameof(HideUserName)); } }
        }

        public bool HideTime {get=>CommentFrame!.HideTime; set {if (HideTime!=value) {CommentFrame.HideTime=value; OnPropertyChanged(nameof(HideTime));}}}

        public bool HideCommentSlice
        {
            get => CommentFrame!.HideCommentSlice; set { if (HideCommentSlice != value) { CommentFrame.HideCommentSlice = value; OnPropertyChanged(nameof(HideCommentSlice)); } }
        }

        public bool ShowReplies
        {
            get => CommentFrame!.ShowReplies;
            set { if (ShowReplies != value) { CommentFrame.ShowReplies = value; OnPropertyChanged(nameof(ShowReplies)); } }
        }

        public bool AutoExpandReplies
        {
            get => CommentFrame!.AutoExpandReplies;
            set { if (AutoExpandReplies != value) { CommentFrame.AutoExpandReplies = value; OnPropertyChanged(nameof(AutoExpandReplies)); } }
        }

        public bool AutoSize
        {
            get => CommentFrame!.AutoSize; set { if (AutoSize != value) { CommentFrame.AutoSize = value; OnPropertyChanged(nameof(AutoSize)); } }
        }

        public bool ShowAddComment
        {
            get => CommentFrame!.ShowAddComment;
            set
            {
                if (ShowAddComment != value)
                {
                    CommentFrame.ShowAddComment = value;
                    OnPropertyChanged(nameof(ShowAddComment));
                }
            }
        }

        /// <summary>
        /// Adding comments needs both the frame option and the grid's permission. With no grid, for
        /// example on a range-sourced frame, only the frame option counts.
        /// </summary>
        public bool AllowAddComment => ShowAddComment && (Grid?.AllowComments ?? true);

        public FloatingObjectPlacement Placement
        {
            get => CommentFrame!.Placement;
            set { if (Placement != value) { CommentFrame.Placement = value; OnPropertyChanged(nameof(Placement)); } }
        }

        public bool PrintObject
        {
            get => CommentFrame!.PrintObject; set { if (PrintObject != value) { CommentFrame.PrintObject = value; OnPropertyChanged(nameof(PrintObject)); } }
        }

        private void OnAfterCommentRefresh()
        {
            AfterCommentRefresh?.Invoke(this, new EventArgs());
        }

        public void RefreshComments()
        {
            // A new controller is built on each refresh, bound to the current data engine and
            // workbook.
            CubeCommentController cc = new CubeCommentController(_ctx.DataEngine, Workbook);
            // Passing _conn as out lets the controller record the connection it used, which the
            // detail dialog needs later.
            CubeComments.UpdateComments(cc.GetCommentFrameComments(CommentFrame!, out _conn), ShowReplies, AutoExpandReplies);
            OnAfterCommentRefresh();
        }

        public string? Title
        {
            get => CommentFrame?.Title;
            set { if (Title != value) { CommentFrame!.Title = value; OnPropertyChanged(nameof(Title)); } }
        }

        public bool? ShowTitle
        {
            get => CommentFrame?.ShowTitle;
            // Reads as null while no frame is set, and writes are ignored then. Writing null
            // stores false.
            set { if (ShowTitle != value && CommentFrame != null) { CommentFrame.ShowTitle = value.GetValueOrDefault(); OnPropertyChanged(nameof(ShowTitle)); } }
        }

        public Color? BorderColor
        {
            get => CommentFrame?.BorderColor;
            // Writing null stores the default Color value; writes are ignored while no frame is
            // set.
            set { if (BorderColor != value && CommentFrame != null) { CommentFrame.BorderColor = value.GetValueOrDefault(); OnPropertyChanged(nameof(BorderColor)); } }
        }
        public int? BorderWidth
        {
            get => CommentFrame?.BorderWidth;
            // Writing null stores 0; writes are ignored while no frame is set.
            set { if (BorderWidth != value && CommentFrame != null) { CommentFrame.BorderWidth = value.GetValueOrDefault(); OnPropertyChanged(nameof(BorderWidth)); } }
        }

        private DimensionSlicerHighlight? SlicerFormat
        {
            get
            {
                // Slicer formatting is returned only while the workbook applies grid formats.
                // Otherwise the title properties below are all null.
                if (Workbook.GridFormats.ApplyFormat)
                {

                    if (_slicerFormat is null)
                        _slicerFormat = Workbook.GridFormats.GetDimensionSlicerHighlight(CommentFrame?.Title);
                    return _slicerFormat;
                }
                return null;
            }
        }

        public Color? TitleBackColour => SlicerFormat?.TitleFormat.BackColor;
        /// <summary>
        /// The title border colour is taken from the top border of the title format only.
        /// </summary>
        public Color? TitleBorderColour => SlicerFormat?.TitleFormat.Borders[Borders.BorderPositions.Top].Color;

        public CellFormat? TitleStyle => SlicerFormat?.TitleFormat;

        public CubeCommentsViewModel CubeComments
        {
            get => _cubeComments!; 
            private set 
            { 
                if ( _cubeComments != value)
                { 
                    _cubeComments = value; 
                    OnPropertyChanged(nameof(CubeComments)); 
                } 
            }
        }
        public ICommand? Refresh { get; private set; }
        #endregion
    }
}
