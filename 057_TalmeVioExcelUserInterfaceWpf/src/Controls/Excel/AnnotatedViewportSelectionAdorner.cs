using System.Collections.Generic;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using GemBox.Presentation;
using TalmeVio.Controller;

namespace TalmeVio.Excel.UserInterface.Wpf.Controls.Excel
{
    /// <summary>
    /// Frames the shapes of an annotated viewport that are selected besides the main selection, over the slide image.
    /// </summary>
    public class AnnotatedViewportSelectionAdorner : Adorner
    {
        private readonly AnnotatedViewportController _controller;
        private List<VisualDrawing> _selections = new List<VisualDrawing>();
        private static readonly Pen FramePen = new Pen(Brushes.DodgerBlue, 1) { DashStyle = DashStyles.Dash };

        public AnnotatedViewportSelectionAdorner(UIElement image, AnnotatedViewportController controller) : base(image)
        {
            _controller = controller;
            IsHitTestVisible = false;
        }

        /// <summary>Frames these shapes instead of the earlier ones; null frames none.</summary>
        public void UpdateSelections(List<VisualDrawing> selections)
        {
            _selections = selections ?? new List<VisualDrawing>();
            Refresh();
        }

        /// <summary>Redraws the frames where the shapes are now.</summary>
        public void Refresh() => InvalidateVisual();

        protected override void OnRender(DrawingContext drawingContext)
        {
            foreach (var drawing in _selections)
            {
                // locations are in points, the image in device-independent units
                var r = _controller.GetLocation(drawing);
                drawingContext.DrawRectangle(null, FramePen, new Rect(r.Left.PointsToDUI(), r.Top.PointsToDUI(), r.Width.PointsToDUI(), r.Height.PointsToDUI()));
            }
        }
    }
}
