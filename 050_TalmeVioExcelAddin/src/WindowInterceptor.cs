using System;
using System.Windows.Forms;

namespace TalmeVio.Excel.Addin
{
    /// <summary>Listens to the messages of an Excel window; Stop lets the window go when the add-in unhooks its events.</summary>
    internal class WindowInterceptor : NativeWindow
    {
        public void Stop()
        {
            if (Handle != IntPtr.Zero)
                ReleaseHandle();
        }
    }
}
