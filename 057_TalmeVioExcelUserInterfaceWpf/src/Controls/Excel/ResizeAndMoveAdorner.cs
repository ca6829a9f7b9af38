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
    /// Move and resize handles over an item: a handle on its top-left corner moves it, one on its bottom-right corner
    /// sizes it. The adorner sits on the item's container and frames the item of interest inside it; it only reports
    /// the changes (device-independent units), the owner moves and sizes the item.
    /// </summary>
    public class ResizeAndMoveAdorner : Adorner
    {
        private readonly UIElement _item;
        private readonly Thumb _mover;
        private readonly Thumb _resizer;
        private readonly VisualCollection _visuals;

        public ResizeAndMoveAdorner(UIElement adornedElement, UIElement itemOfInterest, bool showBorder)
            : base(adornedElement)
        {
            _item = itemOfInterest ?? adornedElement;
            _visuals = new VisualCollection(this);
            if (showBorder)
                _visuals.Add(new System.Windows.Shapes.Rectangle { Stroke = System.Windows.Media.Brushes.Black, StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 4, 4 }, Opacity = 0.4 });
            _mover = new Thumb { Width = 10, Height = 10, Opacity = 0.4, Cursor = Cursors.SizeAll, Background = System.Windows.Media.Brushes.MediumBlue };
            _mover.DragDelta += (s, e) => UpdatePosition?.Invoke(this, new EventArgs<PointF>(new PointF((float)e.HorizontalChange, (float)e.VerticalChange)));
            _resizer = new Thumb { Width = 10, Height = 10, Opacity = 0.4, Cursor = Cursors.SizeNWSE, Background = System.Windows.Media.Brushes.MediumBlue };
            _resizer.DragDelta += (s, e) => UpdateSize?.Invoke(this, new EventArgs<SizeF>(new SizeF((float)e.HorizontalChange, (float)e.VerticalChange)));
            _visuals.Add(_mover);
            _visuals.Add(_resizer);
        }

        /// <summary>Raised at each step of a move with the change of position.</summary>
        public event EventHandler<EventArgs<PointF>> UpdatePosition;

        /// <summary>Raised at each step of a resize with the change of size.</summary>
        public event EventHandler<EventArgs<SizeF>> UpdateSize;

        protected override int VisualChildrenCount => _visuals.Count;

        protected override Visual GetVisualChild(int index) => _visuals[index];

        protected override System.Windows.Size ArrangeOverride(System.Windows.Size finalSize)
        {
            // the item's bounds in the container's coordinates
            var bounds = _item == AdornedElement ? new Rect(_item.RenderSize) : _item.TransformToAncestor(AdornedElement).TransformBounds(new Rect(_item.RenderSize));
            foreach (UIElement child in _visuals)
            {
                if (child == _mover)
                    child.Arrange(new Rect(bounds.Left - _mover.Width / 2, bounds.Top - _mover.Height / 2, _mover.Width, _mover.Height));
                else if (child == _resizer)
                    child.Arrange(new Rect(bounds.Right - _resizer.Width / 2, bounds.Bottom - _resizer.Height / 2, _resizer.Width, _resizer.Height));
                else
                    child.Arrange(bounds);
            }
            return finalSize;
        }
    }
}
