/*
 * Provides a text prompt without a window. ShowDialog passes the title, current text and password
 * flag to the TextPrompt UI hook, and keeps what it returns as the new Text. The other window
 * members throw NotSupportedException.
 */
using System;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
    class TextPrompt : ITextPrompt
    {
        public event EventHandler Closed;

        public void Close()
        {
            throw new NotSupportedException();
        }

        public void Hide()
        {
            throw new NotSupportedException();
        }

        public void Show()
        {
            throw new NotSupportedException();
        }

        public bool? ShowDialog()
        {
            // A non-string hook result becomes null through the as cast, so ShowDialog returns
            // false, as it also does for an empty string.
            Text = DependencyInjection.OnUiHookEvent(this, "TextPrompt", Title, Text, IsPassword) as string;
            return !string.IsNullOrEmpty(Text);
        }

        public string Title { get; set; }

        public string Text { get; set; }

        public bool IsPassword { get; set; }
    }
}
