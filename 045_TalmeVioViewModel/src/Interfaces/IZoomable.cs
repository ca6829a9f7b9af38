/*
 * Exposes a read-only zoom state and raises property change notifications for binding.
 */
using System.ComponentModel;

namespace TalmeVio.ViewModel.Interfaces
{
    public interface IZoomable: INotifyPropertyChanged
    {
        bool IsZoomed { get; }
    }
}
