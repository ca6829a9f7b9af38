/*
 * A resizeable floating control that shows a comment frame in a Vue browser. Assigning a new
 * CommentFrame loads it into the view model, fills in a default border when none is set, and sets
 * up the browser's context menu and controller. View model events drive the rest. After a comment
 * refresh, an auto-sized frame measures the rendered comments, raises SetShapeSize and updates the
 * page. Edits request a placement update, and view slice requests select the comment's source
 * range in Excel. Deletion asks the user to confirm, then clears the frame's refresh formula and
 * removes the frame from any worksheet that holds it.
 */
using System;
using System.Drawing;
using System.Windows.Threading;
using System.Windows.Forms;
using TalmeVio.Excel.UserInterface.Wpf;
using TalmeVio.Excel.UserInterface.Wpf.Controls.Excel;
using TalmeVio.Model;
using TalmeVio.Resources;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Interfaces;
using TalmeVio.ViewModel.VueControllers;
using TalmeVio.Excel.UserInterface.Vue.VueControllers;
using ApplicationContext = TalmeVio.ViewModel.ApplicationContext;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;
using Worksheet = TalmeVio.Model.Worksheet;
using VueController = TalmeVio.Excel.UserInterface.Vue.VueControllers.VueController;

namespace TalmeVio.Excel.UserInterface.Vue.Controls.Excel
{
    /// <summary>
    /// Interaction logic for VueCommentFrame.xaml
    /// </summary>
    public partial class VueCommentFrame : ExcelResizeableControl, IVueCommentFrame
    {
        private ApplicationContext _ctx;
        /// <summary>
        /// Takes the context and workbook set from the service provider. Unlike the other
        /// constructor, it assigns no view model here.
        /// </summary>
        public VueCommentFrame()
        {
            InitializeComponent();
            _ctx = ServiceProvider.Current.GetInstance<ApplicationContext>();
            _wbs = ServiceProvider.Current.GetInstance<WorkbookSet>();
        }

        public VueCommentFrame(ApplicationContext ctx, WorkbookSet wbs)
        {
            InitializeComponent();
            _ctx = ctx;
            _wbs = wbs;
            // Each frame built this way gets its own view model as its DataContext.
            DataContext = new CommentFrameViewModel(_ctx);
        }

        public TalmeVio.Model.CommentFrame CommentFrame
        {
            get => ViewModel.CommentFrame;
            set
            {
                // Assigning the frame that is already set does nothing, so the browser is only set
                // up again when the frame changes.
                if (ViewModel.CommentFrame != value)
                {
                    ViewModel.SetCommentFrame(value);
                    // Only missing values are filled: the default is grey with zero alpha, so it
                    // is fully transparent, and the width is 1. Values already set are kept.
                    ViewModel.BorderColor = ViewModel.BorderColor ?? Color.FromArgb(0, 204, 204, 204);
                    ViewModel.BorderWidth = ViewModel.BorderWidth ?? 1;
                    Setup();
                }
            }
        }

        public CommentFrameViewModel ViewModel => DataContext as CommentFrameViewModel;
        private async void Setup()
        {
            await Dispatcher.CurrentDispatcher.InvokeAsync(async () =>
            {
                // Each setup creates a new controller around the current view model, and the
                // context menu is attached before the controller is given to the browser.
                var ctrl = new CommentFrameVueController(_ctx,new VueController(_ctx),ViewModel);
                await _vuebrowser.SetupContextMenu(this);
                await _vuebrowser.Setup(ctrl);
            });
        }

        public override Guid Guid
        {
            get
            {
                if (CommentFrame != null)
                {
                    return CommentFrame.Guid;
                }
                // With no frame assigned, the control reports Guid.Empty.
                return Guid.Empty;
            }
        }

        public override IFloatingObject FloatingObject => CommentFrame;
        public void RefreshComments()
        {
            ViewModel?.RefreshComments();
        }

