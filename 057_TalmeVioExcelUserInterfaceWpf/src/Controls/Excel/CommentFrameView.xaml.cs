using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;
using System.Drawing;
using TalmeVio.Model;
using TalmeVio.Excel.Model;
using TalmeVio.Resources;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.Interfaces;
using System.Windows.Media.Animation;
using WorkbookSet = TalmeVio.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.Wpf.Controls.Excel
{
    /// <summary>
    /// Interaction logic for CommentFrameView.xaml
    /// </summary>
    public partial class CommentFrameView : ExcelResizeableControl, ICommentFrame
    {
        ApplicationContext _ctx;

        /// <summary>
        /// This is the parameterless path. It resolves the context and workbook set from the
        /// service provider, registers as a dashboard control, and sets no DataContext here.
        /// </summary>
        public CommentFrameView() : base()
        {
            InitializeComponent();
            _ctx = ServiceProvider.Current.GetInstance<ApplicationContext>();
            _wbs = ServiceProvider.Current.GetInstance<WorkbookSet>();
            DashboardItemView.OnNewDashboardControl(this);
        }

        private void ViewModel_Edited(object sender, EventArgs e)
        {
            FormExtensions.OnUserInteractionOccurred();
            OnUpdatePlacement();
        }

        /// <summary>
        /// This is the explicit path. It sets its own view model and does not call
        /// DashboardItemView.OnNewDashboardControl.
        /// </summary>
        public CommentFrameView(ApplicationContext ctx, WorkbookSet wbs) : base()
        {
            InitializeComponent();

            _ctx = ctx;
            _wbs = wbs;
            DataContext = new CommentFrameViewModel(_ctx);
        }

        public CommentFrame CommentFrame
        {
            get { return ViewModel.CommentFrame; }
            set
            {
                // The view model is reset only when a different frame is assigned, so assigning
                // the same frame again does not rebuild it.
                if (ViewModel.CommentFrame != value)
                {
                    ViewModel.SetCommentFrame(value);
                }
            }
        }

        public CommentFrameViewModel ViewModel
        {
            // This returns null until the DataContext is a CommentFrameViewModel. RefreshComments
            // guards for that, but other members do not.
            get { return DataContext as CommentFrameViewModel; }
        }

        public override Guid Guid
        {
            get
            {
                if (CommentFrame != null)
                    return CommentFrame.Guid;
                return Guid.Empty;
            }
        }

        public override IFloatingObject FloatingObject
        {
            get
            {
                return CommentFrame;
            }
        }

        public void RefreshComments()
        {
            ViewModel?.RefreshComments();
        }

        public override bool DoDelete()
        {
            // Any answer other than Yes cancels. Nothing is cleared or removed before the user
            // confirms.
            if (MessageBox.Show(TextResources.GetString("deleteCommentFrameCheck"), TextResources.AddinName, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return false;
            }
            // referencing
            _ctx.Workbook.ClearRefreshFormula("commentframe", CommentFrame);
            // model
            foreach (TalmeVio.Model.Worksheet ws in _ctx.Workbook.Worksheets)
            {
                // The frame is removed from every worksheet that lists it, not just the first one
                // found.
                if (ws.CommentFrames.Contains(this.CommentFrame))
                    ws.CommentFrames.Remove(this.CommentFrame);
            }
            return true;
        }

        public override void HookViewModelEvents(ResizeableControlViewModel newvm)
        {
            var icvm = newvm as CommentFrameViewModel;
            if (icvm != null)
            {
                icvm.ViewSliceRequired += new EventHandler<EventArgs<CubeCommentViewModel>>(Vm_ViewSliceRequired);
                icvm.AfterCommentRefresh += new EventHandler(Vm_AfterCommentRefresh);
                icvm.Edited += new EventHandler(ViewModel_Edited);
            }
        }
        public override void UnhookViewModelEvents(ResizeableControlViewModel oldvm)
        {
            var oldicvm = oldvm as CommentFrameViewModel;
            if (oldicvm != null)
            {
                // New delegates to the same instance methods compare equal, so these lines detach
                // the handlers added in HookViewModelEvents.
                oldicvm.ViewSliceRequired -= new EventHandler<EventArgs<CubeCommentViewModel>>(Vm_ViewSliceRequired);
                oldicvm.AfterCommentRefresh -= new EventHandler(Vm_AfterCommentRefresh);
                oldicvm.Edited -= new EventHandler(ViewModel_Edited);
            }
        }

        /// <summary>
        /// Fires the SetShapeSize event when the size is changed programmatically. For example when auto-size text is changed.
        /// </summary>
        public event EventHandler<EventArgs<SizeF>> SetShapeSize;

        private void OnUpdateShapeSize(System.Drawing.SizeF newSize)
        {
            SetShapeSize?.Invoke(this, new EventArgs<SizeF>(newSize));
        }

        private void Vm_AfterCommentRefresh(object sender, EventArgs e)
        {
            FormExtensions.OnUserInteractionOccurred();
            if (ViewModel.AutoSize)
            {
                //Used deferred command to resize after the frame has been auto-sized
                Dispatcher.InvokeAsync(() =>
                {
                    // This takes the bottom edge of the list in this control's coordinates. It
                    // includes the title and scroll offsets, so it gives the height the shape
                    // needs.
                    var commentPos = _commentList.TranslatePoint(new System.Windows.Point(0, _commentList.ActualHeight), this).Y;
                    OnUpdateShapeSize(new SizeF((float)this.ActualWidth.DUIToPoints(), (float)commentPos.DUIToPoints()));

                }, DispatcherPriority.ContextIdle);
            }
        }

        private void Vm_ViewSliceRequired(object sender, EventArgs<CubeCommentViewModel> e)
        {
            ViewModel.CubeComments.Controller.ShowCommentFrameSource(CommentFrame, e.Data.Comment.Members, r =>
            {
                ((TalmeVio.Excel.Model.Range)r).Worksheet.ExcelWorksheet.Activate();
                ((TalmeVio.Excel.Model.Range)r).ExcelRange.Select();
            });
        }
    }
}
