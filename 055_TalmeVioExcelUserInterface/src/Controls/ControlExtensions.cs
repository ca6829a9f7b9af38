/*
 * Extension helpers for WinForms controls. They remove and dispose child controls, set fonts only
 * on change, centre a control, and invert TrackBar values. They also remove a TableLayoutPanel
 * row, convert a BoxModelElement to Padding, fit text to a pixel width with an ellipsis, and
 * detect Excel version 14 painting to a printer device. SetupReversibleRectangle adds rubber-band
 * selection through mouse handlers that share captured local state. It draws through
 * DrawReversibleRectangle and computes rectangles with GetRect.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using TalmeVio.Model;
using Padding = System.Windows.Forms.Padding;

namespace TalmeVio.Excel.UserInterface.Controls
{
    //deliberately in TalmeVio.Excel.UserInterface.Controls and not TalmeVio.Excel.UserInterface.Extensions (or similar) to avoid unwanted changes to other exposed projects
    public static class ControlExtensions
    {
        /// <summary>Removes and disposes every control of the collection.</summary>
        public static void ClearAndDispose(this Control.ControlCollection controls)
        {
            // A null keep matches no control in the collection, so every control is removed.
            ClearAndDisposeExcept(controls, null);
        }

        /// <summary>Removes and disposes every control of the collection but the one kept, which stays in it.</summary>
        public static void ClearAndDisposeExcept(this Control.ControlCollection controls, Control keep)
        {
            // Iterates backwards because RemoveAt shifts the later controls down; going forwards
            // would skip every control that follows a removed one.
            for (int i = controls.Count - 1; i >= 0; i--)
            {
                Control c = controls[i];
                if (c != keep)
                {
                    controls.RemoveAt(i);
                    c.Dispose();
                }
            }
        }

        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        private static extern int GetDeviceCaps(IntPtr hdc, int index);

        /// <summary>
        /// True when Excel 2010 (version 14) has the control paint onto a printer device (it does so without
        /// cause, e.g. while a sheet is read); the callers then skip painting to prevent flicker.
        /// </summary>
        public static bool IsExcel2010DrawingForPrinter(this Control ctrl, Graphics graphics)
        {
            if ((int)ExcelDna.Integration.ExcelDnaUtil.ExcelVersion != 14)
                return false;
            // GetHdc locks the Graphics until ReleaseHdc; the finally block releases the handle
            // even when GetDeviceCaps throws.
            IntPtr hdc = graphics.GetHdc();
            try
            {
                const int TECHNOLOGY = 2, DT_RASPRINTER = 2;
                return GetDeviceCaps(hdc, TECHNOLOGY) == DT_RASPRINTER;
            }
            finally
            {
                graphics.ReleaseHdc(hdc);
            }
        }

        /// <summary>Sets the font only when it differs, so an unchanged font causes no relayout.</summary>
        public static void CheckAndSetFont(this Control ctrl, Font font)
        {
            // The static Equals also copes with a null font on either side.
            if (!Equals(ctrl.Font, font))
                ctrl.Font = font;
        }

        /// <summary>Sets the cell format's font only when the control's font does not match it.</summary>
        public static void CheckAndSetFont(this Control ctrl, CellFormat format)
        {
            if (!format.MatchesFont(ctrl.Font))
                ctrl.Font = format.GetValidFont();
        }

        public static void CenterInParent(this Control ctrl)
        {
            //note - does not preserve anchoring as that is all coming along part for the ride...
            Control oParent = ctrl.Parent;
            if (oParent == null) return;

            // Uses the parent's outer Width and Height, not its client size. Example: parent
            // 300x200 and control 100x50 give left 150-50 = 100 and top 100-25 = 75.
            int left = oParent.Width / 2 - ctrl.Width / 2;
            int top = oParent.Height / 2 - ctrl.Height / 2;

            ctrl.Location = new Point(left, top);
        }



        /// <summary>
        /// The lambdas keep a reference to this object and read it on each event, so changing
        /// Enabled later takes effect on the next mouse press.
        /// </summary>
        public class ReversibleRectangleOptions
        {
            public ReversibleRectangleOptions()
            {
            }

            public ReversibleRectangleOptions(bool enabled, bool constrainToControl)
            {
                Enabled = enabled;
                ConstrainToControl = constrainToControl;
            }

            public bool Enabled { get; set; }
            public bool ConstrainToControl { get; set; }
        }

        public delegate void ReversibleRectangleCompletedHandler(object sender, EventArgs<Rectangle> e);

        /// <summary>
        /// The three locals are captured by all three handlers and form the per-control drag state.
        /// RectCurrentPoint at (-1, -1) means no frame is on screen. Each call adds another set of
        /// handlers.
        /// </summary>
        public static void SetupReversibleRectangle(this Control ctrl, ReversibleRectangleOptions options, ReversibleRectangleCompletedHandler handler)
        {
            bool DrawingRect = false;
            // Last mouse location.  
            Point MouseDownPoint = new Point(-1, -1);
            Point RectCurrentPoint = new Point(-1, -1);

            ctrl.MouseDown += ((sender, e) => {
                // A drag starts only with the left button while enabled. Move and up events check
                // only DrawingRect, so disabling mid-drag does not stop it.
                if (options.Enabled && e.Button == MouseButtons.Left)
                {
                    DrawingRect = true;

                    MouseDownPoint = new Point(e.X, e.Y);
                    RectCurrentPoint = new Point(-1, -1);
                }
            });

            ctrl.MouseMove += ((sender, e) => {
                if (DrawingRect)
                {
                    Point thisPoint = new Point(e.X, e.Y);

                    // only start drawing once we've passed the drag distance tolerance
                    if (RectCurrentPoint.X == -1)
                    {
                        // Movement smaller than half the system drag size on both axes is ignored.
                        // With a 4x4 drag size, moves under 2 px draw nothing. Once the first
                        // frame is drawn, this check is skipped.
                        if (Math.Abs(thisPoint.X - MouseDownPoint.X) < SystemInformation.DragSize.Width / 2 &&
                            Math.Abs(thisPoint.Y - MouseDownPoint.Y) < SystemInformation.DragSize.Height / 2)
                        {
                            return;
                        }
                    }

                    // If we have drawn a previous focus rectangle, unfocus it.  
                    if (RectCurrentPoint.X != -1)
                    {
                        // A reversible frame inverts the screen, so drawing the same rectangle
                        // again erases it; the old frame must be redrawn before the new one.
                        DrawReversibleRectangle(ctrl, MouseDownPoint, RectCurrentPoint, options.ConstrainToControl);
                    }

                    // Draw a new focus rectangle.  
                    RectCurrentPoint = thisPoint;
                    DrawReversibleRectangle(ctrl, MouseDownPoint, thisPoint, options.ConstrainToControl);
                }
            });
            // A click without a real drag draws no frame, so drawnRect stays Empty and the handler
            // is not called.
            ctrl.MouseUp += ((sender, e) => {
                if (DrawingRect)
                {
                    DrawingRect = false;

                    Rectangle drawnRect = Rectangle.Empty;

                    // Get rid of the previous focus rectangle.  
                    if (RectCurrentPoint.X != -1)
                    {
                        // unfocus
                        DrawReversibleRectangle(ctrl, MouseDownPoint, RectCurrentPoint, options.ConstrainToControl);

                        // get drawn rectangle
                        if (handler != null) drawnRect = GetRect(ctrl, MouseDownPoint, RectCurrentPoint, options.ConstrainToControl);
                    }

                    RectCurrentPoint = new Point(-1, -1);
                    MouseDownPoint = new Point(-1, -1);

                    if (handler != null && drawnRect != Rectangle.Empty)
                    { 
                        handler(ctrl, new EventArgs<Rectangle>(drawnRect));
                    }
                }
            });

        }

        /// <summary>
        /// Converts the client-coordinate corners to screen coordinates, because
        /// ControlPaint.DrawReversibleFrame draws on the screen. Calling it twice with the same
        /// points restores the screen.
        /// </summary>
        public static void DrawReversibleRectangle(this Control ctrl, Point p1, Point p2, bool constrainToControl)
        {
            // Convert the points in rectangle's client coordinates 
            // to screen coordinates.  
            Rectangle r = GetRect(ctrl, p1, p2, constrainToControl);


            Point ScreenPoint1 = ctrl.PointToScreen(new Point(r.Left, r.Top));
            Point ScreenPoint2 = ctrl.PointToScreen(new Point(r.Right, r.Bottom));

            // Normalize the rectangle.
            Rectangle rectangle = new Rectangle(ScreenPoint1.X, ScreenPoint1.Y,
                ScreenPoint2.X - ScreenPoint1.X,
                ScreenPoint2.Y - ScreenPoint1.Y);

            // Draw the reversible frame.  
            ControlPaint.DrawReversibleFrame(rectangle, Color.Black,
                FrameStyle.Dashed);
        }

        /// <summary>
        /// Turns any two corners into a rectangle with a top-left origin and non-negative size.
        /// When constrained, it clamps the edges to 0..Width and 0..Height. Example: (50,40) and
        /// (-10,120) on a 100x100 control give (0,40,50,60).
        /// </summary>
        private static Rectangle GetRect(Control ctrl, Point p1, Point p2, bool constrainToControl)
        {
            // Normalize the rectangle.
            int left = Math.Min(p1.X, p2.X);
            int right = Math.Max(p1.X, p2.X);
            int top = Math.Min(p1.Y, p2.Y);
            int bottom = Math.Max(p1.Y, p2.Y);

            if (constrainToControl)
            {
                left = Math.Max(left, 0);
                right = Math.Min(right, ctrl.Width);
                top = Math.Max(top, 0);
                bottom = Math.Min(bottom, ctrl.Height);
            }

            Point point1 = new Point(left, top);
            Point point2 = new Point(right, bottom);

            return new Rectangle(point1.X, point1.Y,
                point2.X - point1.X,
                point2.Y - point1.Y);
        }

        /// <summary>
        /// Maps the value from the far end, so with Maximum 10 a value of 3 sets Value 7, and
        /// GetValueInverted returns 3 again.
        /// </summary>
        public static void SetValueInverted(this TrackBar trk, int value)
        {
            trk.Value = trk.Maximum - value;
        }

        public static int GetValueInverted(this TrackBar trk)
        {
            return trk.Maximum - trk.Value;
        }

        /// <summary>
        /// Removes the row's style and controls, moves every later row up by one, then decrements
        /// RowCount. The removed controls are not disposed.
        /// </summary>
        public static void RemoveRow(this TableLayoutPanel panel, int rowIndex)
        {
            panel.RowStyles.RemoveAt(rowIndex);

            for (var i = 0; i < panel.ColumnCount; i++)
            {
                var control = panel.GetControlFromPosition(i, rowIndex);
                panel.Controls.Remove(control);
            }

            // Ascending order moves each row into the slot freed just above it.
            for (var i = rowIndex + 1; i < panel.RowCount; i++)
            {
                for (var j = 0; j < panel.ColumnCount; j++)
                {
                    var control = panel.GetControlFromPosition(j, i);
                    if (control != null)
                    {
                        panel.SetRow(control, i - 1);
                    }
                }
            }

            panel.RowCount--;
        }

        /// <summary>
        /// converts on object with integer fields Left, Right, Top, and Bottom to a padding
        /// </summary>
        public static Padding ToPadding(this BoxModelElement elem)
        {
            // Padding's constructor takes left, top, right, bottom in that order.
            return new Padding(elem.Left, elem.Top, elem.Right, elem.Bottom);
        }


        /// <summary>
        /// Measures the text in the control's font. While it is too wide, it keeps the share of
        /// characters given by max width over measured width, minus three for the ellipsis, and
        /// measures again. Example: 40 chars measuring 200 px with a 100 px limit keeps 17 chars
        /// plus "...". A zero width measurement yields an infinite ratio, so the text is returned
        /// unchanged.
        /// </summary>
        public static string TrimWithEllipsis( string text, Control ctrl, int maxSizeInPixels )
        {
            string result = text;
            using ( Graphics g = ctrl.CreateGraphics() )
            {
                int textSizeInPixels = Convert.ToInt32(g.MeasureString(result, ctrl.Font).Width);
                double ratio = Convert.ToDouble(maxSizeInPixels) / textSizeInPixels;

                while ( ratio < 1.0 )
                {
                    int chars = Math.Max( Convert.ToInt32( result.Length * ratio ) - 3, 0);
                    if (chars == 0)
                    {
                        return "...";
                    }

                    int oldLength = result.Length;
                    result = result.Substring(0, chars) + "...";
                    int newLength = result.Length;

                    // When cutting no longer shortens the string, the forced ratio ends the loop
                    // and the current string is returned, even if it is still wider than the
                    // limit.
                    if (oldLength == newLength)
                    {
                        ratio = 2.0;
                    }
                    else
                    {
                        textSizeInPixels = Convert.ToInt32(g.MeasureString(result, ctrl.Font).Width);
                        ratio = Convert.ToDouble(maxSizeInPixels) / textSizeInPixels;
                    }
                }
            }

            return result;
        }
    }
}
