using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using GemBox.Presentation;
using TalmeVio.Model;
using Color = System.Drawing.Color;

namespace TalmeVio.Controller
{
    /// <summary>
    /// Edits the annotations on the active slide of an annotated viewport's presentation. Locations are in points on the
    /// slide; a group's drawings are placed within the group. Kinds of annotation are told apart by their alternative-text
    /// description. An annotation added "to all" gets a copy of the same name on every slide, and changes made "to all"
    /// reach every drawing of that name. Every change can be undone and redone.
    /// </summary>
    public class AnnotatedViewportController
    {
        const string Measure = "XL3VerticalMeasure", Sizer = "XL3GroupSizer", MeasureLine = "XL3MeasureTextConnector",
            FixedEnd = "XL3KeepCenter", VariableEnd = "XL3KeepBottom", ArrowLine = "XL3ArrowLine", ArrowLineLine = "XL3ArrowLineLine",
            ArrowHead = "XL3ArrowLineTriangle", NoteMarker = "XL3NoteMarker", NoteText = "XL3NoteMarkerText", SourceRange = "XL3SourceRange";
        const float MarkerSize = 5, NoteSize = 20, ArrowHeadSize = 10;

        readonly AnnotatedViewport _viewport;
        readonly Stack<Snapshot> _undo = new Stack<Snapshot>(), _redo = new Stack<Snapshot>();

        public AnnotatedViewportController(AnnotatedViewport viewport)
        {
            _viewport = viewport;
        }

        Slide ActiveSlide => _viewport.ActiveSlide >= 0 && _viewport.ActiveSlide < _viewport.Document.Slides.Count ? _viewport.Document.Slides[_viewport.ActiveSlide] : null;

        IEnumerable<VisualDrawing> ActiveDrawings => ActiveSlide?.Content.Drawings.OfType<VisualDrawing>() ?? Enumerable.Empty<VisualDrawing>();

        public string GetSlideDescription(Slide slide) => slide?.Name;

        public void SetSlideDescription(Slide slide, string description)
        {
            if (slide != null)
                slide.Name = description;
        }

        #region Locations

        /// <summary>Where the drawing lies on the slide (rotation aside); empty for none.</summary>
        public RectangleF GetLocation(VisualDrawing drawing)
        {
            if (drawing == null)
                return RectangleF.Empty;
            var l = drawing.Layout;
            var r = new RectangleF((float)(double)l.Left, (float)(double)l.Top, (float)(double)l.Width, (float)(double)l.Height);
            for (var p = drawing.Parent; p != null; p = p.Parent)
                r.Offset((float)(double)p.Layout.Left, (float)(double)p.Layout.Top);
            return r;
        }

        void SetLocation(VisualDrawing drawing, RectangleF r)
        {
            var offset = GetLocation(drawing.Parent);
            drawing.Layout.Left = r.Left - offset.Left;
            drawing.Layout.Top = r.Top - offset.Top;
            drawing.Layout.Width = Math.Max(0, r.Width);
            drawing.Layout.Height = Math.Max(0, r.Height);
            LayOut(drawing);
        }

        public List<RectangleF> GetAllRects() => ActiveDrawings.Select(GetLocation).ToList();

        bool Contains(VisualDrawing drawing, System.Windows.Point pos)
        {
            var r = GetLocation(drawing);
            r.Inflate(3, 3);
            var p = RotatePoint(new PointF((float)pos.X, (float)pos.Y), new PointF(r.Left + r.Width / 2, r.Top + r.Height / 2), -drawing.Layout.Rotation);
            return r.Contains(p);
        }

        /// <summary>The top-most drawing of the active slide under the point, and its location.</summary>
        public VisualDrawing FindObjectAtPosition(System.Windows.Point pos, out RectangleF location)
        {
            var found = ActiveDrawings.LastOrDefault(d => Contains(d, pos));
            location = GetLocation(found);
            return found;
        }

