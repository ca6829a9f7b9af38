/*
 * Measures string sizes and reads the horizontal screen DPI, each through a short-lived Graphics
 * for the screen that is disposed after use; the DPI is read once and cached.
 */
using System;
using Microsoft.VisualBasic.CompilerServices;
using System.Drawing;

namespace TalmeVio.Excel.Publication
{
    [StandardModule()]
    sealed class ScreenMeasuring
    {
        /// <summary>
        /// The value -1 means the DPI has not been read yet; the first Dpi access replaces it.
        /// </summary>
        private static float _dpiX = -1;
        private static Graphics GetGraphics()
        {
            // A zero window handle gives a Graphics for the whole screen, so measurements follow
            // screen resolution.
            return Graphics.FromHwnd(IntPtr.Zero);
        }

        public static System.Drawing.SizeF MeasureText(string Text, Font Font)
        {
            SizeF MeasureText_ = default(SizeF);
            using (Graphics Gr = GetGraphics())
            {
                MeasureText_ = Gr.MeasureString(Text, Font);
            }
            return MeasureText_;
        }

        public static float Dpi
        {
            get
            {
                if (_dpiX == -1)
                {
                    using (Graphics Gr = GetGraphics())
                    {
                        _dpiX = Gr.DpiX;
                    }
                }
                return _dpiX;
            }
        }
    }
}
