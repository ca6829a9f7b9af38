/*
 * Draws label text turned clockwise by an angle given in degrees. OnPaint measures the unrotated
 * text, works out how far the turned text would reach into negative coordinates and how far
 * TextAlign should shift it, then translates, rotates and draws. GetPreferredSize and AdjustSize
 * size the control to the rotated bounding box when AutoSize is on. SetBoundsCore records the last
 * size set, and AdjustSize restores it when AutoSize is off. Setting Angle repaints, resizes and
 * then raises AngleChanged.
 */
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System;

namespace TalmeVio.Excel.UserInterface.Controls
{
    /// <summary>
    /// A label that works like the normal <see cref="Label"/>,
    /// except that it allows its text to be rotated.
    /// </summary>
    public class RotatedLabel : Label
    {
        /// <summary>
        /// These hold the last width and height that reached SetBoundsCore, and AdjustSize falls
        /// back to them when AutoSize is off.
        /// </summary>
        private int _originalWidth;
        private int _originalHeight;
        private double _angle;

        /// <summary>
        /// Initializes a new instance of the <see cref="RotatedLabel"/> class.
        /// </summary>
        public RotatedLabel()
        {
            _originalHeight = Height;
            _originalWidth = Width;
        }

        /// <summary>
        /// Gets or sets the angle (in degrees) that the text should be rotated.
        /// </summary>
        /// <remarks>
        /// The angle is clockwise, so the text will rotate clockwise when
        /// it is increased.
        /// </remarks>
        /// <seealso cref="AngleChanged"/>
        [Description("The clockwise angle that the text should be rotated (in degrees).")]
        [Category("Appearance")]
        [DefaultValue(0.0)]
        public double Angle
        {
            get
            {
                return _angle;
            }
            set
            {
                // The angle is stored first, so that the repaint, AdjustSize (which measures with
                // _angle) and the AngleChanged handlers all see the new value.
                _angle = value;
                Invalidate();
                AdjustSize();
                OnAngleChanged(EventArgs.Empty);
            }
        }

        /// <summary>
        /// Occurs after the <see cref="Angle"/> property has changed.
        /// </summary>
        public event EventHandler AngleChanged;
        /// <summary>
        /// Raises the <see cref="AngleChanged"/> event.
        /// </summary>
        /// <param name="e">
        /// An <see cref="EventArgs"/> that contains the event data.
        /// </param>
        /// <seealso cref="Angle"/>
        /// <seealso cref="AngleChanged"/>
        protected virtual void OnAngleChanged(EventArgs e)
        {
            // Copying the delegate to a local before the null check means a handler removed
            // between the check and the call cannot cause a call on null.
            EventHandler handler = AngleChanged;
            if(handler != null)
                handler(this, e);
        }

        /// <summary>
        /// Used as the text colour when disabled. It takes the first BackColor with a nonzero
        /// alpha, starting at this label and walking up the parent chain, and falls back to
        /// SystemColors.Control if all of them are transparent.
        /// </summary>
        private Color DisabledColor
        {
            get
            {
                Color col = BackColor;
                if(col.A == 0)
                {
                    Control ctrl = Parent;
                    while(col.A == 0)
                    {
                        if(ctrl == null)
                            return SystemColors.Control;
                        col = ctrl.BackColor;
                        ctrl = ctrl.Parent;
                    }
                }
                return col;
            }
        }

