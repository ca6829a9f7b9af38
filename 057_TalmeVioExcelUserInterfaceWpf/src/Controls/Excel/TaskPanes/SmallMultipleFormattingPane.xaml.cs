/*
 * Formatting pane that binds to a view model built for a given small multiple chart and reports
 * any property change of that view model as one FormattingPropertyChanged event. SetChart replaces
 * the DataContext. The DataContextChanged handler then moves the PropertyChanged subscription from
 * the old view model to the new one. Each change is handed to the buffer, whose callback raises
 * the event. The pane-interface members for clearing, disposing, refreshing and child lookup do
 * nothing.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using TalmeVio.Model;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Interfaces;

namespace TalmeVio.Excel.UserInterface.Wpf.Controls.Excel.TaskPanes {

    /// <summary>
    /// Interaction logic for SmallMultipleFormattingPane.xaml
    /// </summary>
    public partial class SmallMultipleFormattingPane : UserControl, ISmallMultipleFormattingPane {

        /// <summary>
        /// Buffers update requests
        /// </summary>
        PropertyChangedBuffer _propChanged;



        public SmallMultipleFormattingPane() {
            InitializeComponent();
            DataContextChanged += SmallMultipleFormattingPane_DataContextChanged;
            _propChanged = new PropertyChangedBuffer(Dispatcher, FirePropertyChanged, 50);
        }


        /// <summary>
        /// Update or set the context to a new chart
        /// </summary>
        /// <param name="chart"></param>
        public void SetChart(SmallMultipleChart chart) {
            DataContext = new SmallMultiplePropertiesViewModel(ServiceProvider.Current.GetInstance<ApplicationContext>(), chart);
        }


        void SmallMultipleFormattingPane_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e) {
            // Both casts require any non-null DataContext to derive from
            // NotifyPropertyChangedBase. Unsubscribing the old context stops a replaced view model
            // from still raising events through this pane.
            if (e.OldValue != null) ((NotifyPropertyChangedBase)e.OldValue).PropertyChanged -= SmallMultipleFormattingPane_PropertyChanged;

            if (e.NewValue != null) ((NotifyPropertyChangedBase)e.NewValue).PropertyChanged += SmallMultipleFormattingPane_PropertyChanged;
        }

        void SmallMultipleFormattingPane_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e) {
            _propChanged.PropertyChanged();
        }

        void FirePropertyChanged() {
            FormattingPropertyChanged?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler FormattingPropertyChanged;

        public bool IsHorizontal { internal get; set; }



        public void Clear() { }

        public void Dispose() { }

        public void Refresh(Workbook book) { }

        // The pane holds formatting controls only, no data containers.
        public T FindChildControl<T>(Predicate<T> match) where T : IDataContainer => default;
    }
}
