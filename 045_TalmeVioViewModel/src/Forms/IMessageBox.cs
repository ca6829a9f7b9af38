/*
 * Declares a message form with a caption, text, and WPF MessageBoxButton and MessageBoxImage
 * settings.
 */
using System.Drawing;
using System.Windows;
using TalmeVio.Model;

namespace TalmeVio.ViewModel.Forms
{
    public interface IMessageBox : IForm
    {
        string Caption { get; set; }
        string Text { get; set; }

        MessageBoxButton Button { get; set; }
        MessageBoxImage Icon { get; set; }
    }
}
