/*
 * Hosts the Windows Forms editor `_scintilla` inside a WPF user control and exposes it through
 * three dependency properties: Text, IsReadOnly and CodeLanguage. Text is kept in sync in both
 * directions. Edits in the editor are copied into Text, and outside changes to Text are written
 * back into the editor, with the `_updating` flag stopping the round trip. IsReadOnly is copied to
 * the editor's ReadOnly, and CodeLanguage is passed to ScintillaSyntaxHighliter.Highlight. Each
 * property-change handler updates the editor first and then raises the matching public event.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;


namespace TalmeVio.Excel.UserInterface.Wpf.Controls.RichTextBox
{
    /// <summary>
    /// Interaction logic for ScintillaTextEditor.xaml
    /// </summary>
    public partial class ScintillaTextEditor : UserControl
    {
        /// <summary>
        /// Text Property.
        /// </summary>
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(ScintillaTextEditor), new FrameworkPropertyMetadata("", OnTextChanged) { BindsTwoWayByDefault = true, DefaultUpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        
        /// <summary>
        /// IsReadOnly Property.
        /// </summary>
        public static readonly DependencyProperty IsReadOnlyProperty = DependencyProperty.Register("IsReadOnly", typeof(bool), typeof(ScintillaTextEditor), new FrameworkPropertyMetadata(false, OnIsReadOnlyChanged) { BindsTwoWayByDefault = false, DefaultUpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        
        /// <summary>
        /// CodeLanguage Property.
        /// </summary>
        public static readonly DependencyProperty CodeLanguageProperty = DependencyProperty.Register("CodeLanguage", typeof(string), typeof(ScintillaTextEditor), new FrameworkPropertyMetadata(null, OnCodeLanguageChanged) { BindsTwoWayByDefault = false, DefaultUpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });


        /// <summary>
        /// True only while `_scinitlla_TextChanged` is pushing the editor's text into Text, so
        /// OnTextChanged can tell that the change came from the editor and must not be written back
        /// to it.
        /// </summary>
        private bool _updating = false;
        
        /// <summary>
        /// Initializes a new instance of the <see cref="ScintillaTextEditor"/> class.
        /// </summary>
        public ScintillaTextEditor()
        {
            this.InitializeComponent();
            this._scintilla.ScrollWidth = 1;
            // The highlighter is initialised before any language is set. CodeLanguage defaults to
            // null, so OnCodeLanguageChanged first runs only when a value is assigned.
            ScintillaSyntaxHighliter.Init(this._scintilla);
            this._scintilla.KeyPress += _scintilla_KeyPress;
            this._scintilla.TextChanged += _scinitlla_TextChanged;
        }

        private void _scintilla_KeyPress(object sender, System.Windows.Forms.KeyPressEventArgs e)
        {
            // Windows Forms reports Enter as the carriage-return character, and the scroll width
            // is then set back to 1 as in the constructor.
            if (e.KeyChar == '\r') // Enter event
            {
                this._scintilla.ScrollWidth = 1;
            }
            else if (e.KeyChar == (char)27) // Escape event
            {
                // Escape pressed in the hosted editor is rebuilt as a WPF KeyDown for Key.Escape
                // from the primary keyboard, with this control's presentation source and a zero
                // timestamp. It is fed to the input manager so WPF key handling also receives it.
                KeyEventArgs args = new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(this), 0, Key.Escape);
                args.RoutedEvent = UIElement.KeyDownEvent;
                InputManager.Current.ProcessInput(args);
            }
        }

        private void _scinitlla_TextChanged(object sender, EventArgs e)
        {
            try
            {
                // The finally block clears the flag even if setting Text throws, for example in a
                // bound source or a TextChanged handler; otherwise later outside changes would
                // never reach the editor.
                this._updating = true;
                this.Text = this._scintilla.Text;
            }
            finally
            {
                this._updating = false;
            }
        }

        /// <summary>
        /// Gets or sets the text property.
        /// </summary>
        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        /// <summary>
        /// Event for when the text property changes.
        /// </summary>
        public event DependencyPropertyChangedEventHandler TextChanged;

        private static void OnTextChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            ScintillaTextEditor textEditor = sender as ScintillaTextEditor;
            if (textEditor is not null)
            {
                // A false flag means Text was set from outside, by a binding or by code, so the
                // new value must be copied into the editor.
                if (textEditor._updating == false)
                {
                    // ReadOnly is lifted for the write and restored afterwards, so text set
                    // through the property is still shown when IsReadOnly is true.
                    bool readOnly = textEditor._scintilla.ReadOnly;
                    try
                    {
                        textEditor._scintilla.ReadOnly = false;
                        textEditor._scintilla.Text = e.NewValue as string;
                    }
                    finally
                    {
                        textEditor._scintilla.ReadOnly= readOnly;
                    }
                }
                
                // Raised for changes from both directions, including those typed in the editor.
                textEditor.TextChanged?.Invoke(sender, e);
            }
        }

        /// <summary>
        /// Gets or sets the read-only property.
        /// </summary>
        public bool IsReadOnly
        {
            get { return (bool)GetValue(IsReadOnlyProperty); }
            set { SetValue(IsReadOnlyProperty, value); }
        }

        /// <summary>
        /// Event for when the read-only property changes.
        /// </summary>
        public event DependencyPropertyChangedEventHandler IsReadOnlyChanged;


        private static void OnIsReadOnlyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            ScintillaTextEditor textEditor = sender as ScintillaTextEditor;
            if(textEditor is not null)
            {
                // The cast cannot fail because the property is registered with type bool.
                textEditor._scintilla.ReadOnly = (bool)e.NewValue;
                textEditor.IsReadOnlyChanged?.Invoke(sender, e);
            }
        }

        /// <summary>
        /// Gets or sets the code language property.
        /// </summary>
        public string CodeLanguage
        {
            get { return (string)GetValue(CodeLanguageProperty); }
            set { SetValue(CodeLanguageProperty, value); }
        }

        /// <summary>
        /// Event for when the code language property changes.
        /// </summary>
        public event DependencyPropertyChangedEventHandler CodeLanguageChanged;

        private static void OnCodeLanguageChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            ScintillaTextEditor textEditor = sender as ScintillaTextEditor;
            if (textEditor is not null)
            {
                // A null language is passed through unchanged when CodeLanguage is cleared.
                ScintillaSyntaxHighliter.Highlight(textEditor._scintilla, e.NewValue as string);
                textEditor.CodeLanguageChanged?.Invoke(sender, e);
            }
        }
    }
}
