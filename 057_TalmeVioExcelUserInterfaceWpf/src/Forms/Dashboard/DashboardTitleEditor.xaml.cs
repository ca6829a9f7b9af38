/*
 * Holds the code-behind for four dashboard editor windows: a title editor, a rich-text label
 * editor, and editors for targets and for categories. The title, targets and categories windows
 * mostly just attach a view model through WindowBase; the targets and categories windows build
 * their own view model and forward the collection passed to them. The label editor gets its view
 * model when Label is set. It then keeps its toolbar in step with the rich text selection and
 * inserts picked ranges as percent-wrapped addresses. When the window closes with a true
 * DialogResult, it stores an HTML form of the text and accepts the edit. Label must be set before
 * those handlers run, because each of them reads DashboardLabelViewModel.
 */
using TalmeVio.Excel.UserInterface.Wpf.Controls;
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms.Dashboard
{
    /// <summary>
    /// Interaction logic for DashboardTitleEditor.xaml
    /// </summary>
    public partial class DashboardTitleEditor : Window, IDashboardTitleEditor
    {
        ApplicationContext _ctx;
        public DashboardTitleEditor(ApplicationContext ctx)
        {
            InitializeComponent();
            _ctx = ctx;
            WindowBase.InitialiseWindow(this, null);
        }

        /// <summary>
        /// The getter yields null if DataContext holds anything other than a
        /// DashboardTitleViewModel.
        /// </summary>
        public DashboardTitleViewModel DashboardTitleViewModel
        {
            get { return DataContext as DashboardTitleViewModel; }
            set { WindowBase.InitialiseViewModel(this, value); }
        }
    }

    /// <summary>
    /// Interaction logic for DashboardLabelEditor.xaml
    /// </summary>
    public partial class DashboardLabelEditor : Window, IDashboardLabelEditor
    {
        ApplicationContext _ctx;
        public DashboardLabelEditor(ApplicationContext ctx)
        {
            InitializeComponent();

            _ctx = ctx;

            // The font combos are filled only once the window has loaded, not in the constructor.
            Loaded += new RoutedEventHandler(MainWindow_Loaded);
        }

        public DashboardLabelViewModel DashboardLabelViewModel
        {
            get { return DataContext as DashboardLabelViewModel; }
            set
            {
                // The setter also subscribes to RangeSelected, so a range picked through the view
                // model lands in this window's text.
                WindowBase.InitialiseWindow(this, value);
                value.RangeSelected += Value_RangeSelected;
            }
        }

        private void Value_RangeSelected(object sender, EventArgs<TalmeVio.Model.Range> e)
        {
            // Insert the range at the caret position.
            _richTextBox.CaretPosition.InsertTextInRun("%" + e.Data.GetAddress(true, true, true) + "%");
            // Activate brings this window back to the foreground after the range has been picked.
            Activate();
        }

        private void SaveRTF(string rtf)
        {
            // Store an HTML conversion of the RTF.
            DashboardLabelViewModel.Html = Excel.UserInterface.Wpf.Utility.RtfToHtmlConverter.ConvertToHtmlWithImages(_richTextBox);

            // Accept the changes
            DashboardLabelViewModel.AcceptEdit();
        }

        public TalmeVio.Model.IWysiwygLabel Label
        {
            set
            {
                DashboardLabelViewModel = new DashboardLabelViewModel(_ctx, value);
            }
        }

        #region Button handling
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Set the item sources of the font combos to something useful
            _fontFamily.ItemsSource = Fonts.SystemFontFamilies.OrderBy(f => f.ToString());
            _fontSize.ItemsSource = RichTextFontSizeHelper.FontSizeComboItems;
        }

        private void FontFamily_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Like the font size handler, nothing is applied when the selection is cleared.
            if (e.AddedItems.Count > 0)
            {
                // The cast holds because the combo's items come from Fonts.SystemFontFamilies.
                System.Windows.Media.FontFamily fontFamily = (System.Windows.Media.FontFamily)e.AddedItems[0];
                ApplyPropertyValueToSelectedText(TextElement.FontFamilyProperty, fontFamily);
            }
        }

        private void FontSize_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0)
            {
                // The size combo holds wrapper items, so the wrapper's Value is applied rather
                // than the item itself.
                object fontSize = ((RichTextFontSizeHelper.FontSizeComboItem)e.AddedItems[0]).Value;
                ApplyPropertyValueToSelectedText(TextElement.FontSizeProperty, fontSize);
            }
        }

        private void RichTextBox_SelectionChanged(object sender, RoutedEventArgs e)
        {
            UpdateVisualState();
        }

        /// <summary>
        /// Called after selection changes, text changes and vertical alignment clicks, so the
        /// toolbar always shows the state of the current selection.
        /// </summary>
        private void UpdateVisualState()
        {
            // Font family, size and effects
            UpdateToggleButtonState();

            // Bullets and numbering
            UpdateSelectionListType();

            // Other font attributes
            UpdateSelectedFontFamily();
            UpdateSelectedFontSize();

            // Colours
            UpdateSelectedColours();

            // Vertical alignment
            _btnAlignBottom.IsChecked = DashboardLabelViewModel.VerticalAlignment == TalmeVio.Model.CellFormat.VerticalAlignments.Bottom;
            _btnAlignMiddle.IsChecked = DashboardLabelViewModel.VerticalAlignment == TalmeVio.Model.CellFormat.VerticalAlignments.Center;
            _btnAlignTop.IsChecked = DashboardLabelViewModel.VerticalAlignment == TalmeVio.Model.CellFormat.VerticalAlignments.Top;
        }

        private void UpdateToggleButtonState()
        {
            UpdateItemCheckedState(_btnBold, TextElement.FontWeightProperty, FontWeights.Bold);
            UpdateItemCheckedState(_btnItalic, TextElement.FontStyleProperty, FontStyles.Italic);
            UpdateItemCheckedState(_btnUnderline, Inline.TextDecorationsProperty, TextDecorations.Underline);
            UpdateItemCheckedState(_btnAlignLeft, Block.TextAlignmentProperty, TextAlignment.Left);
            UpdateItemCheckedState(_btnAlignCenter, Block.TextAlignmentProperty, TextAlignment.Center);
            UpdateItemCheckedState(_btnAlignRight, Block.TextAlignmentProperty, TextAlignment.Right);
            UpdateItemCheckedState(_btnAlignJustify, Block.TextAlignmentProperty, TextAlignment.Justify);
        }

        private void UpdateItemCheckedState(System.Windows.Controls.Primitives.ToggleButton button, DependencyProperty formattingProperty, object expectedValue)
        {
            object currentValue = _richTextBox.Selection.GetPropertyValue(formattingProperty);
            // GetPropertyValue returns UnsetValue when the selection mixes values, for example
            // text that is half bold, so the button is unchecked in that case.
            button.IsChecked = (currentValue != DependencyProperty.UnsetValue) && (currentValue != null) && currentValue.Equals(expectedValue);
        }

        private void UpdateSelectionListType()
        {
            //Get the paragraphs and check their containers are ListItems.
            Paragraph start = _richTextBox.Selection.Start.Paragraph;
            Paragraph end = _richTextBox.Selection.End.Paragraph;

            // Both ends of the selection must sit in list items of one and the same list before
            // the list buttons reflect its marker style.
            if (start != null && end != null && start.Parent is ListItem && end.Parent is ListItem && ((ListItem)start.Parent).List == ((ListItem)end.Parent).List)
            {
                // Set the toggle button states based on the style of the containing list.
                TextMarkerStyle currentMarkerStyle = ((ListItem)start.Parent).List.MarkerStyle;
                if (currentMarkerStyle == TextMarkerStyle.Disc)
                {
                    _btnBullets.IsChecked = true;
                }
                else if (currentMarkerStyle == TextMarkerStyle.Decimal)
                {
                    _btnNumbers.IsChecked = true;
                }
            }
            else
            {
                //Not all of the text is in the same list type.
                _btnBullets.IsChecked = false;
                _btnNumbers.IsChecked = false;
            }
        }

        private void UpdateSelectedFontFamily()
        {
            object currentValue = _richTextBox.Selection.GetPropertyValue(TextElement.FontFamilyProperty);
            // When several fonts are selected, the value is UnsetValue and the combo keeps its
            // previous selection.
            var fontFamily = (System.Windows.Media.FontFamily)((currentValue == DependencyProperty.UnsetValue) ? null : currentValue);
            if (fontFamily != null)
            {
                _fontFamily.SelectedItem = fontFamily;
            }
        }

        private void UpdateSelectedFontSize()
        {
            RichTextFontSizeHelper.UpdateFontSizeCombo(_richTextBox, _fontSize);
        }

        private void ApplyPropertyValueToSelectedText(DependencyProperty formattingProperty, object value)
        {
            // A null value is ignored, so clearing a combo never strips formatting from the text.
            if (value == null)
            {
                return;
            }

            _richTextBox.Selection.ApplyPropertyValue(formattingProperty, value);
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // DialogResult is null when the window is closed without a result, and
            // GetValueOrDefault turns that into false. Only a true result saves the HTML and
            // accepts the edit.
            if (DialogResult.GetValueOrDefault())
            {
                SaveRTF(_richTextBox.Text);
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
        }
        #endregion

        private void _foreColour_SelectedColourChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The range covers the current selection, and the picker's drawing colour is converted
            // to a WPF media colour for the brush.
            TextRange tr = new TextRange(_richTextBox.Selection.Start, _richTextBox.Selection.End);
            tr.ApplyPropertyValue(FlowDocument.ForegroundProperty, new System.Windows.Media.SolidColorBrush(TalmeVio.Excel.UserInterface.Wpf.Convertors.Colour.DrawingToMediaColor(_foreColour.SelectedColour.Value)));
        }

        private void _backColour_SelectedColourChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            TextRange tr = new TextRange(_richTextBox.Selection.Start, _richTextBox.Selection.End);

            var colour = _backColour.SelectedColour.Value;
            // An empty colour is taken to mean no background, so null is applied instead of a
            // brush.
            if (colour.IsEmpty)
            {
                // Remove the property.
                tr.ApplyPropertyValue(FlowDocument.BackgroundProperty, null);
            }
            else
            {
                tr.ApplyPropertyValue(FlowDocument.BackgroundProperty, new System.Windows.Media.SolidColorBrush(TalmeVio.Excel.UserInterface.Wpf.Convertors.Colour.DrawingToMediaColor(colour)));
            }
        }

        private void UpdateSelectedColours()
        {
            // Fore colour
            var media = _richTextBox.Selection.GetPropertyValue(TextElement.ForegroundProperty) as System.Windows.Media.SolidColorBrush;
            if (media != null)
                _foreColour.SelectedColour = TalmeVio.Excel.UserInterface.Wpf.Convertors.Colour.MediaToDrawingColor(media.Color);

            // Back colour
            media = _richTextBox.Selection.GetPropertyValue(TextElement.BackgroundProperty) as System.Windows.Media.SolidColorBrush;
            if (media != null)
                _backColour.SelectedColour = TalmeVio.Excel.UserInterface.Wpf.Convertors.Colour.MediaToDrawingColor(media.Color);
        }

        private void _richTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Typing can move formatting under the caret, so the toolbar is refreshed on text
            // changes as well as on selection changes.
            UpdateVisualState();
        }

        private void _btnAlignMiddle_Click(object sender, RoutedEventArgs e)
        {
            // Re-running UpdateVisualState rechecks all three vertical buttons, so they behave as
            // one exclusive group.
            DashboardLabelViewModel.VerticalAlignment = TalmeVio.Model.CellFormat.VerticalAlignments.Center;
            UpdateVisualState();
        }

        private void _btnAlignTop_Click(object sender, RoutedEventArgs e)
        {
            DashboardLabelViewModel.VerticalAlignment = TalmeVio.Model.CellFormat.VerticalAlignments.Top;
            UpdateVisualState();
        }

        private void _btnAlignBottom_Click(object sender, RoutedEventArgs e)
        {
            DashboardLabelViewModel.VerticalAlignment = TalmeVio.Model.CellFormat.VerticalAlignments.Bottom;
            UpdateVisualState();
        }
    }

    public partial class DashboardTargetsEditor : Window, IDashboardTargetsEditor
    {
        public DashboardTargetsEditor(ApplicationContext ctx)
        {
            InitializeComponent();
            // DataContext must be set before the next line, because ViewModel reads it back. In
            // the other order, WindowBase would receive null.
            DataContext = new DashboardTargetsEditorViewModel(ctx);
            WindowBase.InitialiseWindow(this, ViewModel);
        }

        public void SetTargets(SyncedSerialisableObservableCollection<TalmeVio.Model.DashboardTarget, DashboardTargetViewModel> targets)
        {
            // ViewModel is null only if DataContext has since been replaced by some other type;
            // the targets are then dropped.
            if (ViewModel != null)
            {
                ViewModel.SetTargets(targets);
            }
        }

        DashboardTargetsEditorViewModel ViewModel
        {
            get { return DataContext as DashboardTargetsEditorViewModel; }
        }
    }

    public partial class DashboardCategoriesEditor : Window, IDashboardCategoriesEditor
    {
        public DashboardCategoriesEditor(ApplicationContext ctx)
        {
            InitializeComponent();
            // As in the targets editor, DataContext is assigned before InitialiseWindow reads it
            // through ViewModel.
            DataContext = new DashboardCategoriesEditorViewModel(ctx);
            WindowBase.InitialiseWindow(this, ViewModel);
        }
        DashboardCategoriesEditorViewModel ViewModel
        {
            get { return DataContext as DashboardCategoriesEditorViewModel; }
        }

        public void SetCategories(SyncedSerialisableObservableCollection<TalmeVio.Model.DashboardCategory, DashboardCategoryViewModel> categories)
        {
            // The categories are forwarded only while DataContext still holds the categories view
            // model.
            if (ViewModel != null)
            {
                ViewModel.SetCategories(categories);
            }
        }
    }
}
