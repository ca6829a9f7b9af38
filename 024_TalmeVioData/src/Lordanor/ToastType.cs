/*
 * Toast message levels; Info is 0 and the default, Error is 3.
 */
#nullable enable

namespace TalmeVio.Data.Lordanor
{
    public enum ToastType
    {
        Info,
        Success,
        Warning,
        Error
    }
}
