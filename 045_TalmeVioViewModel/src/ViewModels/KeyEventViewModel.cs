/*
 * Holds a key and an untyped current value as settable properties.
 */
using System.Windows.Input;

namespace TalmeVio.ViewModel.ViewModels
{
    public class KeyEventViewModel : ViewModelBase
    {
        public Key Key { get; set; }

        public object CurrentValue { get; set; }
    }
}