        /// <summary>The top-most drawing of the group that matches and lies under the point, and its location.</summary>
        public VisualDrawing FindObjectInGroupAtPosition(GroupShape group, System.Windows.Point pos, Func<VisualDrawing, bool> match, out RectangleF location)
        {
            var found = group.Drawings.OfType<VisualDrawing>().Where(match).LastOrDefault(d => Contains(d, pos));
            location = GetLocation(found);
            return found;
        }

        /// <summary>The point turned clockwise (as on screen) about the centre by the angle in degrees.</summary>
        public static PointF RotatePoint(PointF point, PointF centre, double degrees)
        {
            double a = degrees * Math.PI / 180, dx = point.X - centre.X, dy = point.Y - centre.Y;
            return new PointF((float)(centre.X + dx * Math.Cos(a) - dy * Math.Sin(a)), (float)(centre.Y + dx * Math.Sin(a) + dy * Math.Cos(a)));
        }

        /// <summary>
        /// The ends of a measure of the given size, within the shape: its fixed end (XL3KeepCenter) and the end that
        /// follows the size (XL3KeepBottom), each the centre of an end marker. Rotation "0" runs top to bottom, "90" left
        /// to right, "180" bottom to top and "270" right to left; a trailing "F" swaps the ends.
        /// </summary>
        public static Dictionary<string, PointF> GetMeasurePositions(float width, float height, float markerWidth, float markerHeight, string rotation, float scale)
        {
            float mx = markerWidth * scale / 2, my = markerHeight * scale / 2;
            PointF top = new PointF(width / 2, my), bottom = new PointF(width / 2, height - my), left = new PointF(mx, height / 2), right = new PointF(width - mx, height / 2);
            PointF start, end;
            switch (rotation?.TrimEnd('F'))
            {
                case "90": start = left; end = right; break;
                case "180": start = bottom; end = top; break;
                case "270": start = right; end = left; break;
                default: start = top; end = bottom; break;
            }
            bool flipped = rotation?.EndsWith("F") == true;
            return new Dictionary<string, PointF> { [FixedEnd] = flipped ? end : start, [VariableEnd] = flipped ? start : end };
        }

        #endregion

        #region Kinds

        static string Kind(VisualDrawing drawing) => drawing?.AlternativeText.Description;

        public bool IsMeasure(VisualDrawing drawing) => drawing is GroupShape && Kind(drawing) == Measure;

        public bool IsMeasureFlipped(VisualDrawing drawing) => IsMeasure(drawing) && drawing.AlternativeText.Title?.EndsWith("F") == true;

        public bool CanRotate(VisualDrawing drawing) => IsMeasure(drawing);

        /// <summary>True for an arrow line: a group drawn along its vertical centre line and turned by its rotation.</summary>
        public bool TreatAsLine(VisualDrawing drawing) => drawing is GroupShape && Kind(drawing) == ArrowLine;

        public bool IsRangeShape(VisualDrawing drawing) => Kind(drawing) == SourceRange;

        /// <summary>A measure's rotation ("0", "90", "180", "270", "F" when flipped); else the rotation in whole degrees.</summary>
        public string GetShapeRotation(VisualDrawing drawing) => IsMeasure(drawing) ? drawing.AlternativeText.Title ?? "0" : ((int)(drawing?.Layout.Rotation ?? 0)).ToString();

        public Color GetVerticalMeasureColour(VisualDrawing drawing) =>
            (Child(drawing as GroupShape, MeasureLine) as VisualShape)?.Format.Outline.Fill is SolidFillFormat f ? Color.FromArgb(f.Color.A, f.Color.R, f.Color.G, f.Color.B) : Color.Empty;

        /// <summary>Colours the measure; moving from one colour of the list to another also turns it the other way.</summary>
        public void SetVerticalMeasureColour(VisualDrawing drawing, Color colour, int oldIndex, int newIndex)
        {
            if (!IsMeasure(drawing))
                return;
            Record();
            SetMeasureColour((GroupShape)drawing, colour);
            if (oldIndex >= 0 && oldIndex != newIndex)
            {
                var rotation = drawing.AlternativeText.Title ?? "0";
                drawing.AlternativeText.Title = rotation.EndsWith("F") ? rotation.TrimEnd('F') : rotation + "F";
                LayOut(drawing);
            }
        }

