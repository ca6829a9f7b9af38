/*
 * A WPF colour-picker dropdown that keeps a nullable System.Drawing colour in step between a
 * bindable dependency property and a ColourPickerViewModel held as the inner Dropdown's data
 * context. Changes to the property are pushed into the view model and re-raised through
 * SelectedColourChanged. The view model's SelectedColour notifications are copied back into the
 * property, so either side can drive the other.
 */
namespace TalmeVio.Excel.UserInterface.Wpf.Controls
{
    using System.Diagnostics.CodeAnalysis;
    using System.Drawing;
    using System.Windows;
    using System.Drawing.Design;
    using System.ComponentModel;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Data;

    using ScintillaNET;

    using UserControl = System.Windows.Controls.UserControl;
    using TalmeVio.ViewModel;
    using DrawingColor = System.Drawing.Color;
    using MediaColor = System.Windows.Media.Color;

    /// <summary>
    /// Interaction logic for ColourPickerDropdown.xaml
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
    public partial class ColourPickerDropdown : MaterialControl
    {
        public ColourPickerDropdown()
        {
            InitializeComponent();
            // The handler is attached before the data context is set on the next line, so the
            // first view model's PropertyChanged is already hooked when it arrives.
            Dropdown.DataContextChanged += ColourPickerDropdown_DataContextChanged;
            Dropdown.DataContext = new ColourPickerViewModel(ServiceProvider.Current.GetInstance<TalmeVio.ViewModel.ApplicationContext>());
        }

        /// <summary>
        /// Gets the view model.
        /// </summary>
        /// <value>The view model.</value>
        public ColourPickerViewModel ViewModel
        {
            get
            {
                return Dropdown.DataContext as ColourPickerViewModel;
            }
        }

        /// <summary>
        /// Bindings on this property are two-way by default and write back to their source on every
        /// change, not on lost focus.
        /// </summary>
        public static readonly DependencyProperty SelectedColourProperty = DependencyProperty.Register(
            nameof(SelectedColour), typeof(DrawingColor?), typeof(ColourPickerDropdown),
            new FrameworkPropertyMetadata(null, OnSelectedColourChanged)
            {
                BindsTwoWayByDefault = true,
                DefaultUpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged
            });

        public DrawingColor? SelectedColour
        {
            get { return (DrawingColor?)GetValue(SelectedColourProperty); }
            set { SetValue(SelectedColourProperty, value); }
        }

        public bool ColourNoneIsTransparent
        {
            // Write-only: the value lives on the view model and is not kept by this control.
            set { ViewModel.ColourNoneIsTransparent = value; }
        }

        public event DependencyPropertyChangedEventHandler SelectedColourChanged;

        private static void OnSelectedColourChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            var colourPicker = sender as ColourPickerDropdown;
            if (colourPicker != null)
            {
                if (colourPicker.ViewModel != null)
                {
                    // Setting the view model raises its PropertyChanged, which comes back into
                    // DataContext_PropertyChanged; the equality check there stops this from
                    // looping.
                    colourPicker.ViewModel.SelectedColour = e.NewValue as DrawingColor?;
                }

                var handler = colourPicker.SelectedColourChanged;
                if (handler != null)
                {
                    handler(sender, e);
                }
            }
        }

        private void ColourPickerDropdown_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e) {
            // Unhooking the old view model means a replaced data context no longer writes into
            // this control's SelectedColour.
            if (e.OldValue is ColourPickerViewModel oldViewModel) {
                oldViewModel.PropertyChanged -= DataContext_PropertyChanged;
            }

            if (e.NewValue is ColourPickerViewModel viewModel) {
                viewModel.PropertyChanged += DataContext_PropertyChanged;
            }
        }

        private void DataContext_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e) {
            if (sender is ColourPickerViewModel viewModel) {
                if (e.PropertyName == nameof(ColourPickerViewModel.SelectedColour)) {
                    // The Nullable comparison treats two nulls as equal, so a null-to-null round
                    // trip does not set the property again.
                    if (viewModel.SelectedColour != SelectedColour) {
                        SelectedColour = viewModel.SelectedColour;
                    }
                }
            }
        }
    }
}