        /// <summary>
        /// Raises the <see cref="Control.Paint"/> event.
        /// </summary>
        /// <param name="e">
        /// A <see cref="PaintEventArgs"/> that contains the event data.
        /// </param>
        protected override void OnPaint(PaintEventArgs e)
        {
            using(StringFormat f = StringFormat.GenericTypographic)
            {
                // The layout width of 0 sets no width limit, so this is the size of the text
                // before any rotation.
                SizeF straightSize = e.Graphics.MeasureString(Text, Font, 0, f);

                // Math.Sin and Math.Cos take radians, so for example 90 degrees becomes about
                // 1.5708.
                double angleInRads = _angle * (Math.PI / 180d);

                // Rotating about the origin can push corners to negative x or y. The overspill is
                // that distance, and translating by it brings the whole rotated box back to start
                // at 0,0.
                SizeF negativeOverspill = GetNegativeOverspill(straightSize, angleInRads);
                SizeF alignmentOffset = GetAlignmentOffset(GetRotatedTextSize(straightSize));

                // With the default prepend order, the text is first rotated about its own top-left
                // corner and then shifted by the overspill plus alignment offsets.
                e.Graphics.TranslateTransform(
                    negativeOverspill.Width + alignmentOffset.Width,
                    negativeOverspill.Height + alignmentOffset.Height
                );
                e.Graphics.RotateTransform((float)_angle);

                using(Brush brush =
                    new SolidBrush(Enabled ? ForeColor : DisabledColor))
                    e.Graphics.DrawString(Text, Font, brush, 0.0f, 0.0f, f);
            }
            // The transform is reset so that anything drawn later with this Graphics is not
            // rotated or shifted.
            e.Graphics.ResetTransform();
        }

        /// <summary>
        /// Paints the background of the control.
        /// </summary>
        /// <param name="pevent">
        /// A <see cref="PaintEventArgs"/> that contains the event data.
        /// </param>
        protected override void OnPaintBackground(PaintEventArgs pevent)
        {
            // With a Transparent BackColor, a background is drawn only when the parent implements
            // IBackgroundPaint; otherwise nothing is painted behind the text.
            if(BackColor == Color.Transparent)
            {
                // Attempt to have background painted
                // before we paint ourselves...
                IBackgroundPaint painter = Parent as IBackgroundPaint;
                if(painter != null)
                    painter.PaintBackground(pevent);
            }
            else
                base.OnPaintBackground(pevent);
        }

        /// <summary>
        /// With AutoSize the control already fits the rotated text, so no shift is needed.
        /// Otherwise the rotated box is placed by TextAlign: for example, MiddleCenter with Width
        /// 100 and a rotated width of 40 gives an xOffset of 30.
        /// </summary>
        private SizeF GetAlignmentOffset(SizeF rotatedSize)
        {
            if(AutoSize)
                return SizeF.Empty;

            Single xOffset;
            switch(TextAlign)
            {
                case ContentAlignment.TopLeft:
                case ContentAlignment.MiddleLeft:
                case ContentAlignment.BottomLeft:
                    xOffset = 0;
                    break;
                case ContentAlignment.TopCenter:
                case ContentAlignment.MiddleCenter:
                case ContentAlignment.BottomCenter:
                    xOffset = (Width - rotatedSize.Width) / 2;
                    break;
                case ContentAlignment.TopRight:
                case ContentAlignment.MiddleRight:
                case ContentAlignment.BottomRight:
                    xOffset = Width - rotatedSize.Width;
                    break;
                default:
                    xOffset = 0;
                    break;
            }

            Single yOffset;
            switch(TextAlign)
            {
                case ContentAlignment.TopLeft:
                case ContentAlignment.TopCenter:
                case ContentAlignment.TopRight:
                    yOffset = 0;
                    break;
                case ContentAlignment.MiddleLeft:
                case ContentAlignment.MiddleCenter:
                case ContentAlignment.MiddleRight:
                    yOffset = (Height - rotatedSize.Height) / 2;
                    break;
                case ContentAlignment.BottomLeft:
                case ContentAlignment.BottomCenter:
                case ContentAlignment.BottomRight:
                    yOffset = Height - rotatedSize.Height;
                    break;
                default:
                    yOffset = 0;
                    break;
            }
            return new SizeF(xOffset, yOffset);
        }