        public override bool DoDelete()
        {
            // Any answer other than Yes cancels the delete and returns false, leaving the frame in
            // place.
            if (MessageBox.Show(TextResources.GetString("deleteCommentFrameCheck"), TextResources.AddinName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return false;
            }

            _ctx.Workbook.ClearRefreshFormula("commentframe", CommentFrame);
            // Every worksheet in the workbook is checked, so the frame is removed from whichever
            // sheet holds it.
            foreach (Worksheet ws in _ctx.Workbook.Worksheets)
            {
                if (ws.CommentFrames.Contains(CommentFrame)) { ws.CommentFrames.Remove(CommentFrame); }
            }
            return true;
        }

        public override void HookViewModelEvents(ResizeableControlViewModel newvm)
        {
            // Only a CommentFrameViewModel gets handlers; other view model types are ignored here
            // and in UnhookViewModelEvents.
            if (newvm is CommentFrameViewModel vm)
            {
                vm.ViewSliceRequired += Vm_ViewSliceRequired;
                vm.AfterCommentRefresh += Vm_AfterCommentRefresh;
                vm.Edited += Vm_Edited;
            }
        }

        private void Vm_Edited(object sender, EventArgs e)
        {
            TalmeVio.ViewModel.Forms.FormExtensions.OnUserInteractionOccurred();

            // An edit records user interaction and then asks for the control's placement to be
            // updated.
            OnUpdatePlacement();
        }

        public override void UnhookViewModelEvents(ResizeableControlViewModel oldvm)
        {
            if (oldvm is CommentFrameViewModel vm)
            {
                vm.ViewSliceRequired -= Vm_ViewSliceRequired;
                vm.AfterCommentRefresh -= Vm_AfterCommentRefresh;
                vm.Edited -= Vm_Edited;
            }
        }

        public event EventHandler<EventArgs<SizeF>> SetShapeSize;

        private void OnUpdateShapeSize(SizeF newSize)
        {
            // Subscribers receive the new width and height already converted to points.
            SetShapeSize?.Invoke(this, new EventArgs<SizeF>(newSize));
        }

        private void Vm_AfterCommentRefresh(object sender, EventArgs e)
        {
            TalmeVio.ViewModel.Forms.FormExtensions.OnUserInteractionOccurred();

            if (ViewModel.AutoSize)
            {
                // Queued at ContextIdle, so it runs after pending higher-priority dispatcher work
                // such as layout and rendering.
                Dispatcher.InvokeAsync(async () =>
                {
                    // eval turns the height string back into a number, so ExecuteScriptAsync
                    // returns an unquoted JSON number that Single.TryParse can read.
                    string script = "eval(document.getElementById('comments-container').getBoundingClientRect().height.toString());";

                    if (_vuebrowser.Browser.Source != null)
                    {
                        var heightstr = await _vuebrowser.Browser.ExecuteScriptAsync(script);
                        // If the result does not parse, no size change is raised.
                        if (Single.TryParse(heightstr, out float result))
                        {
                            int borderWidth = 0;
                            if (ViewModel.BorderWidth.HasValue)
                            {
                                // The border width is doubled to count both the top and bottom
                                // edges.
                                borderWidth = ViewModel.BorderWidth.Value * 2;
                            }
                            // The new height is the measured height plus 60 plus the doubled
                            // border, e.g. 200 + 60 + 2×2 = 264, before conversion to points. The
                            // width stays the control's current width.
                            OnUpdateShapeSize(new SizeF((float)this.ActualWidth.DUIToPoints(), (float)((double)(result + 60 + borderWidth)).DUIToPoints()));
                        }
                    }
                }, DispatcherPriority.ContextIdle);
            }
            // The page update runs whether or not AutoSize is set.
            UpdateBrowser();
        }

        private async void UpdateBrowser()
        {
            await Dispatcher.CurrentDispatcher.InvokeAsync(async () =>
            {
                // The update is skipped unless a browser exists, it has loaded a source and the
                // control is loaded. CompleteSetup is awaited before the update script runs.
                if (_vuebrowser.Browser != null)
                {
                    if (_vuebrowser.Browser.Source != null)
                    {
                        if (_vuebrowser.IsLoaded)
                        {
                            await _vuebrowser.CompleteSetup();
                            await _vuebrowser.Browser.ExecuteScriptAsync("window.updateCommentFrame()");
                        }
                    }
                }
            });
        }

        private void Vm_ViewSliceRequired(object sender, EventArgs<CubeCommentViewModel> e)
        {
            // The callback activates the range's worksheet before selecting it, because Excel only
            // selects ranges on the active sheet.
            ViewModel.CubeComments.Controller.ShowCommentFrameSource(CommentFrame, e.Data.Comment.Members, r => { ((TalmeVio.Excel.Model.Range)r).Worksheet.ExcelWorksheet.Activate(); ((TalmeVio.Excel.Model.Range)r).ExcelRange.Select(); });
        }
    }
}