        public IEnumerable<VisualDrawing> FindAllNoteText() => ActiveDrawings.Where(d => Kind(d) == NoteText).ToList();

        #endregion

        #region Adding

        static GemBox.Presentation.Color ToGemBox(Color c) => GemBox.Presentation.Color.FromRgb(c.R, c.G, c.B, (255 - c.A) / 255.0);

        static Shape NewShape(GroupShape parent, ShapeGeometryType type, string kind, double left, double top, double width, double height, string text = null)
        {
            var shape = parent.AddTextBox(left, top, width, height).Shape;
            shape.ShapeType = type;
            shape.AlternativeText.Description = kind;
            if (text != null)
                shape.Text.AddParagraph().AddRun(text);
            return shape;
        }

        static T NewDrawing<T>(GroupShape parent, T drawing, string kind) where T : VisualDrawing
        {
            drawing.AlternativeText.Description = kind;
            return parent.Drawings.AddClone(drawing);
        }

        static void Outline(VisualShape shape, Color colour, double width)
        {
            shape.Format.Outline.Fill.SetSolid(ToGemBox(colour));
            shape.Format.Outline.Width = width;
        }

        /// <summary>Names the new drawing, copies it to every other slide when asked, and returns it.</summary>
        T Added<T>(T drawing, bool toAll) where T : VisualDrawing
        {
            drawing.Name = "Annotation " + Guid.NewGuid().ToString("N");
            LayOut(drawing);
            if (toAll)
            {
                foreach (var slide in _viewport.Document.Slides.Where(s => s != ActiveSlide))
                    slide.Content.Drawings.AddClone(drawing);
            }
            return drawing;
        }

        /// <summary>A filled rectangle.</summary>
        public VisualDrawing AddShape()
        {
            Record();
            var shape = NewShape(ActiveSlide.Content, ShapeGeometryType.Rectangle, null, 20, 20, 100, 60);
            shape.Format.Fill.SetSolid(GemBox.Presentation.Color.FromRgb(68, 114, 196));
            return Added(shape, false);
        }

        public VisualDrawing AddText(bool toAll)
        {
            Record();
            var shape = NewShape(ActiveSlide.Content, ShapeGeometryType.Rectangle, "XL3Text", 20, 20, 120, 30, "Text");
            shape.Format.Fill.SetNone();
            return Added(shape, toAll);
        }

        VisualDrawing AddHighlight(ShapeGeometryType type, bool toAll)
        {
            Record();
            var shape = NewShape(ActiveSlide.Content, type, "XL3Highlight", 20, 20, 100, 50);
            shape.Format.Fill.SetNone();
            Outline(shape, Color.FromArgb(226, 0, 26), 2);
            return Added(shape, toAll);
        }

        /// <summary>An outlined ellipse.</summary>
        public VisualDrawing AddHighLight(bool toAll) => AddHighlight(ShapeGeometryType.Ellipse, toAll);

        /// <summary>An outlined rectangle.</summary>
        public VisualDrawing AddHightlightRect(bool toAll) => AddHighlight(ShapeGeometryType.Rectangle, toAll);

        static Shape NewNoteMarker(GroupShape parent, double left, double top, int number)
        {
            var marker = NewShape(parent, ShapeGeometryType.Ellipse, NoteMarker, left, top, NoteSize, NoteSize, number.ToString());
            marker.Format.Fill.SetSolid(GemBox.Presentation.Color.FromRgb(64, 64, 64));
            ((TextRun)marker.Text.Paragraphs[0].Elements[0]).Format.Fill.SetSolid(GemBox.Presentation.Color.FromName(ColorName.White));
            return marker;
        }

        /// <summary>A numbered note marker; the number follows the markers already on the slide.</summary>
        public VisualDrawing AddNote(bool toAll)
        {
            Record();
            var number = ActiveDrawings.Count(d => Kind(d) == NoteMarker) + 1;
            return Added(NewNoteMarker(ActiveSlide.Content, 20, 20, number), toAll);
        }

