using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace TalmeVio.Collections
{
    /// <summary>
    /// A sparse grid of cell values keyed by (column, row) that moves its values as rows, columns
    /// or cells are inserted and deleted, the way the sheet's cells move. With IsSynchronised set,
    /// every call takes a lock so several threads can share it.
    /// </summary>
    public class ShiftableGrid<T> : IEnumerable<KeyValuePair<Point, T>> where T : class, ICopyClass<T>
    {
        private Dictionary<Point, T> _cells = new Dictionary<Point, T>();
        private readonly object _sync = new object();

        public bool IsSynchronised { get; set; }

        private TR Do<TR>(Func<TR> f)
        {
            if (!IsSynchronised)
                return f();
            lock (_sync)
                return f();
        }

        private void Do(Action a) => Do(() => { a(); return true; });

        public T this[int row, int column]
        {
            get { return TryGetValue(row, column, out var v) ? v : null; }
            set { Do(() => _cells[new Point(column, row)] = value); }
        }

        public bool TryGetValue(Point p, out T value)
        {
            T v = null;
            var found = Do(() => _cells.TryGetValue(p, out v));
            value = v;
            return found;
        }

        public bool TryGetValue(int row, int column, out T value) => TryGetValue(new Point(column, row), out value);

        public bool ContainsKey(int row, int column) => Do(() => _cells.ContainsKey(new Point(column, row)));

        public void Add(Point p, T value) => Do(() => _cells.Add(p, value));

        public void Add(int row, int column, T value) => Add(new Point(column, row), value);

        public void Clear() => Do(() => _cells.Clear());

        /// <summary>
        /// Returns the value at the cell as TD, putting a new TD there when the cell has none (or one
        /// of another kind).
        /// </summary>
        public TD GetOrAdd<TD>(Point p) where TD : T, new()
        {
            return Do(() =>
            {
                if (_cells.TryGetValue(p, out var v) && v is TD td)
                    return td;
                td = new TD();
                _cells[p] = td;
                return td;
            });
        }

        public TD GetOrAdd<TD>(int row, int column) where TD : T, new() => GetOrAdd<TD>(new Point(column, row));

        /// <summary>
        /// The largest row and column holding a value; -1 each when the grid is empty.
        /// </summary>
        public void GetExtents(out int maxRow, out int maxColumn)
        {
            var keys = Do(() => _cells.Keys.ToList());
            maxRow = keys.Count == 0 ? -1 : keys.Max(k => k.Y);
            maxColumn = keys.Count == 0 ? -1 : keys.Max(k => k.X);
        }

        /// <summary>
        /// Moves every value that <paramref name="select"/> picks to the point <paramref name="move"/>
        /// gives, dropping values <paramref name="remove"/> picks.
        /// </summary>
        private void Shift(Func<Point, bool> remove, Func<Point, bool> select, Func<Point, Point> move)
        {
            Do(() =>
            {
                var res = new Dictionary<Point, T>();
                foreach (var kv in _cells)
                {
                    if (remove(kv.Key))
                        continue;
                    res[select(kv.Key) ? move(kv.Key) : kv.Key] = kv.Value;
                }
                _cells = res;
            });
        }

        /// <summary>
        /// Inserted cells take copies of the cells before them when asked to; otherwise they stay empty.
        /// </summary>
        private static bool CopiesBefore(InsertedValueHandling h) =>
            h == InsertedValueHandling.UseBeforeValues || h == InsertedValueHandling.FormatFromPrevious || h == InsertedValueHandling.AllFormatting;

        private void FillFrom(int row1, int column1, int row2, int column2, Func<int, int, Point> source)
        {
            Do(() =>
            {
                for (int r = row1; r <= row2; r++)
                    for (int c = column1; c <= column2; c++)
                    {
                        var src = source(r, c);
                        var dest = new Point(c, r);
                        if (src == dest)
                            continue;
                        if (_cells.TryGetValue(src, out var v) && v != null)
                            _cells[dest] = v.GetCopy();
                        else
                            _cells.Remove(dest);
                    }
            });
        }

        public void InsertRows(int row1, int row2, InsertedValueHandling valueHandling)
        {
            int n = row2 - row1 + 1;
            Shift(p => false, p => p.Y >= row1, p => new Point(p.X, p.Y + n));
            if (CopiesBefore(valueHandling) && row1 > 0)
                FillFrom(row1, 0, row2, MaxColumn(), (r, c) => new Point(c, row1 - 1));
        }

        public void DeleteRows(int row1, int row2)
        {
            int n = row2 - row1 + 1;
            Shift(p => p.Y >= row1 && p.Y <= row2, p => p.Y > row2, p => new Point(p.X, p.Y - n));
        }

        public void InsertColumns(int column1, int column2, InsertedValueHandling valueHandling)
        {
            int n = column2 - column1 + 1;
            Shift(p => false, p => p.X >= column1, p => new Point(p.X + n, p.Y));
            if (CopiesBefore(valueHandling) && column1 > 0)
                FillFrom(0, column1, MaxRow(), column2, (r, c) => new Point(column1 - 1, r));
        }

        public void DeleteColumns(int column1, int column2)
        {
            int n = column2 - column1 + 1;
            Shift(p => p.X >= column1 && p.X <= column2, p => p.X > column2, p => new Point(p.X - n, p.Y));
        }

        /// <summary>
        /// Down moves the cells of columns column1..column2 from row1 down; Right moves the cells of
        /// rows row1..row2 from column1 right.
        /// </summary>
        public void InsertCells(int row1, int column1, int row2, int column2, InsertShiftDirection direction, InsertedValueHandling valueHandling)
        {
            if (direction == InsertShiftDirection.Down)
            {
                int n = row2 - row1 + 1;
                Shift(p => false, p => p.X >= column1 && p.X <= column2 && p.Y >= row1, p => new Point(p.X, p.Y + n));
                if (CopiesBefore(valueHandling) && row1 > 0)
                    FillFrom(row1, column1, row2, column2, (r, c) => new Point(c, row1 - 1));
            }
            else
            {
                int n = column2 - column1 + 1;
                Shift(p => false, p => p.Y >= row1 && p.Y <= row2 && p.X >= column1, p => new Point(p.X + n, p.Y));
                if (CopiesBefore(valueHandling) && column1 > 0)
                    FillFrom(row1, column1, row2, column2, (r, c) => new Point(column1 - 1, r));
            }
        }

        /// <summary>
        /// Up closes the gap in columns column1..column2 from below; Left closes it in rows
        /// row1..row2 from the right.
        /// </summary>
        public void DeleteCells(int row1, int column1, int row2, int column2, DeleteShiftDirection direction)
        {
            Func<Point, bool> inArea = p => p.X >= column1 && p.X <= column2 && p.Y >= row1 && p.Y <= row2;
            if (direction == DeleteShiftDirection.Up)
            {
                int n = row2 - row1 + 1;
                Shift(inArea, p => p.X >= column1 && p.X <= column2 && p.Y > row2, p => new Point(p.X, p.Y - n));
            }
            else
            {
                int n = column2 - column1 + 1;
                Shift(inArea, p => p.Y >= row1 && p.Y <= row2 && p.X > column2, p => new Point(p.X - n, p.Y));
            }
        }

        public void FillRight(int row1, int column1, int row2, int column2) => FillFrom(row1, column1, row2, column2, (r, c) => new Point(column1, r));

        public void FillLeft(int row1, int column1, int row2, int column2) => FillFrom(row1, column1, row2, column2, (r, c) => new Point(column2, r));

        public void FillDown(int row1, int column1, int row2, int column2) => FillFrom(row1, column1, row2, column2, (r, c) => new Point(c, row1));

        public void FillUp(int row1, int column1, int row2, int column2) => FillFrom(row1, column1, row2, column2, (r, c) => new Point(c, row2));

        /// <summary>
        /// Copies the source grid's values of sourceArea onto destArea (same size, by offset), through
        /// copyFunc or GetCopy; destination cells whose source is empty are cleared.
        /// </summary>
        public void CopyFrom(ShiftableGrid<T> source, Rectangle sourceArea, Rectangle destArea, Func<T, T> copyFunc)
        {
            var copy = copyFunc ?? (v => v.GetCopy());
            for (int r = 0; r < sourceArea.Height; r++)
                for (int c = 0; c < sourceArea.Width; c++)
                {
                    var dest = new Point(destArea.X + c, destArea.Y + r);
                    if (source.TryGetValue(new Point(sourceArea.X + c, sourceArea.Y + r), out var v) && v != null)
                        this[dest.Y, dest.X] = copy(v);
                    else
                        Do(() => _cells.Remove(dest));
                }
        }

        private int MaxRow() { GetExtents(out var r, out _); return r; }

        private int MaxColumn() { GetExtents(out _, out var c); return c; }

        public IEnumerator<KeyValuePair<Point, T>> GetEnumerator() => Do(() => _cells.ToList()).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
