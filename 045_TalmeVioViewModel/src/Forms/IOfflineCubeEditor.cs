/*
 * Declares a serialisable-object form that works on a settable Connection.
 */
using TalmeVio.Data;

namespace TalmeVio.ViewModel.Forms
{
    public interface IOfflineCubeEditor : ISerialisableObjectForm
    {
        Connection Connection { get; set; }
    }
}