        /// <summary>A note: a numbered marker with its text beside it, numbered after the notes already on the slide.</summary>
        public VisualDrawing AddNoteText(bool toAll)
        {
            Record();
            var group = NewDrawing(ActiveSlide.Content, new GroupShape(), NoteText);
            group.Layout.Left = 20;
            group.Layout.Top = 20;
            group.Layout.Width = 200;
            group.Layout.Height = NoteSize;
            NewNoteMarker(group, 0, 0, FindAllNoteText().Count());
            NewShape(group, ShapeGeometryType.Rectangle, "XL3NoteText", 0, 0, 0, 0, "Note").Format.Fill.SetNone();
            return Added(group, toAll);
        }

        public VisualDrawing AddWarning(bool toAll)
        {
            Record();
            var shape = NewShape(ActiveSlide.Content, ShapeGeometryType.Triangle, "XL3Warning", 20, 20, 30, 26, "!");
            shape.Format.Fill.SetSolid(GemBox.Presentation.Color.FromRgb(255, 192, 0));
            return Added(shape, toAll);
        }

        /// <summary>A rising line, drawn from its bottom-left to its top-right.</summary>
        public VisualDrawing AddTrend(bool toAll)
        {
            Record();
            var line = NewDrawing(ActiveSlide.Content, new Connector(), "XL3Trend");
            SetLine(line, new PointF(20, 60), new PointF(80, 20));
            Outline(line, Color.FromArgb(141, 179, 4), 2);
            return Added(line, toAll);
        }

        /// <summary>An arrow from its top to its bottom, to be turned and stretched like a line.</summary>
        public VisualDrawing AddArrowLine()
        {
            Record();
            var group = NewDrawing(ActiveSlide.Content, new GroupShape(), ArrowLine);
            group.Layout.Left = 20;
            group.Layout.Top = 20;
            group.Layout.Width = ArrowHeadSize;
            group.Layout.Height = 80;
            NewShape(group, ShapeGeometryType.Rectangle, Sizer, 0, 0, 0, 0).Format.Fill.SetNone();
            Outline(NewDrawing(group, new Connector(), ArrowLineLine), Color.Black, 1.5);
            var head = NewShape(group, ShapeGeometryType.Triangle, ArrowHead, 0, 0, 0, 0);
            head.Layout.Rotation = 180;
            head.Format.Fill.SetSolid(GemBox.Presentation.Color.FromName(ColorName.Black));
            return Added(group, false);
        }

        /// <summary>A measure in the colour, "0" upright and "90" lying (see <see cref="GetMeasurePositions"/>).</summary>
        public VisualDrawing AddMeasure(Color colour, string rotation)
        {
            Record();
            var group = NewDrawing(ActiveSlide.Content, new GroupShape(), Measure);
            group.AlternativeText.Title = rotation;
            bool lying = rotation?.TrimEnd('F') == "90" || rotation?.TrimEnd('F') == "270";
            group.Layout.Left = 20;
            group.Layout.Top = 20;
            group.Layout.Width = lying ? 80 : 30;
            group.Layout.Height = lying ? 30 : 80;
            NewShape(group, ShapeGeometryType.Rectangle, Sizer, 0, 0, 0, 0, "Δ").Format.Fill.SetNone();
            NewDrawing(group, new Connector(), MeasureLine).Format.Outline.Width = 1.5;
            NewShape(group, ShapeGeometryType.Rectangle, FixedEnd, 0, 0, 0, 0);
            NewShape(group, ShapeGeometryType.Rectangle, VariableEnd, 0, 0, 0, 0);
            SetMeasureColour(group, colour);
            return Added(group, false);
        }

        static void SetMeasureColour(GroupShape measure, Color colour)
        {
            foreach (var part in measure.Drawings.OfType<VisualShape>().Where(d => Kind(d) != Sizer))
            {
                part.Format.Outline.Fill.SetSolid(ToGemBox(colour));
                if (!(part is Connector))
                    part.Format.Fill.SetSolid(ToGemBox(colour));
            }
        }

        /// <summary>Shows the viewport's second range as a picture (at the point given, else the slide's top-left).</summary>
        public void AddExcelRange(Model.Range range, float? x, float? y)
        {
            Record();
            _viewport.SecondRange = range;
            var picture = NewRangePicture(ActiveSlide.Content, range, x ?? 0, y ?? 0, range.Width, range.Height);
            Added(picture, false);
        }

