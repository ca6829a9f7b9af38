/*
 * Temporarily sets the active window's zoom to 100 percent and puts the previous zoom back on
 * dispose, for use in a using block around Excel work.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace TalmeVio.Excel.Model
{
    [SuppressMessage("Reliability", "CA1816", Justification = "Copied")]
    public static class ExcelSafeZoom
    {
        public static IDisposable BeginSafeZoom(Microsoft.Office.Interop.Excel.Application application)
        {
            double zoom = (double)application.ActiveWindow.Zoom;
            // At exactly 100 there is nothing to save, so null is returned instead of a state
            // object; a using statement accepts null.
            if (zoom == 100)
                return null;

            return new ExcelSafeZoomState(application);
        }

        [SuppressMessage("Reliability", "CA1816", Justification = "Copied")]
        private class ExcelSafeZoomState :System.IDisposable
        {
            private double _saveZoom;
            private Microsoft.Office.Interop.Excel.Application _app;
            private Microsoft.Office.Interop.Excel.Worksheet _sheet;
            public ExcelSafeZoomState(Microsoft.Office.Interop.Excel.Application application)
            {
                _app = application;
                _sheet = application.ActiveSheet as Microsoft.Office.Interop.Excel.Worksheet;

                _saveZoom = (double)application.ActiveWindow.Zoom;
                // The zoom is read and saved before being forced to 100, so Dispose can put back
                // the original value.
                application.ActiveWindow.Zoom = 100;
            }

            public void Dispose()
            {
                // Re-activates the sheet that was active at the start, so the saved zoom goes back
                // onto it, then restores the zoom. An active sheet that is not a worksheet skips
                // the activation.
                if(_sheet!=null)
                {
                    _sheet.Activate();
                }
                _app.ActiveWindow.Zoom = _saveZoom;
            }
        }
    }
}
