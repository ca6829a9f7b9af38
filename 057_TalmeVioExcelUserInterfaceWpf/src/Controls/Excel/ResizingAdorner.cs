using System;
using System.Drawing;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace TalmeVio.Excel.UserInterface.Wpf.Controls.Excel
{
    /// <summary>
    /// A drag handle on the bottom-right corner of an element. Sizes are in device-independent units; the axis that
    /// may not be resized is reported as NaN.
    /// </summary>
    public class ResizingAdorner : Adorner
    {
        private readonly Thumb _thumb;
        private readonly VisualCollection _visuals;
        private readonly bool _horizontal;
        private readonly bool _vertical;
        private readonly bool _resizeElement;
        private readonly bool _keepAspectRatio;

        /// <param name="horizontal">The width may change.</param>
        /// <param name="vertical">The height may change.</param>
        /// <param name="resizeElement">The element itself follows the drag (otherwise only the events report it).</param>
        /// <param name="showBorder">A dashed frame marks the element.</param>
        /// <param name="keepAspectRatio">The height follows the width in the element's current proportion.</param>
        public ResizingAdorner(UIElement adornedElement, bool horizontal, bool vertical, bool resizeElement, bool showBorder, bool keepAspectRatio)
            : base(adornedElement)
        {
            _horizontal = horizontal;
            _vertical = vertical;
            _resizeElement = resizeElement;
            _keepAspectRatio = keepAspectRatio;
            _visuals = new VisualCollection(this);
            if (showBorder)
                _visuals.Add(new System.Windows.Shapes.Rectangle { Stroke = System.Windows.Media.Brushes.Black, StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 4, 4 }, Opacity = 0.4 });
            _thumb = new Thumb { Width = 10, Height = 10, Opacity = 0.4, Background = System.Windows.Media.Brushes.MediumBlue };
            _thumb.Cursor = horizontal && vertical ? Cursors.SizeNWSE : horizontal ? Cursors.SizeWE : Cursors.SizeNS;
            _thumb.DragDelta += Thumb_DragDelta;
            _thumb.DragCompleted += (s, e) => Resized?.Invoke(this, new EventArgs<SizeF>(new SizeF(
                _horizontal ? (float)AdornedElement.RenderSize.Width : float.NaN,
                _vertical ? (float)AdornedElement.RenderSize.Height : float.NaN)));
            _visuals.Add(_thumb);
        }

        /// <summary>Raised at each step of a drag with the change of size.</summary>
        public event EventHandler<EventArgs<SizeF>> UpdateSize;

        /// <summary>Raised when a drag ends, with the element's size.</summary>
        public event EventHandler<EventArgs<SizeF>> Resized;

        private void Thumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            double dx = _horizontal ? e.HorizontalChange : double.NaN;
            double dy = _vertical ? e.VerticalChange : double.NaN;
            var size = AdornedElement.RenderSize;
            if (_keepAspectRatio && _horizontal && size.Width > 0)
                dy = dx * size.Height / size.Width;
            if (_resizeElement && AdornedElement is FrameworkElement element)
            {
                if (!double.IsNaN(dx))
                    element.Width = Math.Max(_thumb.Width, size.Width + dx);
                if (!double.IsNaN(dy))
                    element.Height = Math.Max(_thumb.Height, size.Height + dy);
            }
            UpdateSize?.Invoke(this, new EventArgs<SizeF>(new SizeF((float)dx, (float)dy)));
        }

        protected override int VisualChildrenCount => _visuals.Count;

        protected override Visual GetVisualChild(int index) => _visuals[index];

        protected override System.Windows.Size ArrangeOverride(System.Windows.Size finalSize)
        {
            var size = AdornedElement.RenderSize;
            foreach (UIElement child in _visuals)
            {
                if (child == _thumb)
                    child.Arrange(new Rect(size.Width - _thumb.Width / 2, size.Height - _thumb.Height / 2, _thumb.Width, _thumb.Height));
                else
                    child.Arrange(new Rect(size));
            }
            return finalSize;
        }
    }
}
