/*
 * Hosts one dashboard item's content and links it to design mode, sizing and title-button actions.
 * ToggleDesignMode runs when DesignMode changes and from IsVisibleChanged. It pushes the
 * hide-design flag into the inner view model and adds or removes a resize adorner. The size
 * handler copies the new size into the contained floating object and refreshes viewport view
 * models. Title-button clicks first write output parameters through the context and workbook set
 * fetched in the constructor, then link to a range or toggle zoom. Child slicer events are
 * re-raised as this view's own DataChanged and Deleted.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using TalmeVio.Collections;
using TalmeVio.Controller;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface.Wpf.Controls.Excel;
using TalmeVio.Model;
using TalmeVio.View;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Interfaces;

using Point = System.Windows.Point;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;


namespace TalmeVio.Excel.UserInterface.Wpf.Controls
{
    /// <summary>
    /// Interaction logic for DashboardItemView.xaml
    /// </summary>
    public partial class DashboardItemView : UserControl, IDisposable
    {
        /// <summary>
        /// Resolved once in the constructor; its Application is kept in an ExcelHideUpdate scope
        /// while title-button outputs are written.
        /// </summary>
        private WorkbookSet _wbs;
        #region Fields (3) 

        /// <summary>
        /// Supplies the DataEngine and Workbook that build the OutputParameterController in the
        /// title-button handler.
        /// </summary>
        ApplicationContext _ctx;
        /// <summary>
        /// Holds the resize adorner only while one is attached; the size handler forwards size
        /// changes only when this is non-null and DesignMode is true.
        /// </summary>
        DashboardItemAdorner _resizer = null;
        /// <summary>
        /// Lets Dispose(true) and the finalizer suppression run at most once.
        /// </summary>
        bool _disposed = false;
        #endregion Fields 

        #region Constructors (1) 

        /// <summary>
        /// Initializes a new instance of the <see cref="DashboardItemView"/> class.
        /// </summary>
        public DashboardItemView()
        {
            InitializeComponent();

            _ctx = ServiceProvider.Current.GetInstance<ApplicationContext>();
            _wbs = ServiceProvider.Current.GetInstance<WorkbookSet>();

            // The inner view model is only known once the presenter's data context is set, so the
            // hide-design flag is pushed from here as well as from ToggleDesignMode.
            contentPresenter
                .DataContextChanged += new DependencyPropertyChangedEventHandler(ContentPresenter_DataContextChanged);

            // Queued at ContextIdle so it runs after template and layout work, when the slicer
            // child can be found in the visual tree.
            Dispatcher.InvokeAsync(OnAfterInsert, System.Windows.Threading.DispatcherPriority.ContextIdle);
        }

        void OnAfterInsert()
        {
            //now set slicer initial selection which is just below (for userpane item)
            var usercontrol = contentPresenter.FindChild<UserControl>() as DimensionSlicerView;
            // The as-cast gives null for any other control, so only slicer content gets its
            // initial selection refreshed.
            if (usercontrol is DimensionSlicerView)
            {
                (usercontrol as DimensionSlicerView).RefreshSlicerWithInitialSelection(false);
            }
        }

        void ContentPresenter_DataContextChanged(
            object sender
        ,
            DependencyPropertyChangedEventArgs e
        )
        {
            if (contentPresenter.DataContext is ResizeableControlViewModel vm)
            {
                // Design items are hidden whenever DesignMode is false and shown when it is true.
                vm.HideDesignItems = !DesignMode;
            }
        }
        #endregion Constructors 

        #region Properties (1) 

        /// <summary>
        /// Gets the view model.
        /// </summary>
        /// <value>The view model.</value>
        public DashboardItemViewModel ViewModel
        {
            // Null whenever DataContext is another type; ToggleDesignMode checks this before
            // touching the inner view model.
            get { return DataContext as DashboardItemViewModel; }
        }

        /// <summary>
        /// This event is triggered when a new dashboard object is create.
        /// It is used to apply default styles and captions and signal the Hosting tab to save
        /// </summary>
        public static event EventHandler NewDashboardControl;

        internal static void OnNewDashboardControl(IUserControl item)
        {
            // Static event whose sender is the new item rather than a view, so one subscription
            // covers every dashboard item.
            NewDashboardControl?.Invoke(item, new EventArgs());
        }
        #endregion Properties 

        #region Methods (9) 

        // Private Methods (4) 

        /// <summary>
        /// Toggles the design mode.
        /// </summary>
        void ToggleDesignMode()
        {
            //push the designmode into the item
            if (ViewModel != null)
            {
                // Repeats the data-context rule so that changing DesignMode also updates an
                // already-bound inner view model.
                if (contentPresenter.DataContext is ResizeableControlViewModel vm)
                {
                    vm.HideDesignItems = !DesignMode;
                }
            }

            #region Toggle the resizer

            // GetAdornerLayer gives null when no adorner layer lies above this element; then only
            // the resizer reference is cleared.
            var layer = System.Windows.Documents.AdornerLayer.GetAdornerLayer(this);
            if (layer != null)
            {
                // The adorner is attached only when both in design mode and visible. Leaving
                // either state removes it, so hiding the item also drops its resizer.
                if (DesignMode && IsVisible)
                {
                    _resizer = new DashboardItemAdorner(this);
                    layer.Add(_resizer);
                }
                else
                {
                    if (_resizer != null)
                    {
                        layer.Remove(_resizer);

                        if (_resizer != null)
                            _resizer = null;
                    }
                }
            }
            else
            {
                _resizer = null;
            }
            #endregion

        }

        /// <summary>
        /// Event handler that is called when the data has changed.
        /// </summary>
        public event EventHandler DataChanged;

        /// <summary>
        /// Raises the <see cref="E:DataChanged" /> event.
        /// </summary>
        void OnDataChanged()
        {
            DataChanged?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Gets or sets the edit categories command.
        /// </summary>
        /// <value>The edit categories command.</value>
        public ICommand EditCategories
        {
            get { return (ICommand)GetValue(EditCategoriesProperty); }
            set { SetValue(EditCategoriesProperty, value); }
        }

        /// <summary>
        /// Called when the edit categories command has changed.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="DependencyPropertyChangedEventArgs"/> instance containing the event data.</param>
        static void OnEditCategoriesChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            // Copies the new command into the view model; the change is skipped while no view
            // model is bound.
            var itemView = sender as DashboardItemView;
            if (itemView != null && itemView.ViewModel != null)
                itemView.ViewModel.EditCategories = e.NewValue as ICommand;
        }
        
        public static readonly DependencyProperty EditCategoriesProperty = DependencyProperty.Register(
            "EditCategories",
            typeof(ICommand),
            typeof(DashboardItemView),
            new PropertyMetadata(null, OnEditCategoriesChanged));

        public bool DesignMode
        {
            get => (bool)GetValue(DesignModeProperty);
            set => SetValue(DesignModeProperty, value);
        }

        /// <summary>
        /// Defaults to false, so no resizer exists until DesignMode is first set to true.
        /// </summary>
        public static readonly DependencyProperty DesignModeProperty =
            DependencyProperty.Register("DesignMode", typeof(bool), typeof(DashboardItemView), new PropertyMetadata(false, OnDesignModeChanged));


        private static void OnDesignModeChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            var itemView = sender as DashboardItemView;
            itemView?.ToggleDesignMode();
        }

        /// <summary>
        /// Event handler that is called when the object is requested to be deleted.
        /// </summary>
        public event EventHandler Deleted;

        /// <summary>
        /// Raises the <see cref="E:Deleted" /> event.
        /// </summary>
        void OnDeleted()
        {
            Deleted?.Invoke(this, EventArgs.Empty);
        }
        /// <summary>
        /// Relays the child slicer's event with this view as sender, so listeners attach to the
        /// item rather than its content.
        /// </summary>
        void DimensionSlicerView_DataChanged(object sender, EventArgs e)
        {
            OnDataChanged();
        }

        /// <summary>
        /// Same relay for deletion requests coming from the child view.
        /// </summary>
        void DimensionSlicerView_Deleted(object sender, EventArgs e)
        {
            OnDeleted();
        }

        void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (_resizer != null && DesignMode)
            {
                // Lets the adorner follow the new size before the model is updated.
                _resizer.AdornedElement_SizeChanged();
            }

            // Only contained objects implementing IFloatingObject get their model size updated.
            // Other contents only get the adorner update above.
            if (ViewModel.DashboardItem.ContainedObject is IFloatingObject floating)
            {
                var workbookSet = ServiceProvider.Current.GetInstance<WorkbookSet>();

                // New WPF sizes are passed through DUIToPoints and stored as floats on the model
                // object.
                floating.Width = (float)UserControlExtension.DUIToPoints(e.NewSize.Width);
                floating.Height = (float)UserControlExtension.DUIToPoints(e.NewSize.Height);

                if (floating is TalmeVio.Model.PagedViewport)
                {
                    // Each inner viewport is stretched from its own offset to the frame edge. For
                    // example, a frame 300 wide with a viewport at Left 20 gives that viewport a
                    // width of 280.
                    foreach (var viewport in ((TalmeVio.Model.PagedViewport)floating).Viewports)
                    {
                        viewport.Width = floating.Width - viewport.Left;
                        viewport.Height = floating.Height - viewport.Top;
                    }
                }


                if (contentPresenter.DataContext != null)
                {
                    // A viewport view model refreshes only when RefreshAfterResize is set, passing
                    // true twice. A paged viewport always refreshes, passing false.
                    if (contentPresenter.DataContext is ViewportViewModel vm)
                    {
                        if (vm.RefreshAfterResize)
                        {
                            ((ViewportViewModel)contentPresenter.DataContext).Refresh(true, true);
                        }
                    }
                    else if (contentPresenter.DataContext is PagedViewportViewModel)
                    {
                        ((PagedViewportViewModel)contentPresenter.DataContext).Refresh(false);
                    }
                }
            }
        }

        /// <summary>
        /// Finds the view model by type.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1007")]
        public T GetControl<T>() where T : IDataContainer
        {
            var c = contentPresenter.Content;

            var myDataTemplate = contentPresenter.ContentTemplate;
            var myContentPresenter = myDataTemplate.FindName("viewport", contentPresenter);

            return default(T);
        }
        #region Categories

        void StackPanel_MouseEnter(object sender, MouseEventArgs e)
        {
            if (sender is FrameworkElement fe)
            {
                if (fe.DataContext is DashboardItemCategoryViewModel dashCat)
                    dashCat.IsHighlighted = true;
            }
        }

        void StackPanel_MouseLeave(object sender, MouseEventArgs e)
        {
            if (sender is FrameworkElement fe)
            {
                if (fe.DataContext is DashboardItemCategoryViewModel dashCat)
                    dashCat.IsHighlighted = false;
            }
        }

        #endregion Categories

        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Re-runs the design toggle so the resizer is removed when the item hides and re-added
            // when it shows in design mode.
            ToggleDesignMode();
        }

        /// <summary>
        /// Raised after a zoom button flips the item's IsZoomed flag; the event carries no data, so
        /// handlers read that flag themselves.
        /// </summary>
        public event EventHandler ZoomRequested;

        void DashboardTitleView_ButtonClicked(object sender, EventArgs e)
        {
            if (sender is DashboardTitleButtonViewModel btnVm)
            {
                // Output parameters are written before the button's action, so a link or zoom
                // happens after the values are already in place.
                if (btnVm.Button.Outputs.Count > 0)
                {
                    // Perform the output parameters
                    var outputParameters = new OutputParameterController(_ctx.DataEngine, _ctx.Workbook);
                    List<DimensionSlicer> DimensionSlicersThatChanged;

                    // Outputs are written inside an ExcelHideUpdate scope on the workbook set's
                    // application, which ends as soon as Output returns.
                    using (new ExcelHideUpdate(_wbs.Application))
                    {
                        outputParameters.Output(btnVm.Button.Outputs, out DimensionSlicersThatChanged);
                    }

                    // The UI hook fires only when some slicers changed, with the changed list
                    // wrapped as the single argument.
                    if (DimensionSlicersThatChanged != null && DimensionSlicersThatChanged.Count > 0)
                    {
                        DependencyInjection.OnUiHookEvent(this, "DimensionSlicerMembersChanged", new object[] { DimensionSlicersThatChanged });
                    }
                }

                switch (btnVm.Action)
                {
                    case DashboardTitleButtonAction.LinkTo:
                        {
                            // A null or invalid range evaluates to false, so the link action then
                            // does nothing.
                            if (btnVm.Button.LinkToRange?.IsValid ?? false)
                            {
                                var linkTo = (TalmeVio.Excel.Model.Range)btnVm.Button.LinkToRange;
                                // The worksheet is activated first, then the range on it.
                                linkTo.Worksheet.Activate();
                                linkTo.Activate();
                            }
                            break;
                        }
                    case DashboardTitleButtonAction.DashboardAction:
                        if (btnVm.Button.DashboardAction == DashboardTitleButtonDashboardAction.Zoom)
                        {
                            // Each press flips the flag, so pressing twice returns the item to its
                            // previous state.
                            ViewModel.Item.IsZoomed = !ViewModel.Item.IsZoomed;
                            ZoomRequested?.Invoke(this, EventArgs.Empty);
                        }
                        break;
                    // For any other action only the output parameters above take effect.
                    default:
                        break;
                }
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            if (!_disposed)
            {
                Dispose(true);
                GC.SuppressFinalize(this);
                // Set only after Dispose(true) has run and finalization has been suppressed.
                _disposed = true;
            }
        }

        ~DashboardItemView()
        {
            // Dispose(false) does not check its flag, so the finalizer also runs the same child
            // lookup.
            Dispose(false);
        }

        /// <summary>
        /// Our NU-Current doesn't handle disposing of the sub-view controls so we need to force it. Done by trying to dispose the first child view.
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            // Only the first IDisposable found under the content presenter is disposed. Any
            // exception is swallowed, so disposal never throws out of this control.
            try
            {
                // Retrieve the control that was displayed
                var c = this.contentPresenter.FindChildren(typeof(IDisposable)).FirstOrDefault();
                if (c != null && c is IDisposable)
                {
                    (c as IDisposable).Dispose();
                }
            }
            catch
            {
            }
        }

        #endregion
        #endregion Methods 
    }
}