        /// <summary>
        /// For each axis it takes the smallest coordinate among the rotated corners (w,0), (0,h)
        /// and (w,h), together with 0 for the origin, and returns its absolute value. For example,
        /// w=50 and h=10 at 90 degrees give x values 0, -10 and -10, so the width overspill is 10;
        /// the y values 50, 0 and 50 give 0.
        /// </summary>
        private SizeF GetNegativeOverspill(SizeF straightSize, double angleInRads)
        {
            return new SizeF((float)Math.Abs(Math.Min(Math.Min(straightSize.Width * Math.Cos(angleInRads), -straightSize.Height * Math.Sin(angleInRads)), Math.Min(
                straightSize.Width * Math.Cos(angleInRads) - straightSize.Height * Math.Sin(angleInRads), 0))), (float)Math.Abs(Math.Min(Math.Min(
                straightSize.Width * Math.Sin(angleInRads), straightSize.Height * Math.Cos(angleInRads)), Math.Min(
                straightSize.Width * Math.Sin(angleInRads) + straightSize.Height * Math.Cos(angleInRads), 0))));
        }

        /// <summary>
        /// This member overrides
        /// <see cref="Control.SetBoundsCore(Int32, Int32, Int32, Int32, BoundsSpecified)"/>.
        /// </summary>
        protected override void SetBoundsCore(int x, int y, int width, int height, BoundsSpecified specified)
        {
            // Every size change is recorded here, including the one AdjustSize makes.
            _originalHeight = height;
            _originalWidth = width;
            base.SetBoundsCore(x, y, width, height, specified);
        }

        private void AdjustSize()
        {
            // With AutoSize, PreferredSize goes through GetPreferredSize and so fits the rotated
            // text; otherwise the last recorded size is applied again.
            Size = AutoSize ? PreferredSize : new Size(_originalWidth, _originalHeight);
        }

        /// <summary>
        /// This member overrides <see cref="Control.GetPreferredSize"/>.
        /// </summary>
        public override Size GetPreferredSize(Size proposedSize)
        {
            // It measures the text wrapped to the proposed width, adds borders and padding, turns
            // that box by the angle and rounds up. For example, 60×15 text with no border and zero
            // padding becomes 60×18, and at 90 degrees about 18×60.
            SizeF rotatedTextSize;
            using(StringFormat f = StringFormat.GenericTypographic)
            using(Graphics g = CreateGraphics())
                rotatedTextSize = g.MeasureString(Text, Font, proposedSize.Width, f);
            return Size.Ceiling(GetRotatedTextSize(rotatedTextSize + GetBordersAndPadding()));
        }

        /// <summary>
        /// Fixed allowances are added to Padding.Size: 2 wide and 6 tall with a border, or 3 tall
        /// without one. For example, a padding of 3 on every side (6×6) with a border gives 8×12.
        /// </summary>
        private SizeF GetBordersAndPadding()
        {
            Size baseBorderAndPadding = Padding.Size;
            if(BorderStyle != BorderStyle.None)
            {
                baseBorderAndPadding.Height += 6;
                baseBorderAndPadding.Width += 2;
                return baseBorderAndPadding;
            }
            else
            {
                baseBorderAndPadding.Height += 3;
                return baseBorderAndPadding;
            }
        }

        /// <summary>
        /// Returns the axis-aligned box around a w×h box turned by the angle: width |w cos| + |h
        /// sin| and height |w sin| + |h cos|. For example, 100×20 at 30 degrees gives about
        /// 96.6×67.3.
        /// </summary>
        private SizeF GetRotatedTextSize(SizeF straightSize)
        {
            double angleInRads = _angle * (Math.PI / 180d);

            return new SizeF((float)(Math.Abs(straightSize.Width * Math.Cos(angleInRads)) + Math.Abs(straightSize.Height * Math.Sin(angleInRads))), (float)(Math.Abs(straightSize.Width * Math.Sin(angleInRads)) + Math.Abs(straightSize.Height * Math.Cos(angleInRads))));
        }
    }
}
