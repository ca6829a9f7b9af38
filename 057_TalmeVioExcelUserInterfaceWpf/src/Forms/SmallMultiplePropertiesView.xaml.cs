/*
 * Edits a small-multiple chart's label and tooltip, where the tooltip is either plain text or HTML
 * in a rich text editor. SetContext binds the view model and chooses the tooltip mode from whether
 * HTML is already stored. Placeholder hyperlinks insert their text at the caret of the label box,
 * the tooltip box or the HTML editor. The HTML is copied back to the view model after each HTML
 * insert and whenever the editor loses focus.
 */
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using TalmeVio.Excel.UserInterface.Wpf.Controls.RichTextBox;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Threading;
using System.Linq;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
    /// <summary>
    /// Interaction logic for SmallMultiplePropertiesView.xaml
    /// </summary>
    public partial class SmallMultiplePropertiesView : ISmallMultipleProperties
    {

        private ApplicationContext _ctx;
        public SmallMultiplePropertiesView(ApplicationContext ctx)
        {
            InitializeComponent();
            WindowBase.InitialiseWindow(this, null);
            _ctx = ctx;

        }

        public void SetContext(TalmeVio.Model.SmallMultipleChart chart)
        {
            WindowBase.InitialiseViewModel(this, new SmallMultiplePropertiesViewModel(_ctx, chart));
            
            if (!string.IsNullOrEmpty(ViewModel.ToolTipHtml))
            {
                ViewModel.IsTooltipHtml = true;
                // Loading is deferred to ContextIdle priority, so it runs after the window's
                // pending layout and loading work.
                this.Dispatcher.InvokeAsync(() =>
                {
                    _txtHtml.LoadHtml(ViewModel.ToolTipHtml);
                }, DispatcherPriority.ContextIdle);
            }
            else
            {
                ViewModel.IsTooltipHtml = false;
            }
        }

        public SmallMultiplePropertiesViewModel ViewModel
        {
            get
            {
                return this.DataContext as SmallMultiplePropertiesViewModel;
            }
        }

        private void AddPlaceholder(Hyperlink link, System.Windows.Controls.TextBox textbox)
        {
            // The HTML editor is used only for the tooltip in HTML mode; the label always goes
            // through its plain text box.
            if (ViewModel.IsTooltipHtml && textbox == _txtTooltip)
            {
                _txtHtml._richTextBox.CaretPosition.InsertTextInRun(((Run)link.Inlines.FirstOrDefault()).Text);
                _txtHtml.UpdateHtmlFromRichTextBox();
                ViewModel.ToolTipHtml = _txtHtml.Html;
            }
            else
            {
                textbox.SelectedText = ((Run)link.Inlines.FirstOrDefault()).Text;
                // Moves the caret past the inserted placeholder and clears the selection so the
                // next insert does not replace it; for example, a seven-character placeholder
                // inserted at caret 5 leaves the caret at 12.
                textbox.CaretIndex += textbox.SelectedText.Length;
                textbox.SelectionLength = 0;
            }
        }

        private void HyperlinkL_Click(object sender, RoutedEventArgs e)
        {
            AddPlaceholder(sender as Hyperlink, _txtLabel);
        }

        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            AddPlaceholder(sender as Hyperlink, _txtTooltip);
        }

        private void _txtHtml_LostFocus(object sender, RoutedEventArgs e)
        {
            ViewModel.ToolTipHtml = _txtHtml.Html;
        }
    }
}
