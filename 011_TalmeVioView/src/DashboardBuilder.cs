using System.Collections.Generic;
using System.Drawing;

using TalmeVio.Model;

namespace TalmeVio.View
{
    /// <summary>
    /// Helper class to calculate item sizes based on a dashboard layout.
    /// </summary>
    public class DashboardBuilder
    {
        DashboardTarget _tgt;
        float _width;
        float _height;
        float _variableColSize;
        float _variableRowSize;
        List<float> _colSizes;
        List<float> _rowSizes;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="tgt">Config for the dashboard.</param>
        /// <param name="width">Total width of the dashboard, in points.</param>
        /// <param name="height">Total height of the dashboard, in points.</param>
        public DashboardBuilder(DashboardTarget tgt, float width, float height)
        {
            _tgt = tgt;
            _width = width;
            _height = height;

            // This must run after _tgt, _width and _height are set, because it reads all three.
            GetVariableSizes();

            _colSizes = new List<float>();
            _rowSizes = new List<float>();
        }

        /// <summary>
        /// Get the size of one "page" of the dashboard.
        /// </summary>
        public Size GetVisibleSize()
        {
            // A positive viewed count sets the page size; zero or less falls back to the full grid
            // count.
            int cols = _tgt.ViewedColumns > 0 ? _tgt.ViewedColumns : _tgt.Columns;
            int rows = _tgt.ViewedRows > 0 ? _tgt.ViewedRows : _tgt.Rows;

            return new Size(cols, rows);
        }

        //Calculate how much of the size is fixed and how much is variable
        void GetVariableSizes()
        {
            Size visible = GetVisibleSize();

            float fixedWidth = 0;
            float fixedHeight = 0;
            int variableCols = 0;
            int variableRows = 0;
            int size;

            //Count dashboard cells, ignoring the fact that various items might span multiple cells
            //..see how many cols/rows are fixed and how big they are
            for (int col = 0; col < visible.Width; col++)
            {
                if (_tgt.FixedColumns.TryGetValue(col, out size))
                {
                    fixedWidth += size;
                    variableCols++;
                }
            }

            for (int row = 0; row < visible.Height; row++)
            {
                if (_tgt.FixedRows.TryGetValue(row, out size))
                {
                    fixedHeight += size;
                    variableRows++;
                }
            }

            //Now work out how big the variable cols/rows should be
            if (_tgt.ViewedColumns > 0)
            {
                // With a viewed count, every column gets an equal share of the page width: 800
                // points over 4 viewed columns gives 200 each.
                _variableColSize = _width / _tgt.ViewedColumns;
            }
            else
            {
                _variableColSize = (_width - fixedWidth) / (visible.Width - variableCols);
            }

            if (_tgt.ViewedRows > 0)
            {
                _variableRowSize = _height / _tgt.ViewedRows;
            }
            else
            {
                _variableRowSize = (_height - fixedHeight) / (visible.Height - variableRows);
            }

            // If the computed size is zero or negative, one cell takes the whole width, so
            // positions never come out non-positive.
            if (_variableColSize <= 0)
            {
                _variableColSize = _width;
            }

            if (_variableRowSize <= 0)
            {
                _variableRowSize = _height;
            }
        }

        /// <summary>
        /// Get the position of a dashboard item in points.
        /// </summary>
        /// <param name="config">Item to get the position for.</param>
        public RectangleF GetPosition(DashboardItemConfig config)
        {
            // X is computed from column 0 before the width, so the size cache has filled every
            // earlier index before the width is summed.
            float x = GetSize(Directions.Vertical, 0, config.Column);
            // The span is clipped to the grid edge: column 3 with span 5 in a 5-column grid uses 2
            // columns.
            float width = GetSize(Directions.Vertical, config.Column, System.Math.Min(config.ColumnSpan, _tgt.Columns - config.Column));

            float y = GetSize(Directions.Horizontal, 0, config.Row);
            float height = GetSize(Directions.Horizontal, config.Row, System.Math.Min(config.RowSpan, _tgt.Rows - config.Row));

            return new RectangleF(x, y, width, height);
        }

        float GetSize(Directions dir, int from, int count)
        {
            float varSize = (dir == Directions.Vertical) ? _variableColSize : _variableRowSize;
            List<float> sizes = dir == Directions.Vertical ? _colSizes : _rowSizes;
            var fixedIndices = (dir == Directions.Vertical) ? _tgt.FixedColumns : _tgt.FixedRows;

            float total = 0;

            //Ensure we have sizes for any columns (or rows) we're about to access.
            for (int i = from; i < from + count; i++)
            {
                // Sizes are cached lazily and appended only when i equals the current count.
                // Indices must therefore be reached in ascending order from 0, which GetPosition
                // ensures by summing from 0 first.
                if (i == sizes.Count)
                {
                    float ColSize;
                    int fixedSize;
                    // A fixed entry for this index overrides the shared variable size.
                    if (fixedIndices.TryGetValue(i, out fixedSize))
                    {
                        ColSize = fixedSize;
                    }
                    else
                    {
                        ColSize = varSize;
                    }

                    sizes.Add(ColSize);
                }
                total += sizes[i];
            }

            return total;
        }
    }
}
