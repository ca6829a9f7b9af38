/*
 * Keeps a list of floating objects (dimension slicers and small multiple charts) picked from the
 * active sheet and moves or resizes them against each other. The selection methods replace the
 * list wholesale, and entering or leaving design mode empties it. The align and match commands
 * take a bound from the picked objects with Bound, then set each object through Apply. The
 * distribute commands place the objects in order of position. Each change ends in Redraw, which
 * asks the workbook to refresh every picked object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Excel.Model;

namespace TalmeVio.Excel.Addin
{
    using Model = TalmeVio.Model;

    /// <summary>
    /// Carries out the designer ribbon's commands: it keeps the floating objects (dimension slicers
    /// and small multiple charts) picked on the active sheet, and lines them up, spaces them out or
    /// gives them one size. Moved objects are marked on the workbook for a redraw.
    /// </summary>
    public class ExcelDesignerHelper
    {
        private readonly WorkbookSet _wbs;
        /// <summary>
        /// Holds references to the model objects themselves, so a move writes straight into the
        /// slicer or chart; every command works on this list.
        /// </summary>
        private readonly List<Model.IFloatingObject> _selected = new List<Model.IFloatingObject>();

        public ExcelDesignerHelper(WorkbookSet wbs)
        {
            _wbs = wbs;
        }

        public void EnterDesignMode(Workbook bk) => _selected.Clear();

        public void ExitDesignMode(Workbook bk) => _selected.Clear();

        public void ClearSelection(Workbook bk) => _selected.Clear();

        public void SelectAll(Workbook bk) => Select(Slicers().Concat(SmallMultipleCharts()));

        public void SelectSlicers(Workbook bk) => Select(Slicers());

        public void SelectSMCs(Workbook bk) => Select(SmallMultipleCharts());

        /// <summary>Picks the objects whose top-left corner lies inside the selected cells.</summary>
        public void SelectRange(Workbook bk)
        {
            var rng = _wbs.SelectedRange;
            if (rng == null)
                return;
            // Left and top edges are inclusive, right and bottom exclusive: for a range at Left
            // 100, Width 50, an object at Left 100 or 149.9 is picked, one at Left 150 is not.
            Select(Slicers().Concat(SmallMultipleCharts()).Where(o =>
                o.Left >= rng.Left && o.Left < rng.Left + rng.Width && o.Top >= rng.Top && o.Top < rng.Top + rng.Height));
        }

        public void AlignLeft(Workbook bk)
        {
            float left = Bound(s => s.Left, false);
            Apply(bk, o => o.Left = left);
        }

        public void AlignRight(Workbook bk)
        {
            float right = Bound(s => s.Left + s.Width, true);
            Apply(bk, o => o.Left = right - o.Width);
        }

        public void AlignCenter(Workbook bk)
        {
            // Uses the midpoint of the whole group's span: lefts 10 and 40 with right edges 60 and
            // 100 give (10 + 100) / 2 = 55, so an object 30 wide gets Left 40.
            float centre = (Bound(s => s.Left, false) + Bound(s => s.Left + s.Width, true)) / 2;
            Apply(bk, o => o.Left = centre - o.Width / 2);
        }

        public void AlignTop(Workbook bk)
        {
            float top = Bound(s => s.Top, false);
            Apply(bk, o => o.Top = top);
        }

        public void AlignBottom(Workbook bk)
        {
            float bottom = Bound(s => s.Top + s.Height, true);
            Apply(bk, o => o.Top = bottom - o.Height);
        }

        public void AlignMiddle(Workbook bk)
        {
            float middle = (Bound(s => s.Top, false) + Bound(s => s.Top + s.Height, true)) / 2;
            Apply(bk, o => o.Top = middle - o.Height / 2);
        }

        /// <summary>Keeps the leftmost and rightmost objects and spaces the rest with equal gaps between them.</summary>
        public void DistributeHorizontal(Workbook bk)
        {
            var ordered = _selected.OrderBy(o => o.Left).ToList();
            // With two objects or fewer the outer ones are all there is, so nothing moves and
            // nothing is redrawn.
            if (ordered.Count < 3)
                return;
            // The free space between the first object's left and the last object's right edge,
            // shared over Count - 1 gaps. For lefts 0, 50, 200 and widths 40, 40, 60: (260 - 140)
            // / 2 = 60, so the lefts become 0, 100, 200.
            float gap = (ordered.Last().Left + ordered.Last().Width - ordered[0].Left - ordered.Sum(o => o.Width)) / (ordered.Count - 1);
            float left = ordered[0].Left;
            foreach (var o in ordered)
            {
                o.Left = left;
                left += o.Width + gap;
            }
            Redraw(bk);
        }

        /// <summary>Keeps the top and bottom objects and spaces the rest with equal gaps between them.</summary>
        public void DistributeVertical(Workbook bk)
        {
            var ordered = _selected.OrderBy(o => o.Top).ToList();
            if (ordered.Count < 3)
                return;
            float gap = (ordered.Last().Top + ordered.Last().Height - ordered[0].Top - ordered.Sum(o => o.Height)) / (ordered.Count - 1);
            float top = ordered[0].Top;
            foreach (var o in ordered)
            {
                o.Top = top;
                top += o.Height + gap;
            }
            Redraw(bk);
        }

        public void MatchWidthMax(Workbook bk)
        {
            float width = Bound(s => s.Width, true);
            Apply(bk, o => o.Width = width);
        }

        public void MatchWidthMin(Workbook bk)
        {
            float width = Bound(s => s.Width, false);
            Apply(bk, o => o.Width = width);
        }

        public void MatchHeightMax(Workbook bk)
        {
            float height = Bound(s => s.Height, true);
            Apply(bk, o => o.Height = height);
        }

        public void MatchHeightMin(Workbook bk)
        {
            float height = Bound(s => s.Height, false);
            Apply(bk, o => o.Height = height);
        }

        /// <summary>The largest or smallest value over the picked objects (0 when none are picked).</summary>
        private float Bound(Func<Model.IFloatingObject, float> value, bool largest)
        {
            // An empty pick gives 0, but Apply then returns before using it, so no object is set
            // to 0.
            if (_selected.Count == 0)
                return 0;
            return largest ? _selected.Max(value) : _selected.Min(value);
        }

        private IEnumerable<Model.IFloatingObject> Slicers()
        {
            // Without an active sheet this is empty, and a Select from it clears the picks.
            var sheet = _wbs.ActiveSheet;
            return sheet == null ? Enumerable.Empty<Model.IFloatingObject>() : sheet.AllDimensionSlicers.Cast<Model.IFloatingObject>();
        }

        private IEnumerable<Model.IFloatingObject> SmallMultipleCharts()
        {
            var sheet = _wbs.ActiveSheet;
            return sheet == null ? Enumerable.Empty<Model.IFloatingObject>() : sheet.SmallMultipleCharts.Cast<Model.IFloatingObject>();
        }

        private void Select(IEnumerable<Model.IFloatingObject> objects)
        {
            _selected.Clear();
            _selected.AddRange(objects);
        }

        private void Apply(Workbook bk, Action<Model.IFloatingObject> move)
        {
            // A single object has nothing to line up or match against, so it is left where it is
            // and not redrawn.
            if (_selected.Count < 2)
                return;
            _selected.ForEach(move);
            Redraw(bk);
        }

        private void Redraw(Workbook bk)
        {
            foreach (var o in _selected)
            {
                // Slicers and small multiple charts are refreshed through different workbook
                // calls; an object of any other kind is moved but gets no refresh call.
                if (o is Model.DimensionSlicer slicer)
                    bk.RefreshDimensionSlicer(slicer);
                else if (o is Model.SmallMultipleChart smc)
                    bk.RefreshSmallMultipleChart(smc, Model.SmallMultipleChart.RefreshMode.Redraw);
            }
        }
    }
}
