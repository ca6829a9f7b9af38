/*
 * Wraps a chart editor control as a task pane for small multiple charts. SetContext passes the
 * workbook set, workbook and chart controller to the editor. It collapses the pane when there is
 * no controller, and otherwise shows the pane and subscribes to the editor's update requests and
 * the view model's design element changes. These are raised again from this pane as
 * UpdateRequested and DesignElementSelectionChanged. The view model is read from the editor's
 * DataContext, so it is null until the editor has one, and selection and update calls are
 * forwarded to it.
 */
using System;
using System.ComponentModel;
using Autofac;
using TalmeVio.Controller;
using TalmeVio.Model;
using TalmeVio.Model.Charting;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Interfaces;
using System.Windows;

namespace TalmeVio.Excel.UserInterface.Vue.Controls.Excel.TaskPanes
{
    /// <summary>
    /// Interaction logic for DynamicChartTaskpane.xaml
    /// </summary>
    public partial class DynamicChartTaskpane : TaskPaneControl, IVueDynamicChartTaskPane
    {
        private ApplicationContext _ctx;
        private SmallMultipleChart _chart;

        /// <summary>
        /// Read again on each access, so it always reflects the editor's current DataContext.
        /// </summary>
        private SmallMultiplePropertiesViewModel ViewModel
        {
            get { return _chartEditor.DataContext as SmallMultiplePropertiesViewModel; }
        }

        private ViewModel.ReportDefinition.SmallMultipleEditorViewModel Editor { get; set; }

        public DynamicChartTaskpane(ApplicationContext ctx)
        {
            _ctx = ctx;
            InitializeComponent();
            SetupTaskPaneBrowser(_chartEditor._vuebrowser);
        }

        public bool IgnoreUpdateRequest { get; set; }
        public bool IsHorizontal { get; set; }

        public event EventHandler UpdateRequested;
        public event EventHandler<PropertyChangedEventArgs> RedrawRequested;
        public event EventHandler FormattingPropertyChanged;
        public event EventHandler<EventArgs<ChartDesignElements>> DesignElementSelectionChanged;

        public void Clear()
        {
            // Clearing is the same as setting a null context with forced update, which collapses
            // the pane.
            SetContext(null, null, null,true);
        }

        public void Dispose()
        {
            _chartEditor.Dispose();
        }

        public T FindChildControl<T>(Predicate<T> match) where T : IDataContainer
        {
            return default(T);
        }

        public void ObjectSelected(object changed)
        {
            ViewModel?.ObjectSelected(changed);
            // The editor's task pane is updated even when there is no view model.
            _chartEditor.UpdateTaskpane();
        }

        public void ObjectUpdated(object changed)
        {
            ViewModel?.ObjectUpdated(changed);
        }

        public void Refresh(Workbook book)
        {
        }

        public void SetChartDesignElement(ChartDesignElements designElement)
        {
            ViewModel.DesignElement = designElement;
        }

        public void SetContext(WorkbookSet wbs, Workbook book, SmallMultipleChartController controller, bool forceUpdate)
        {
            // The editor gets the context before the null check, so a null controller is also
            // passed on to it.
            _chartEditor.SetContext(wbs, book, controller, forceUpdate,true);

            if (controller == null)
            {
                DataContext = null;
                Visibility = Visibility.Collapsed;
                return;
            }
            // A pane returning from the collapsed state first refreshes its editor controls, then
            // becomes visible.
            if (Visibility == Visibility.Collapsed)
            {
                _chartEditor.RefreshTaskpaneControls();
            }
            Visibility = Visibility.Visible;

            // Removing the handler before adding it keeps a single subscription when SetContext is
            // called repeatedly.
            _chartEditor.UpdateRequested -= ChartCtrl_ChartChanged;
            _chartEditor.UpdateRequested += ChartCtrl_ChartChanged;
            // The design element handler can only be attached once the editor has a view model;
            // repeated calls keep a single subscription.
            if (ViewModel != null)
            {
                ViewModel.DesignElementChanged -= DynamicChartTaskPane_DesignElementChanged;
                ViewModel.DesignElementChanged += DynamicChartTaskPane_DesignElementChanged;
            }
        }

        private void ChartCtrl_ChartChanged(object sender, EventArgs e)
        {
            UpdateRequested(this, EventArgs.Empty);
        }

        public void UpdateChartLayout()
        {
            ViewModel.ResizeDesignElement();
        }


        private void DynamicChartTaskPane_DesignElementChanged(object sender, EventArgs e)
        {
            // The event carries the design element that is current when the view model reports the
            // change.
            DesignElementSelectionChanged?.Invoke(this, new EventArgs<ChartDesignElements>(ViewModel.DesignElement));
            _chartEditor.UpdateTaskpane();
        }
    }
}
