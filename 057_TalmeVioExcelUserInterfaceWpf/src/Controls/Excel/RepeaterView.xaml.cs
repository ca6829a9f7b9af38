using TalmeVio.Excel.Model;
using TalmeVio.Excel.Publication;
using TalmeVio.Model;
using TalmeVio.View;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.Interfaces;
using System;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WorkbookSet = TalmeVio.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.Wpf.Controls.Excel
{
    /// <summary>
    /// Interaction logic for RepeaterView.xaml
    /// </summary>
    public partial class RepeaterView : UserControl, IRepeater
    {
        private ViewModel.ApplicationContext _ctx;
        public RepeaterView()
        {
            // The parameterless constructor leaves DataContext unset, so the view model must be
            // assigned later; until then, members that dereference ViewModel throw.
            Init(ServiceProvider.Current.GetInstance<ViewModel.ApplicationContext>(), ServiceProvider.Current.GetInstance<WorkbookSet>());
            DashboardItemView.OnNewDashboardControl(this);
        }

        public void AfterPrintUserControl(Graphics g, bool fromResize)
        {
        }

        public bool PrintUserControl(Graphics g)
        {
            return false;
        }

        /// <summary>
        /// This constructor creates its own view model. Assigning DataContext after Init makes the
        /// handler wire events and refresh immediately.
        /// </summary>
        public RepeaterView(ViewModel.ApplicationContext ctx, WorkbookSet wbs)
        {
            Init(ctx, wbs);
            RepeaterViewModel rvm = new ViewModel.RepeaterViewModel(ctx);
            this.DataContext = rvm;
        }

        private void Init(ViewModel.ApplicationContext ctx, WorkbookSet wbs)
        {
            _ctx = ctx;
            _wbs = wbs;

            // InitializeComponent runs before the DataContextChanged subscription, so any context
            // set by the XAML does not trigger wiring.
            InitializeComponent();
            this.DataContextChanged += this.RepeaterView_DataContextChanged;
        }

        public bool PrintObject
        {
            get { return ViewModel.Repeater.PrintObject; }
        }

        public event EventHandler PrintObjectChanged;
        private void OnPrintObjectChanged()
        {
            PrintObjectChanged?.Invoke(this, new EventArgs());
        }

        private void RepeaterView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue != null)
            {
                // A hard cast is used: a DataContext that is not a RepeaterViewModel throws here
                // instead of being ignored.
                var vmOld = (RepeaterViewModel)e.OldValue;
                vmOld.DeleteRequested -= this.Vm_DeleteRequested;
                vmOld.PropertyChanged -= this.Vm_PropertyChanged;
                vmOld.CopyRequested -= this.Vm_CopyRequested;
                vmOld.Edited -= this.Vm_Edited;
                vmOld.LinkActivateRequired -= this.Vm_LinkActivateRequired;
                vmOld.RefreshRequired -= this.Vm_RefreshRequired;
            }

            if (e.NewValue != null)
            {
                var vm = (RepeaterViewModel)e.NewValue;
                vm.DeleteRequested += this.Vm_DeleteRequested;
                vm.PropertyChanged += this.Vm_PropertyChanged;
                vm.CopyRequested += this.Vm_CopyRequested;
                vm.Edited += this.Vm_Edited;
                vm.LinkActivateRequired += this.Vm_LinkActivateRequired;
                vm.RefreshRequired += this.Vm_RefreshRequired;

                RefreshRepeater();
            }
        }

        private void Vm_RefreshRequired(object sender, EventArgs e)
        {
            // The workbook refreshes the repeater first, then the reports are refreshed through a
            // UI hook event.
            _ctx.Workbook.RefreshRepeater(this.Repeater);

            //Need to refresh reports as well
            DependencyInjection.OnUiHookEvent(this, "RefreshRequiredReports", _ctx.Workbook);
        }
 
        private void Vm_LinkActivateRequired(object sender, LinkActivateRequiredEventArgs e)
        {
            OnLinkActivateRequired(sender, e);
        }

        private void Vm_Edited(object sender, EventArgs e)
        {
            FormExtensions.OnUserInteractionOccurred();
            this.OnUpdatePlacement();
            this.OnPrintObjectChanged();
        }

        private void Vm_CopyRequested(object sender, EventArgs e)
        {
            // The size is pushed to the host before the copy is raised, so the copy uses current
            // dimensions.
            this.OnUpdateSize();
            this.OnCopy();
        }

        private void Vm_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // A null property name means every property changed, which is treated as a data
            // change.
            if (e.PropertyName == "MoveSizeEnabled")
                this.OnMoveSizeToggled();
            else if (e.PropertyName == null)
                this.OnDataChanged();
        }

        private void Vm_DeleteRequested(object sender, EventArgs e)
        {
            this.Delete();
        }
        /// <summary>
        /// Get the viewmodel for this view
        /// </summary>
        public RepeaterViewModel ViewModel
        {
            get { return this.DataContext as RepeaterViewModel; }
        }
        /// <summary>
        /// The Repeater business object for this control
        /// </summary>
        public Repeater Repeater
        {
            get { return this.ViewModel?.Repeater; }
            
            set
            {
                if (this.ViewModel != null)
                    this.ViewModel.Repeater = value;
            }
        }

        /// <summary>
        /// ask the move size setting of this control
        /// </summary>
        public bool IsMoveSizeEnabled
        {
            // The getter throws without a view model, while the setter quietly ignores the value.
            get { return ViewModel.MoveSizeEnabled; }
            set
            {
                if (ViewModel != null)
                    ViewModel.MoveSizeEnabled = value;
            }
        }
        /// <summary>
        /// If true the this control is embaded in a sheet for printing
        /// </summary>
        public bool IsEmbeddedInSheet { get; set; }
        /// <summary>
        /// Return the floating object - i.e. the repeater
        /// </summary>
        public IFloatingObject FloatingObject { get { return Repeater; } }

        public bool FillWindow { get { return false; } }
        /// <summary>
        /// Get the guid of the repeater
        /// </summary>
        public new Guid Guid
        {
            // Returns Guid.Empty when there is no repeater, instead of throwing.
            get { return this.Repeater == null ? Guid.Empty : this.Repeater.Guid; }
        }
        /// <summary>
        /// Return the top left cell of this repeater (only valid in sheet mode)
        /// </summary>
        public TalmeVio.Model.Range TopLeftCell
        {
            get { return OnGetTopLeftCell(); }
        }
        /// <summary>
        /// Fire the GetTopLeftCell event
        /// </summary>
        private TalmeVio.Model.Range OnGetTopLeftCell()
        {
            // The handler is copied before the call so an unsubscribe in between cannot cause a
            // null call. Returns null when no host answers.
            EventHandler<EventArgsWithReturnValue<TalmeVio.Model.Range>> eh = this.GetTopLeftCell;
            if (eh != null)
            {
                EventArgsWithReturnValue<TalmeVio.Model.Range> e = new EventArgsWithReturnValue<TalmeVio.Model.Range>();
                eh(this, e);
                return e.Value;
            }
            return null;
        }
        /// <summary>
        /// Fire the UpdatePlacement event
        /// </summary>
        private void OnUpdatePlacement()
        {
            UpdatePlacement?.Invoke(this, new EventArgs());
        }

        public event EventHandler<LinkActivateRequiredEventArgs> LinkActivateRequired;

        private void OnLinkActivateRequired(object sender, LinkActivateRequiredEventArgs e)
        {
            LinkActivateRequired?.Invoke(sender, e);
        }

        public event EventHandler DataChanged;
        public event EventHandler Deleted;
        public event EventHandler<EventArgs<Guid>> Copy;
        public event EventHandler MoveSizeToggled;
        public event EventHandler UpdateSize;
        public event EventHandler<EventArgsWithReturnValue<TalmeVio.Model.Range>> GetTopLeftCell;
        public event EventHandler<EventArgs<SizeF>> IncreaseShapeSize;
        public event EventHandler UpdatePlacement;

        public void RefreshRepeater()
        {
            this.ViewModel.RefreshRepeater();
            // While the view model is still refreshing, DataChanged is held back so hosts are not
            // notified of partial data.
            if (!this.ViewModel.InRefresh)
                this.OnDataChanged();
        }

        public void RedrawRepeater()
        {
            this.ViewModel.RedrawRepeater();
            if (!this.ViewModel.InRefresh)
                this.OnDataChanged();
        }

        private void OnDataChanged()
        {
            DataChanged?.Invoke(this, new EventArgs());
        }

        public void OnMove(PointF pos)
        {
            if (Repeater != null)
            {
                Repeater.Left = pos.X;
                Repeater.Top = pos.Y;
            }
        }

        public void OnResize(SizeF size)
        {
            if (Repeater != null)
            {
                Repeater.Width = size.Width;
                Repeater.Height = size.Height;
            }
        }

        /// <summary>
        /// Cleanup order: the repeater sheets, then linked reports, then the worksheet entry, then
        /// the refresh formula; Deleted fires last, once the model is gone.
        /// </summary>
        public bool Delete()
        {
            if (System.Windows.MessageBox.Show(TalmeVio.Resources.TextResources.GetString("deleteRepeaterCheck"), TalmeVio.Resources.TextResources.AddinName, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return false; //Abort if cancel is pressed : return from function

            //Delete the repeater sheets
            ServiceProvider.Current.GetInstance<TalmeVio.View.RepeaterSerialiser>(new ServiceProvider.Parameter[] { new ServiceProvider.TypedParameter(typeof(TalmeVio.Model.Repeater), Repeater) }).DeleteWorksheet();

            //Delete any reportlinks attached
            new TalmeVio.Controller.ReportLinkController(_ctx.Workbook).DeleteLinkedReport(Repeater as ILinkedReport);

            //Remove repeater from worksheet
            foreach (var ws in _ctx.Workbook.Worksheets)
            {
                if (ws.Repeaters.Contains(this.Repeater))
                {
                    ws.Repeaters.Remove(this.Repeater);
                    // The loop stops at the first worksheet holding the repeater.
                    break; //Repeater can only live on one worksheet
                }
            }

            //Remove the refresh formula ( if any )
            _ctx.Workbook.ClearRefreshFormula("repeater", Repeater);

            //Fire onDelete
            OnDelete();

            return true;
        }

        private void OnDelete()
        {
            Deleted?.Invoke(this, EventArgs.Empty);
        }

        private void OnMoveSizeToggled()
        {
            MoveSizeToggled?.Invoke(this, EventArgs.Empty);
        }

        private void OnCopy()
        {
            Copy?.Invoke(this, new EventArgs<Guid>(Repeater.Guid));
        }

        private void OnUpdateSize()
        {
            UpdateSize?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// A repeater has no child containers, so it returns itself for any Guid.
        /// </summary>
        public IDataContainer GetControl(TalmeVio.Model.Workbook book, Guid guid)
        {
            return this;
        }

        private void Image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is System.Windows.Controls.Image img)
            {
                double x;
                double y;
                // The same position is used for click routing and for the hand cursor, so
                // clickable areas match what the pointer shows.
                var pos = ViewportView.GetMouseLocation(img, img, null, out x, out y);
                RepeaterItemViewModel dataContext = (RepeaterItemViewModel)img.DataContext;
                // A ClickCount of 2 or more is treated as a double click.
                if (e.ClickCount == 1)
                    ViewModel.ItemClicked(dataContext, pos, x, y);
                else
                    ViewModel.ItemDoubleClicked(dataContext, pos, x, y);
            }

        }

        private void Image_MouseMove(object sender, MouseEventArgs e)
        {
            if (sender is System.Windows.Controls.Image img)
            {
                double x;
                double y;
                var pos = ViewportView.GetMouseLocation(img, img, null, out x, out y);
                // A hand cursor is shown only over a clickable area; a missing view model or
                // missing areas fall back to the arrow.
                img.Cursor = (ViewModel?.ClickableAreas?.Any(r => r.Contains(pos)) ?? false) ? Cursors.Hand : Cursors.Arrow;
            }
        }

        public void OnParentNotify(IntPtr hWnd, int msg, IntPtr lParam, IntPtr wParam)
        {
        }
    }
}
