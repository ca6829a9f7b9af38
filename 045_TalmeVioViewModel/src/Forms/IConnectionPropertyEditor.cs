/*
 * Declares a form that is set up with a connection and a SyncedDictionaryCollection of its
 * properties. The values are plain strings for any IConnection, or IVariable values for a
 * Connection.
 */
using TalmeVio.Data;
using TalmeVio.ViewModel.BaseClasses;

namespace TalmeVio.ViewModel.Forms
{
    public interface IConnectionPropertyEditor : IForm
    {
        void Init(TalmeVio.Data.IConnection Connection, SyncedDictionaryCollection<string, string> Properties);
        void Init(TalmeVio.Data.Connection Connection, SyncedDictionaryCollection<string, IVariable<string>> Properties);
    }
}
