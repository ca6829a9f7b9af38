/*
 * Switches the current thread's culture to en-US for the span of a using block and restores the
 * previous culture on dispose.
 */
using System;
using System.Globalization;
using System.Threading;

namespace TalmeVio.Excel.Model
{
    public static class ExcelSafeLocale
    {
        public static IDisposable BeginSafeLocale()
        {
            // Returns null when the culture is already en-US; a using block accepts null, so
            // nothing is switched or restored.
            if (Thread.CurrentThread.CurrentCulture.Name == "en-US")
                return null;
            else
                return new ExcelSafeLocaleState();
        }

        #region Helper

        private class ExcelSafeLocaleState : IDisposable
        {
            private CultureInfo _SaveCulture;

            public ExcelSafeLocaleState()
            {
                this._SaveCulture = Thread.CurrentThread.CurrentCulture;
                // The old culture is saved before switching so Dispose can put it back.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
            }

            public void Dispose()
            {
                Thread.CurrentThread.CurrentCulture = this._SaveCulture;
            }
        }

        #endregion
    }
}
