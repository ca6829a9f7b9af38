using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace TalmeVio.Excel.UserInterface.Wpf.Controls.Excel
{
    /// <summary>
    /// Handles on the selected shape of an annotated viewport (a thumb on the slide canvas, or a line): corner handles
    /// size a normal shape, a measure sizes along its direction only, a line moves its ends. Moves of the whole shape
    /// come through <see cref="HandleDragMove"/>. Positions are in device-independent units; with
    /// <see cref="SnapToGuides"/> on, edges within <see cref="SnapDistance"/> of another shape's edge snap to it.
    /// </summary>
    public class AnnotatedViewportAdorner : Adorner
    {
        public enum AdornerTypes
        {
            Normal,
            Measure,
            Line
        }

        private const double SnapDistance = 5;
        private readonly AdornerTypes _type;
        private readonly List<RectangleF> _guides;
        private readonly VisualCollection _visuals;
        private readonly List<Thumb> _handles = new List<Thumb>();
        private System.Windows.Point[] _lastLinePos;

        /// <param name="isConstrained">The shape may be moved and sized (a source range shape may not, and gets no handles).</param>
        /// <param name="allOtherRects">The other shapes' rectangles, the guides to snap to; null for none.</param>
        public AnnotatedViewportAdorner(AdornerTypes type, FrameworkElement adornedElement, bool isConstrained, List<RectangleF> allOtherRects)
            : base(adornedElement)
        {
            _type = type;
            _guides = allOtherRects ?? new List<RectangleF>();
            _visuals = new VisualCollection(this);
            if (!isConstrained)
                return;
            // handle positions as fractions of the element: corners, or the two ends of a line
            var positions = type == AdornerTypes.Line ? new[] { new System.Windows.Point(0, 0), new System.Windows.Point(1, 1) }
                : new[] { new System.Windows.Point(0, 0), new System.Windows.Point(1, 0), new System.Windows.Point(0, 1), new System.Windows.Point(1, 1) };
            foreach (var p in positions)
            {
                var handle = new Thumb { Width = 8, Height = 8, Tag = p, Background = System.Windows.Media.Brushes.White, BorderBrush = System.Windows.Media.Brushes.DodgerBlue };
                handle.Cursor = type == AdornerTypes.Line ? Cursors.Cross : (p.X == p.Y ? Cursors.SizeNWSE : Cursors.SizeNESW);
                handle.DragDelta += Handle_DragDelta;
                handle.DragCompleted += (s, e) => AdjustmentCompleted?.Invoke(this, EventArgs.Empty);
                _handles.Add(handle);
                _visuals.Add(handle);
            }
        }

        /// <summary>Raised when a handle drag has finished.</summary>
        public event EventHandler AdjustmentCompleted;

        public bool SnapToGuides { get; set; }

        /// <summary>For a line: the shape's thumb, moved with the line.</summary>
        public FrameworkElement SelectionItem { get; set; }

        /// <summary>For a measure: the end that stays and the end that follows the size, in points within the shape.</summary>
        public PointF MeasureFixedPoint { get; set; }

        public PointF MeasureVariablePoint { get; set; }

        public bool MeasureFlipped { get; set; }

        /// <summary>For a measure: the direction it points; it is sized along this axis only.</summary>
        public ExpandDirection MeasureDirection { get; set; }

        private Line AdornedLine => AdornedElement as Line;

        /// <summary>Moves the shape (or line) by the drag's change.</summary>
        public void HandleDragMove(DragDeltaEventArgs e)
        {
            if (_type == AdornerTypes.Line && AdornedLine != null)
            {
                var line = AdornedLine;
                _lastLinePos = _lastLinePos ?? new[] { new System.Windows.Point(line.X1, line.Y1), new System.Windows.Point(line.X2, line.Y2) };
                for (int i = 0; i < 2; i++)
                    _lastLinePos[i].Offset(e.HorizontalChange, e.VerticalChange);
                SetLine(_lastLinePos[0], _lastLinePos[1]);
                if (SelectionItem != null)
                    MoveElement(SelectionItem, e.HorizontalChange, e.VerticalChange);
            }
            else
            {
                var element = (FrameworkElement)AdornedElement;
                double left = Canvas.GetLeft(element) + e.HorizontalChange, top = Canvas.GetTop(element) + e.VerticalChange;
                Canvas.SetLeft(element, Snap(left, element.ActualWidth, true));
                Canvas.SetTop(element, Snap(top, element.ActualHeight, false));
            }
            InvalidateArrange();
        }

        /// <summary>Forgets the line position of the drag in progress, so the next drag starts from the line as it is.</summary>
        public void ClearLastLinePos() => _lastLinePos = null;

        private void Handle_DragDelta(object sender, DragDeltaEventArgs e)
        {
            var at = (System.Windows.Point)((Thumb)sender).Tag;
            if (_type == AdornerTypes.Line)
            {
                var line = AdornedLine;
                if (at.X == 0)
                    SetLine(new System.Windows.Point(line.X1 + e.HorizontalChange, line.Y1 + e.VerticalChange), new System.Windows.Point(line.X2, line.Y2));
                else
                    SetLine(new System.Windows.Point(line.X1, line.Y1), new System.Windows.Point(line.X2 + e.HorizontalChange, line.Y2 + e.VerticalChange));
            }
            else
            {
                bool horizontal = _type != AdornerTypes.Measure || MeasureDirection == ExpandDirection.Left || MeasureDirection == ExpandDirection.Right;
                bool vertical = _type != AdornerTypes.Measure || !horizontal;
                var element = (FrameworkElement)AdornedElement;
                double left = Canvas.GetLeft(element), top = Canvas.GetTop(element);
                double right = left + element.ActualWidth, bottom = top + element.ActualHeight;
                if (horizontal)
                {
                    if (at.X == 0) left = Math.Min(SnapEdge(left + e.HorizontalChange, true), right - 1);
                    else right = Math.Max(SnapEdge(right + e.HorizontalChange, true), left + 1);
                }
                if (vertical)
                {
                    if (at.Y == 0) top = Math.Min(SnapEdge(top + e.VerticalChange, false), bottom - 1);
                    else bottom = Math.Max(SnapEdge(bottom + e.VerticalChange, false), top + 1);
                }
                Canvas.SetLeft(element, left);
                Canvas.SetTop(element, top);
                element.Width = right - left;
                element.Height = bottom - top;
            }
            InvalidateArrange();
        }

        private void SetLine(System.Windows.Point start, System.Windows.Point end)
        {
            var line = AdornedLine;
            line.X1 = start.X;
            line.Y1 = start.Y;
            line.X2 = end.X;
            line.Y2 = end.Y;
        }

        private static void MoveElement(FrameworkElement element, double dx, double dy)
        {
            Canvas.SetLeft(element, Canvas.GetLeft(element) + dx);
            Canvas.SetTop(element, Canvas.GetTop(element) + dy);
        }

        /// <summary>The nearest guide edge within the snap distance of <paramref name="edge"/>, else the edge itself.</summary>
        private double SnapEdge(double edge, bool horizontal)
        {
            if (!SnapToGuides)
                return edge;
            var edges = _guides.SelectMany(r => horizontal ? new double[] { r.Left, r.Right } : new double[] { r.Top, r.Bottom });
            var nearest = edges.Select(g => (double?)g).OrderBy(g => Math.Abs(g.Value - edge)).FirstOrDefault();
            return nearest.HasValue && Math.Abs(nearest.Value - edge) <= SnapDistance ? nearest.Value : edge;
        }

        /// <summary>A moved shape's start, snapped when either of its edges is near a guide.</summary>
        private double Snap(double start, double size, bool horizontal)
        {
            double snapped = SnapEdge(start, horizontal);
            if (snapped != start)
                return snapped;
            return SnapEdge(start + size, horizontal) - size;
        }

        protected override int VisualChildrenCount => _visuals.Count;

        protected override Visual GetVisualChild(int index) => _visuals[index];

        protected override System.Windows.Size ArrangeOverride(System.Windows.Size finalSize)
        {
            var line = AdornedLine;
            foreach (var handle in _handles)
            {
                var at = (System.Windows.Point)handle.Tag;
                var centre = line != null
                    ? (at.X == 0 ? new System.Windows.Point(line.X1, line.Y1) : new System.Windows.Point(line.X2, line.Y2))
                    : new System.Windows.Point(at.X * AdornedElement.RenderSize.Width, at.Y * AdornedElement.RenderSize.Height);
                handle.Arrange(new Rect(centre.X - handle.Width / 2, centre.Y - handle.Height / 2, handle.Width, handle.Height));
            }
            return finalSize;
        }
    }
}
