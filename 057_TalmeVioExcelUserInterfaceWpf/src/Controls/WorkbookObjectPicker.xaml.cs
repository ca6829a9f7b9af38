/*
 * A drop-down picker for a workbook object. The XAML fills its tree from ItemsSource, and clicking
 * a worksheet-object item writes that item to Value and closes the drop-down. Each change to
 * Value, from a click or from a binding, runs ValueChanged. That callback sets SelectionText to
 * the caption from the registered ICaptionProvider and then walks the items.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using TalmeVio.Excel.UserInterface.Wpf.Convertors;
using TalmeVio.ViewModel;

namespace TalmeVio.Excel.UserInterface.Wpf.Controls
{
    /// <summary>
    /// Interaction logic for WorkbookObjectPicker.xaml
    /// </summary>
    public partial class WorkbookObjectPicker : UserControl
    {
        /// <summary>
        /// Two-way binding by default lets a pick made in the tree flow back to the bound source.
        /// The callback keeps SelectionText in step with the value.
        /// </summary>
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(IGuidObject), typeof(WorkbookObjectPicker), new FrameworkPropertyMetadata(default(IGuidObject), FrameworkPropertyMetadataOptions.None) { BindsTwoWayByDefault = true, PropertyChangedCallback = ValueChanged });

        public static readonly DependencyProperty SelectionTextProperty = DependencyProperty.Register("SelectionText", typeof(string), typeof(WorkbookObjectPicker), new FrameworkPropertyMetadata(default(string), FrameworkPropertyMetadataOptions.None));

        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(nameof(ItemsSource), typeof(IEnumerable<ListItemViewModelBase>), typeof(WorkbookObjectPicker), new PropertyMetadata(default(IEnumerable<ListItemViewModelBase>)));

        public WorkbookObjectPicker()
        {
            InitializeComponent();

            // The drop-down binds to this control rather than to the inherited DataContext, so its
            // bindings can reach ItemsSource, Value and SelectionText.
            _dropDown.DataContext = this;
        }

        private void TreeView_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Only a click on an element whose data context is a worksheet-object item picks it.
            // Other clicks, such as on group nodes, leave the drop-down open.
            if ((e.OriginalSource as FrameworkElement).DataContext is WorksheetObjectsItemViewModel itemVm)
            {
                Value = itemVm.Item;
                _dropDown.IsOpen = false;
            }
        }

        public IGuidObject Value
        {
            get { return (IGuidObject)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public string SelectionText
        {
            get { return (string)GetValue(SelectionTextProperty); }
            set { SetValue(SelectionTextProperty, value); }
        }


        private static void ValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((WorkbookObjectPicker)d).OnValueChanged();
        }

        private void OnValueChanged()
        {
            // The caption comes from the service locator, so ServiceProvider.Current must have an
            // ICaptionProvider registered before any value is set.
            SelectionText = ServiceProvider.Current.GetInstance<View.ICaptionProvider>().GetCaption(Value);
            CheckItems(ItemsSource);
        }

        void CheckItems(IEnumerable<ListItemViewModelBase> src)
        {
            if (src == null)
            {
                return;
            }

            foreach (var itemVm in src)
            {
                if (itemVm is WorksheetObjectsViewModel)
                {
                    CheckItems(((WorksheetObjectsViewModel)itemVm).Children);
                }
            }
        }

        public IEnumerable<ListItemViewModelBase> ItemsSource
        {
            get { return (IEnumerable<ListItemViewModelBase>)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }
    }
}
