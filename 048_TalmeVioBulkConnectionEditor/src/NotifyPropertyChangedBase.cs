/*
 * Base class that raises PropertyChanged for the calling member's name, or for an explicitly given
 * name, when a handler is attached.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TalmeVio.BulkConnectionEditor
{
    public class NotifyPropertyChangedBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        internal void OnPropertyChanged([CallerMemberName] string property = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
        }
    }
}
