/*
 * A WPF rich text editor control with a formatting toolbar (font, size, toggles, lists, colours)
 * and an "@" mention popup. Content enters through RichText, which loads RTF into the box, or
 * through EditingFormats, which rebuilds the document with CommentFormatter. On focus loss the
 * box's RTF is parsed with GemBox back into EditingFormats, EditingText and Hyperlinks, then
 * RichText and Html are refreshed and TagsUpdated is raised. Every selection or text change
 * re-reads the selection's formatting into the toolbar and refreshes the mention list. The list
 * (TagItems) is shared between the popup refresh, arrow-key navigation and AddSelection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using TalmeVio.Controller;
using TalmeVio.Excel.UserInterface.Wpf.Convertors;
using TalmeVio.Excel.UserInterface.Wpf.Utility;
using TalmeVio.Model.CubeComments;
using TalmeVio.View.CubeComments;
using TalmeVio.ViewModel;

namespace TalmeVio.Excel.UserInterface.Wpf.Controls.RichTextBox
{
    /// <summary>
    /// Interaction logic for FormattedTextEditor.xaml
    /// </summary>
    public partial class FormattedTextEditor : UserControl
    {
        /// <summary>
        /// The registered name is "AdditionalToolBarContent", with a capital B, matching the CLR
        /// property rather than the field, so XAML and bindings must use that spelling.
        /// </summary>
        public static readonly DependencyProperty AdditionalToolbarContentProperty =
            DependencyProperty.Register("AdditionalToolBarContent", typeof(object), typeof(FormattedTextEditor), new PropertyMetadata(null));

        public object AdditionalToolBarContent
        {
            get { return GetValue(AdditionalToolbarContentProperty); }
            set { SetValue(AdditionalToolbarContentProperty, value); }
        }

        /// <summary>
        /// Returns the inner box's current document, so it changes whenever EditingFormatsChanged
        /// assigns a new one.
        /// </summary>
        public FlowDocument Document { get { return _richTextBox.Document; } }

        /// <summary>
        /// Has no change callback: setting Html from outside never alters the box. It flows only
        /// outward, written by UpdateHtmlFromRichTextBox.
        /// </summary>
        public static readonly DependencyProperty HtmlProperty =
            DependencyProperty.Register(nameof(Html), typeof(string), typeof(FormattedTextEditor), new FrameworkPropertyMetadata
            { BindsTwoWayByDefault = true });

        public string Html
        {
            get { return (string)GetValue(HtmlProperty); }
            set { SetValue(HtmlProperty, value); }
        }

        public static readonly DependencyProperty RichTextProperty =
            DependencyProperty.Register(nameof(RichText), typeof(string), typeof(FormattedTextEditor), new FrameworkPropertyMetadata
            {
                BindsTwoWayByDefault = true,
                PropertyChangedCallback = RichTextChanged
            });

        /// <summary>
        /// Runs only when RichText gets a value different from the old one. It pushes the string
        /// (RTF, as LoadHtml produces) into the box, then regenerates Html so the two stay in step.
        /// </summary>
        static void RichTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not FormattedTextEditor ctrl) return;

            ctrl._richTextBox.Text = ctrl.RichText;
            ctrl.UpdateHtmlFromRichTextBox();
        }

        public string RichText
        {
            get { return (string)GetValue(RichTextProperty); }
            set { SetValue(RichTextProperty, value); }
        }

        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register(nameof(EditingText), typeof(string), typeof(FormattedTextEditor), new FrameworkPropertyMetadata
            {
                BindsTwoWayByDefault = true,
                PropertyChangedCallback = FormattedTextChanged
            });

        /// <summary>
        /// Only a null or empty EditingText touches the box, by calling Clear. Non-empty text
        /// changes nothing here; the document is rebuilt only when EditingFormats changes.
        /// </summary>
        static void FormattedTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is FormattedTextEditor ctrl)
            {
                if (string.IsNullOrEmpty(e.NewValue?.ToString()))
                {
                    ctrl._richTextBox.Clear();
                }
            }
        }

        public string EditingText
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        /// <summary>
        /// The callback fires only when a different collection instance is assigned. Adding to or
        /// clearing the existing collection, as UpdateEditingFormats does, does not rebuild the
        /// document.
        /// </summary>
        public static readonly DependencyProperty FormatsProperty =
            DependencyProperty.Register(nameof(EditingFormats), typeof(CubeCommentFormatCollection), typeof(FormattedTextEditor), new FrameworkPropertyMetadata
            {
                BindsTwoWayByDefault = true,
                PropertyChangedCallback = EditingFormatsChanged
            });

        static void EditingFormatsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is FormattedTextEditor ctrl)
            {
                // Rebuilds the whole document from EditingText plus every format, so any unsaved
                // edits in the box are replaced. A null EditingFormats gives the text with no
                // formats.
                CubeComment comment = new();
                comment.Text = ctrl.EditingText;
                if (ctrl.EditingFormats != null)
                foreach (CubeCommentFormat format in ctrl.EditingFormats)
                {
                    comment.Formats.Add(format);
                }
                var converter = new CommentFormatter();
                ctrl._richTextBox.Document = converter.Convert(comment, typeof(FlowDocument), null, System.Globalization.CultureInfo.CurrentCulture) as FlowDocument;
            }
        }

        public CubeCommentFormatCollection EditingFormats
        {
            get { return (CubeCommentFormatCollection)GetValue(FormatsProperty); }
            set { SetValue(FormatsProperty, value); }
        }

        private ApplicationContext _ctx;
        private ObservableCollection<ListItemViewModelBase> TagItems;

        private char[] _spaceChars = [' ', ',', '.', ';'];

        private string[] _validItems = ["Fred", "alex.jones", "Someone else", "pat example", "sam taylor", "alex jones"];


        /// <summary>
        /// Font families are sorted by their string form, so the combo lists them by name.
        /// AvailableTags starts empty, which keeps the mention popup off until a caller fills it.
        /// </summary>
        public FormattedTextEditor()
        {
            InitializeComponent();
            _ctx = ServiceProvider.Current.GetInstance<ApplicationContext>();

            _fontFamily.ItemsSource = Fonts.SystemFontFamilies.OrderBy(f => f.ToString());
            _fontSize.ItemsSource = RichTextFontSizeHelper.FontSizeComboItems;

            AvailableTags = new();
        }

        /// <summary>
        /// Loads context into the control
        /// </summary>
        /// <param name="toolTipHtml">Context to load</param>
        /// <remarks>exists only for RTF stuff</remarks>
        internal void LoadHtml(string toolTipHtml)
        {
            // Convert the HTML to RTF format first.
            using (MemoryStream htmlStream = new(System.Text.Encoding.UTF8.GetBytes(toolTipHtml)))
            {
                // HTML is loaded with GemBox and saved again as RTF into a second stream. The
                // bytes are decoded as UTF-8 into RichText, whose change callback then loads the
                // box and recomputes Html.
                var htmlDocument = GemBox.Document.DocumentModel.Load(htmlStream, GemBox.Document.LoadOptions.HtmlDefault);
                using (MemoryStream rtfStream = new MemoryStream())
                {
                    htmlDocument.Save(rtfStream, GemBox.Document.SaveOptions.RtfDefault);
                    rtfStream.Flush();
                    RichText = System.Text.Encoding.UTF8.GetString(rtfStream.ToArray());
                }
            }
        }

        void FontFamily_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A selection change that only removes items applies nothing, like the font-size
            // handler, which checks Count.
            if (e.AddedItems.Count == 0) return;
            var newFontFamily = (FontFamily)e.AddedItems[0];
            ApplyPropertyValueToSelectedText(TextElement.FontFamilyProperty, newFontFamily);
        }

        void FontSize_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0)
            {
                var item = e.AddedItems[0] as RichTextFontSizeHelper.FontSizeComboItem;
                // Font-size items are FontSizeComboItem objects, and their Value is what gets
                // applied to the selection.
                ApplyPropertyValueToSelectedText(TextElement.FontSizeProperty, item.Value);
            }
        }

        void RichTextBox_SelectionChanged(object sender, RoutedEventArgs e)
        {
            UpdateVisualState();
        }

        /// <summary>
        /// Called on every selection and text change. It re-reads the selection's formatting into
        /// each toolbar control and updates the mention list, so the toolbar reflects the caret
        /// position rather than the last button pressed.
        /// </summary>
        void UpdateVisualState()
        {
            UpdateToggleButtonState();
            UpdateSelectionListType();
            UpdateSelectedFontFamily();
            UpdateSelectedFontSize();
            UpdateSelectedColours();
            UpdateTagPopup();
        }

        void UpdateToggleButtonState()
        {
            UpdateItemCheckedState(_btnBold, TextElement.FontWeightProperty, FontWeights.Bold);
            UpdateItemCheckedState(_btnItalic, TextElement.FontStyleProperty, FontStyles.Italic);
            UpdateItemCheckedState(_btnStrikeThrough, Inline.TextDecorationsProperty, TextDecorations.Strikethrough);
            UpdateItemCheckedState(_btnUnderline, Inline.TextDecorationsProperty, TextDecorations.Underline);
            UpdateItemCheckedState(_btnSuperscript, Typography.VariantsProperty, FontVariants.Superscript);
            UpdateItemCheckedState(_btnAlignLeft, Block.TextAlignmentProperty, TextAlignment.Left);
            UpdateItemCheckedState(_btnAlignCenter, Block.TextAlignmentProperty, TextAlignment.Center);
            UpdateItemCheckedState(_btnAlignRight, Block.TextAlignmentProperty, TextAlignment.Right);
            UpdateItemCheckedState(_btnAlignJustify, Block.TextAlignmentProperty, TextAlignment.Justify);
        }

        /// <summary>
        /// GetPropertyValue returns UnsetValue when the selection mixes values, so a half-bold
        /// selection leaves Bold unchecked. A button is checked only when the whole selection
        /// equals expectedValue.
        /// </summary>
        void UpdateItemCheckedState(ToggleButton button, DependencyProperty formattingProperty, object expectedValue)
        {
            object currentValue = _richTextBox.Selection.GetPropertyValue(formattingProperty);
            button.IsChecked = (currentValue != DependencyProperty.UnsetValue) && (currentValue != null) && currentValue.Equals(expectedValue);
        }

        /// <summary>
        /// Both ends of the selection must sit in ListItems of the same List. Disc then checks
        /// Bullets and Decimal checks Numbers; any other marker style leaves both buttons as they
        /// were. Selections outside a single list uncheck both.
        /// </summary>
        void UpdateSelectionListType()
        {
            Paragraph startParagraph = _richTextBox.Selection.Start.Paragraph;
            Paragraph endParagraph = _richTextBox.Selection.End.Paragraph;
            if (startParagraph != null && endParagraph != null && (startParagraph.Parent is ListItem) && (endParagraph.Parent is ListItem) && (((ListItem)startParagraph.Parent).List == ((ListItem)endParagraph.Parent).List))
            {
                var markerStyle = ((ListItem)startParagraph.Parent).List.MarkerStyle;
                if (markerStyle == TextMarkerStyle.Disc)
                {
                    _btnBullets.IsChecked = true;
                }
                else if (markerStyle == TextMarkerStyle.Decimal)
                {
                    _btnNumbers.IsChecked = true;
                }
            }
            else
            {
                _btnBullets.IsChecked = false;
                _btnNumbers.IsChecked = false;
            }
        }

        /// <summary>
        /// Mixed fonts (UnsetValue) or a non-FontFamily value leave the combo's current selection
        /// unchanged instead of clearing it.
        /// </summary>
        void UpdateSelectedFontFamily()
        {
            var currentPropertyValue = _richTextBox.Selection.GetPropertyValue(TextElement.FontFamilyProperty);
            var family = (currentPropertyValue == DependencyProperty.UnsetValue) ? null : currentPropertyValue as FontFamily;
            if (family != null)
            {
                _fontFamily.SelectedItem = family;
            }
        }

        void UpdateSelectedFontSize()
        {
            RichTextFontSizeHelper.UpdateFontSizeCombo(_richTextBox, _fontSize);
        }

        /// <summary>
        /// A null value is ignored, so a combo selection with no value applies nothing.
        /// </summary>
        void ApplyPropertyValueToSelectedText(DependencyProperty formattingProperty, object value)
        {
            if (value == null)
                return;

            _richTextBox.Selection.ApplyPropertyValue(formattingProperty, value);
        }

        /// <summary>
        /// The picker's colour is converted with Colour.DrawingToMediaColor and wrapped in a
        /// SolidColorBrush over the current selection range.
        /// </summary>
        void _foreColour_SelectedColourChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            TextRange range = new TextRange(_richTextBox.Selection.Start, _richTextBox.Selection.End);
            range.ApplyPropertyValue(TextElement.ForegroundProperty, new SolidColorBrush(Colour.DrawingToMediaColor(_foreColour.SelectedColour.Value)));
        }

        /// <summary>
        /// An empty colour applies null, which removes the background from the range. Any other
        /// colour is applied as a SolidColorBrush.
        /// </summary>
        void _backColour_SelectedColourChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var range = new TextRange(_richTextBox.Selection.Start, _richTextBox.Selection.End);
            var selectedColour = _backColour.SelectedColour.Value;
            if (selectedColour.IsEmpty == true)
            {
                range.ApplyPropertyValue(FlowDocument.BackgroundProperty, null);
            }
            else
            {
                range.ApplyPropertyValue(FlowDocument.BackgroundProperty, new SolidColorBrush(Colour.DrawingToMediaColor(selectedColour)));
            }
        }

        /// <summary>
        /// Only solid brushes update the pickers. Mixed values, where GetPropertyValue yields
        /// UnsetValue and "as" yields null, or non-solid brushes leave each picker's colour
        /// unchanged.
        /// </summary>
        void UpdateSelectedColours()
        {
            var foreBrush = _richTextBox.Selection.GetPropertyValue(TextElement.ForegroundProperty) as SolidColorBrush;
            if (foreBrush != null)
            {
                _foreColour.SelectedColour = Colour.MediaToDrawingColor(foreBrush.Color);
            }

            var backBrush = _richTextBox.Selection.GetPropertyValue(TextElement.BackgroundProperty) as SolidColorBrush;
            if (backBrush != null)
            {
                _backColour.SelectedColour = Colour.MediaToDrawingColor(backBrush.Color);
            }
        }

        /// <summary>
        /// Typing also refreshes the toolbar and, through UpdateTagPopup, the mention list while an
        /// "@" word is being typed.
        /// </summary>
        void _richTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateVisualState();
        }

        /// <summary>
        /// The vertical-alignment buttons apply no formatting here; their clicks only refresh the
        /// toolbar state.
        /// </summary>
        void _btnAlignMiddle_Click(object sender, RoutedEventArgs e)
        {
            UpdateVisualState();
        }

        void _btnAlignTop_Click(object sender, RoutedEventArgs e)
        {
            UpdateVisualState();
        }

        void _btnAlignBottom_Click(object sender, RoutedEventArgs e)
        {
            UpdateVisualState();
        }

        /// <summary>
        /// The collection of tags that are supported as "at mentions"
        /// </summary>
        public ObservableCollection<ListItemViewModelBase> AvailableTags { get; internal set; }

        /// <summary>
        /// The order matters. UpdateEditingFormats parses the box first, and that can clear the box
        /// through EditingText when the parsed text is empty. RichText is then set, but its
        /// callback runs only if the value changed, so Html is regenerated explicitly as well.
        /// </summary>
        void _richTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            UpdateEditingFormats();
            RichText = _richTextBox.Text;
            UpdateHtmlFromRichTextBox();
        }

        /// <summary>
        /// Converts the rich text to html
        /// </summary>
        public void UpdateHtmlFromRichTextBox()
        {
            // Builds Html from the box's content through RtfToHtmlConverter, including images.
            Html = RtfToHtmlConverter.ConvertToHtmlWithImages(_richTextBox);
        }

        // Property that holds hyperlink URIs from the editor
        public List<Uri> Hyperlinks { get; private set; }

        /// <summary>
        /// Raised at the end of every UpdateEditingFormats, i.e. on each focus loss, whether or not
        /// any tag changed.
        /// </summary>
        public event EventHandler TagsUpdated;

        void OnTagsUpdated()
        {
            TagsUpdated?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Hyperlinks is replaced with a new empty list on every call, even when EditingFormats is
        /// null. Until the first call it stays null.
        /// </summary>
        void UpdateEditingFormats()
        {
            Hyperlinks = new List<Uri>();
            if (EditingFormats != null)
            {
                // The collection is cleared before parsing. If GemBox or PopulateCommentFormats
                // throws, the exception is swallowed, the formats stay empty and EditingText keeps
                // its old value.
                EditingFormats.Clear();
                using (MemoryStream model = new(System.Text.Encoding.UTF8.GetBytes(_richTextBox.Text)))
                {
                    try
                    {
                        var doc = GemBox.Document.DocumentModel.Load(model, GemBox.Document.LoadOptions.RtfDefault);
                        // PopulateCommentFormats fills EditingFormats and Hyperlinks from the
                        // GemBox model and hands back the plain text. Assigning that to
                        // EditingText clears the box when the text is empty.
                        CubeCommentController.PopulateCommentFormats(EditingFormats, doc, out string text, Hyperlinks);
                        EditingText = text;
                    }
                    catch { } // eat any borked format conversion exceptions
                }
            }
            // Raised even when EditingFormats is null or parsing failed.
            OnTagsUpdated();
        }

        // Strikethrough wasn't properly doing any toggling - this fixes that
        private void _btnStrikeThrough_Click(object sender, RoutedEventArgs e)
        {
            // Only a value equal to TextDecorations.Strikethrough is cleared, using an empty
            // collection. A mixed selection (UnsetValue), no decoration or underline all become
            // strikethrough alone; applying the whole collection drops underline on that range.
            TextRange range = new TextRange(_richTextBox.Selection.Start, _richTextBox.Selection.End);
            var oldValue = range.GetPropertyValue(Inline.TextDecorationsProperty);

            TextDecorationCollection newValue;
            if (oldValue != DependencyProperty.UnsetValue)
            {
                newValue = ((TextDecorationCollection)oldValue == TextDecorations.Strikethrough) ? new() : TextDecorations.Strikethrough;
            }
            else
            {
                newValue = TextDecorations.Strikethrough;
            }

            range.ApplyPropertyValue(Inline.TextDecorationsProperty, newValue);
        }

        /// <summary>
        /// With RelativePoint placement the offsets are measured from the box's top-left, so the
        /// popup opens just under the caret's character rectangle.
        /// </summary>
        private void ShowPopup()
        {
            var rect = _richTextBox.CaretPosition.GetCharacterRect(LogicalDirection.Forward);
            _atPopup.HorizontalOffset = rect.Left;
            _atPopup.VerticalOffset = rect.Bottom;

            _atPopup.Placement = PlacementMode.RelativePoint;
            _atPopup.PlacementTarget = _richTextBox;
            _atPopup.IsOpen = true;
        }

        /// <summary>
        /// Runs before the "@" reaches the document and leaves the event unhandled, so the
        /// character is still inserted. The popup is opened here only; UpdateTagPopup fills or
        /// closes it.
        /// </summary>
        private void _richTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (AvailableTags.Count > 0)
            {
                // Check for "at mentions"
                if (e.Text.StartsWith("@"))
                {
                    ShowPopup();
                }
            }
        }

        /// <summary>
        /// Never opens the popup; it only closes it when the current word stops starting with "@".
        /// It then rebuilds TagItems and rebinds the list, because the arrow-key handler and
        /// AddSelection work on that collection.
        /// </summary>
        void UpdateTagPopup()
        {
            // If we have some tags, and we are starting to type one, update that popup
            if (AvailableTags.Count > 0)
            {
                string currentWord = GetCurrentWord();

                if (!currentWord.StartsWith("@"))
                {
                    _atPopup.IsOpen = false;
                    return;
                }

                TagItems = new();
                _tagItems.ItemsSource = TagItems;

                TagItems.Clear();

                // The text after "@" is the search term and at most six matches are shown. The
                // first one is marked selected so arrow keys have a starting point.
                TagItems.AddRange(AvailableTags.Where(s => s.Name.Matches(s.Caption, currentWord.TrimStart('@'))).Take(6));

                var item = TagItems.FirstOrDefault();
                if (item != null)
                {
                    item.IsSelected = true;
                }
            }
        }

        string GetCurrentWord()
        {
            TextPointer caretPointer = _richTextBox.CaretPosition;

            string leftWord = caretPointer.GetTextInRun(LogicalDirection.Backward);
            string rightWord = caretPointer.GetTextInRun(LogicalDirection.Forward);

            string leftToken = leftWord.Split().Last();
            string rightToken = rightWord.Split().First();

            string currentWord = leftToken + rightToken;
            return currentWord;
        }

        void AddSelection()
        {
            TextPointer caret = _richTextBox.CaretPosition;

            string leftWord = caret.GetTextInRun(LogicalDirection.Backward);

            string leftToken = leftWord.Split().Last();


            // GetPositionAtOffset with a negative count walks back over the token. Inside a single
            // run, symbols and characters match one to one.
            TextPointer start = caret.GetPositionAtOffset(leftToken.Length * -1);
            TextRange range = new TextRange(start, caret);

            // Get the selected item and its details
            ListItemViewModelBase selectedItem = _tagItems.SelectedItem as ListItemViewModelBase;

            // Clear out the selected rich text there
            range.Text = "";
            // Constructing the Hyperlink over the empty range start..start inserts it into the
            // document at that position before its text is added.
            Hyperlink link = new(start, start);
            link.Inlines.Add("@" + selectedItem.Caption);
            link.NavigateUri = new("mail:" + selectedItem.Name);

            // Adds a trailing space after the link, then puts the caret after that space.
            // selectedItem is assumed non-null, so a click or Enter with no selection would throw.
            _richTextBox.CaretPosition = link.ElementEnd;
            _richTextBox.CaretPosition.InsertTextInRun(" ");
            _richTextBox.CaretPosition = link.ElementEnd.GetNextInsertionPosition(LogicalDirection.Forward) ?? link.ElementEnd;

        }

        private void _tagItems_KeyDown(object sender, KeyEventArgs e)
        {

        }

        /// <summary>
        /// A mouse click in the list inserts whatever item the list box has selected at that
        /// moment.
        /// </summary>
        void _tagItems_MouseUp(object sender, MouseButtonEventArgs e)
        {
            AddSelection();
        }

        /// <summary>
        /// This is a preview handler on the whole control, so while the popup is open Enter and the
        /// arrow keys are taken before the box sees them. Enter inserts the mention instead of a
        /// new paragraph.
        /// </summary>
        private void userControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // If the popup is open, and we are tabbing or using enter to add the selection
            if (_atPopup.IsOpen == true)
            {
                if (e.Key == Key.Enter)
                {
                    AddSelection();
                    e.Handled = true;
                    return;
                }

                // Up and Down are always marked handled, so the caret never moves while the list
                // is open. With no item flagged IsSelected, either key picks the first item.
                if (e.Key == Key.Down || e.Key == Key.Up)
                {
                    ListItemViewModelBase newSelection = null;

                    var selectedItem = TagItems.FirstOrDefault(i => i.IsSelected == true);
                    if (selectedItem == null)
                    {
                        newSelection = TagItems.FirstOrDefault();
                    }
                    else
                    {
                        int index = TagItems.IndexOf(selectedItem);
                        if (e.Key == Key.Down)
                        {
                            // There is no wrap-around. With three items and index 2 selected, Down
                            // finds 3 not less than 3 and keeps the selection, and Up at index 0
                            // does the same.
                            if (index + 1 < TagItems.Count)
                            {
                                newSelection = TagItems[index + 1];
                            }
                        }
                        else
                        {
                            if (index > 0)
                            {
                                newSelection = TagItems[index - 1];
                            }
                        }
                    }

                    // We found the next item, update the selection state
                    if (newSelection != null)
                    {
                        _tagItems.SelectedItem = newSelection;
                        if (selectedItem != null)
                        {
                            selectedItem.IsSelected = false;
                        }
                        newSelection.IsSelected = true;
                    }
                    e.Handled = true;
                }
            }
        }

        bool _hideBackColour = false;
        /// <summary>
        /// This is a plain CLR property, not a dependency property, so it cannot be a binding
        /// target. Setting it collapses or shows the background-colour picker immediately.
        /// </summary>
        public bool HideBackColour
        {
            get
            {
                return _hideBackColour;
            }
            set
            {
                _hideBackColour = value;
                _backColour.Visibility = _hideBackColour == true ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            }
        }
    }
}