        static Picture NewRangePicture(GroupShape parent, Model.Range range, double left, double top, double width, double height)
        {
            using (var image = range.GetBitmap())
            using (var ms = new MemoryStream())
            {
                image.Save(ms, ImageFormat.Png);
                ms.Position = 0;
                var picture = parent.AddPicture(PictureContentType.Png, ms, left, top, width, height);
                picture.AlternativeText.Description = SourceRange;
                return picture;
            }
        }

        /// <summary>Puts a new picture of the second range in place of the range shape (same name, place and order).</summary>
        public void RefreshSourceRange(VisualDrawing drawing)
        {
            var parent = drawing?.Parent;
            if (!IsRangeShape(drawing) || parent == null || _viewport.SecondRange?.IsValid != true)
                return;
            Record();
            var l = drawing.Layout;
            var picture = NewRangePicture(parent, _viewport.SecondRange, (double)l.Left, (double)l.Top, (double)l.Width, (double)l.Height);
            picture.Name = drawing.Name;
            parent.Drawings.Remove(picture);
            parent.Drawings[parent.Drawings.IndexOf(drawing)] = picture;
        }

        /// <summary>The drawing of the active slide with the same name, or null.</summary>
        public VisualDrawing MatchShapeByName(VisualDrawing drawing) => drawing == null ? null : ActiveDrawings.FirstOrDefault(d => d.Name == drawing.Name);

        #endregion

        #region Changing

        /// <summary>The drawing, and with toAll every drawing of the same name on any slide.</summary>
        IEnumerable<VisualDrawing> Targets(VisualDrawing drawing, bool toAll)
        {
            var targets = new List<VisualDrawing> { drawing };
            if (toAll && drawing.Name != null)
                targets.AddRange(_viewport.Document.Slides.SelectMany(s => s.Content.Drawings.OfType<VisualDrawing>()).Where(d => d != drawing && d.Name == drawing.Name));
            return targets;
        }

        /// <summary>Places the parts of a measure, arrow or note within the group after its size changed.</summary>
        void LayOut(VisualDrawing drawing)
        {
            if (!(drawing is GroupShape group))
                return;
            float w = (float)(double)group.Layout.Width, h = (float)(double)group.Layout.Height;
            switch (Kind(group))
            {
                case Measure:
                    Place(Child(group, Sizer), new RectangleF(0, 0, w, h));
                    var ends = GetMeasurePositions(w, h, MarkerSize, MarkerSize, group.AlternativeText.Title, 1);
                    foreach (var end in ends)
                        Place(Child(group, end.Key), new RectangleF(end.Value.X - MarkerSize / 2, end.Value.Y - MarkerSize / 2, MarkerSize, MarkerSize));
                    SetLine(Child(group, MeasureLine), ends[FixedEnd], ends[VariableEnd]);
                    break;
                case ArrowLine:
                    Place(Child(group, Sizer), new RectangleF(0, 0, w, h));
                    SetLine(Child(group, ArrowLineLine), new PointF(w / 2, 0), new PointF(w / 2, Math.Max(0, h - ArrowHeadSize)));
                    Place(Child(group, ArrowHead), new RectangleF(0, Math.Max(0, h - ArrowHeadSize), w, Math.Min(h, ArrowHeadSize)));
                    break;
                case NoteText:
                    Place(Child(group, NoteMarker), new RectangleF(0, 0, NoteSize, NoteSize));
                    Place(group.Drawings.OfType<VisualDrawing>().FirstOrDefault(d => Kind(d) != NoteMarker), new RectangleF(NoteSize + 4, 0, Math.Max(0, w - NoteSize - 4), h));
                    break;
            }
        }

        static VisualDrawing Child(GroupShape group, string kind) => group?.Drawings.OfType<VisualDrawing>().FirstOrDefault(d => Kind(d) == kind);

        static void Place(VisualDrawing drawing, RectangleF r)
        {
            if (drawing == null)
                return;
            drawing.Layout.Left = r.Left;
            drawing.Layout.Top = r.Top;
            drawing.Layout.Width = r.Width;
            drawing.Layout.Height = r.Height;
        }

        /// <summary>Lays a line from start to end (within its parent); the flips keep which end is the start.</summary>
        static void SetLine(VisualDrawing line, PointF start, PointF end)
        {
            if (line == null)
                return;
            Place(line, new RectangleF(Math.Min(start.X, end.X), Math.Min(start.Y, end.Y), Math.Abs(end.X - start.X), Math.Abs(end.Y - start.Y)));
            line.Layout.FlipHorizontal = start.X > end.X;
            line.Layout.FlipVertical = start.Y > end.Y;
        }

        /// <summary>Moves the ends of a line, or of an arrow line (its width kept, turned to point from the first end to the second).</summary>
        public void MoveConnector(VisualDrawing drawing, double x1, double y1, double x2, double y2, bool toAll)
        {
            Record();
            foreach (var target in Targets(drawing, toAll))
            {
                var offset = GetLocation(target.Parent);
                PointF start = new PointF((float)x1 - offset.Left, (float)y1 - offset.Top), end = new PointF((float)x2 - offset.Left, (float)y2 - offset.Top);
                if (TreatAsLine(target))
                {
                    double length = Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1)), width = (double)target.Layout.Width;
                    double cx = (start.X + end.X) / 2.0, cy = (start.Y + end.Y) / 2.0;
                    target.Layout.Left = cx - width / 2;
                    target.Layout.Top = cy - length / 2;
                    target.Layout.Height = length;
                    // The top end, turned about the centre, lands on the start.
                    target.Layout.Rotation = (Math.Atan2(start.X - cx, cy - start.Y) * 180 / Math.PI + 360) % 360;
                    LayOut(target);
                }
                else
                {
                    SetLine(target, start, end);
                }
            }
        }

        public void Resize(VisualDrawing drawing, double width, double height, bool toAll)
        {
            Record();
            foreach (var target in Targets(drawing, toAll))
            {
                target.Layout.Width = width;
                target.Layout.Height = height;
                LayOut(target);
            }
        }

        /// <summary>Moves and scales the drawings as the rectangle <paramref name="from"/> moved and scaled to the new one.</summary>
        public void Move(IEnumerable<VisualDrawing> drawings, RectangleF from, double left, double top, double width, double height)
        {
            Record();
            double sx = from.Width > 0 ? width / from.Width : 1, sy = from.Height > 0 ? height / from.Height : 1;
            foreach (var drawing in drawings.ToList())
            {
                var r = GetLocation(drawing);
                SetLocation(drawing, new RectangleF((float)(left + (r.Left - from.Left) * sx), (float)(top + (r.Top - from.Top) * sy), (float)(r.Width * sx), (float)(r.Height * sy)));
            }
        }

        /// <summary>Turns a measure a quarter clockwise about its centre.</summary>
        public void RotateShape(VisualDrawing drawing)
        {
            if (!CanRotate(drawing))
                return;
            Record();
            var rotation = drawing.AlternativeText.Title ?? "0";
            int.TryParse(rotation.TrimEnd('F'), out var degrees);
            drawing.AlternativeText.Title = ((degrees + 90) % 360).ToString() + (rotation.EndsWith("F") ? "F" : "");
            var r = GetLocation(drawing);
            SetLocation(drawing, new RectangleF(r.Left + (r.Width - r.Height) / 2, r.Top + (r.Height - r.Width) / 2, r.Height, r.Width));
        }

        void Reorder(VisualDrawing drawing, bool toAll, Func<int, int, int> newIndex)
        {
            Record();
            foreach (var target in Targets(drawing, toAll))
            {
                var list = target.Parent?.Drawings;
                if (list == null)
                    continue;
                int index = list.IndexOf(target);
                list.RemoveAt(index);
                list.Insert(Math.Max(0, Math.Min(list.Count, newIndex(index, list.Count))), target);
            }
        }

        public void BringToFront(VisualDrawing drawing, bool toAll) => Reorder(drawing, toAll, (i, count) => count);

        public void SendToBack(VisualDrawing drawing, bool toAll) => Reorder(drawing, toAll, (i, count) => 0);

        public void BringForward(VisualDrawing drawing, bool toAll) => Reorder(drawing, toAll, (i, count) => i + 1);

        public void SendBackward(VisualDrawing drawing, bool toAll) => Reorder(drawing, toAll, (i, count) => i - 1);

        /// <summary>Takes the drawings off their slides; with the last range shape gone, a second range can be added again.</summary>
        public void DeleteShapes(IEnumerable<VisualDrawing> drawings)
        {
            Record();
            foreach (var drawing in drawings.ToList())
                drawing.Parent?.Drawings.Remove(drawing);
            if (!_viewport.Document.Slides.SelectMany(s => s.Content.Drawings.OfType<VisualDrawing>()).Any(IsRangeShape))
                _viewport.SecondRange = null;
        }

        /// <summary>Records the edit just made to the drawings so it can be undone: undoing puts the unchanged copies back.</summary>
        public void EditShapes(List<VisualDrawing> drawings, List<VisualDrawing> unchanged)
        {
            var before = Take();
            for (int i = 0; i < drawings.Count && i < unchanged.Count; i++)
            {
                foreach (var (_, items) in before.Lists)
                {
                    int index = Array.IndexOf(items, drawings[i]);
                    if (index >= 0)
                        items[index] = unchanged[i];
                }
            }
            _undo.Push(before);
            _redo.Clear();
        }

        #endregion

        #region Undo

        /// <summary>The drawings of every slide and group in order, with their places, measure rotations and the second range.</summary>
        class Snapshot
        {
            public readonly List<(List<Drawing> Owner, Drawing[] Items)> Lists = new List<(List<Drawing>, Drawing[])>();
            public readonly List<(VisualDrawing Drawing, double[] Layout, string Title)> Layouts = new List<(VisualDrawing, double[], string)>();
            public Model.Range SecondRange;
        }

        Snapshot Take()
        {
            var snapshot = new Snapshot { SecondRange = _viewport.SecondRange };
            foreach (var slide in _viewport.Document.Slides)
                Take(slide.Content, snapshot);
            return snapshot;
        }

        static void Take(GroupShape group, Snapshot snapshot)
        {
            snapshot.Lists.Add((group.Drawings, group.Drawings.ToArray()));
            foreach (var d in group.Drawings.OfType<VisualDrawing>())
            {
                var l = d.Layout;
                snapshot.Layouts.Add((d, new[] { (double)l.Left, (double)l.Top, (double)l.Width, (double)l.Height, l.Rotation, l.FlipHorizontal ? 1 : 0, l.FlipVertical ? 1 : 0 }, d.AlternativeText.Title));
                if (d is GroupShape child)
                    Take(child, snapshot);
            }
        }

        void Restore(Snapshot snapshot)
        {
            foreach (var (owner, items) in snapshot.Lists)
            {
                owner.Clear();
                owner.AddRange(items);
            }
            foreach (var (d, v, title) in snapshot.Layouts)
            {
                d.Layout.Left = v[0];
                d.Layout.Top = v[1];
                d.Layout.Width = v[2];
                d.Layout.Height = v[3];
                d.Layout.Rotation = v[4];
                d.Layout.FlipHorizontal = v[5] == 1;
                d.Layout.FlipVertical = v[6] == 1;
                d.AlternativeText.Title = title;
            }
            _viewport.SecondRange = snapshot.SecondRange;
        }

        void Record()
        {
            _undo.Push(Take());
            _redo.Clear();
        }

        public void Undo()
        {
            if (_undo.Count == 0)
                return;
            _redo.Push(Take());
            Restore(_undo.Pop());
        }

        public void Redo()
        {
            if (_redo.Count == 0)
                return;
            _undo.Push(Take());
            Restore(_redo.Pop());
        }

        public void GetCanDos(out bool canUndo, out bool canRedo)
        {
            canUndo = _undo.Count > 0;
            canRedo = _redo.Count > 0;
        }

        public void ClearUndoStack()
        {
            _undo.Clear();
            _redo.Clear();
        }

        #endregion
    }
}
