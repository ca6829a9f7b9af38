/*
 * Replays a fully buffered two-axis cellset to a QueryReaderHandler with rows and columns
 * exchanged. Cellset collects axis, member and cell information. Once the base OnEnd has run,
 * ReadAll drives the wrapped handler through the same event order a live reader would: OnBegin,
 * axis info, axes, cells, OnEnd. Original axis 1 is reported as axis 0 and axis 0 as axis 1, and
 * each cell ordinal is re-addressed to the transposed shape. Each section runs only when the
 * matching handler Read flag is set.
 */
using System;
using System.Linq;

namespace TalmeVio.Data.Access
{
    public class SwapAxesHandler : Cellset
    {
        /// <summary>
        /// Downstream handler that receives the transposed events; it sees nothing until ReadAll
        /// runs.
        /// </summary>
        readonly QueryReaderHandler _handler;

        public SwapAxesHandler(QueryReaderHandler handler)
            : base()
        {
            _handler = handler;
        }

        /// <summary>
        /// Transposing needs every member and cell first, so the replay starts only after the base
        /// class has finished its own end-of-read handling.
        /// </summary>
        public override void OnEnd()
        {
            base.OnEnd();
           
            ReadAll();
        }

        public void ReadAll()
        {
            // Slicer members use axis -1, so only axes 0 and 1 can be swapped. An empty AxisInfos
            // also throws here, because Max has no element to return.
            if (AxisInfos.Max(ai => ai.Axis) > 1)
                throw new InvalidOperationException("Can not pivot more than 2 axes.");

            _handler.OnBegin();

            int columnCount = 0;
            int rowCount = 0;
            if (_handler.ReadAxesInfo)
            {
                _handler.OnBeforeAxesInfo();
                foreach (AxisInfo ai in AxisInfos.Where(ai => ai.Axis == 1))
                    this._handler.OnAxesInfo(0, ai.UniqueName, ai.Properties);
                foreach (AxisInfo ai in AxisInfos.Where(ai => ai.Axis == 0))
                    this._handler.OnAxesInfo(1, ai.UniqueName, ai.Properties);
                _handler.OnAfterAxesInfo();
            }

            bool writeAxes = _handler.ReadAxes;
            if (writeAxes)
            {
                _handler.OnBeforeAxes();
            }
            if (writeAxes && _handler.ReadAxesFilters)
            {
                // Write axis -1 very first.
                foreach (MemberInfo mi in MemberInfos)
                {
                    // Relies on slicer members coming first in MemberInfos: the first non-slicer
                    // member stops the loop. Slicer members keep axis -1 rather than being
                    // remapped.
                    if (mi.Axis != -1)
                        break;
                    _handler.OnAxes(mi.Axis,
                            mi.DimensionIndex,
                            mi.UniqueName,
                            mi.Caption,
                            mi.LevelName,
                            mi.LevelNumber,
                            mi.DisplayInfo,
                            mi.Properties);
                }
            }

            // We will write out axis 1 first - although will not read the dimensionality.
            foreach (MemberInfo mi in MemberInfos)
            {
                if (mi.Axis != 1)
                    continue;

                // Counting only dimension-index-0 members gives one count per tuple, so four
                // two-dimension tuples add 4 rows, not 8.
                if (mi.DimensionIndex == 0)
                    rowCount++;

                if (writeAxes)
                    _handler.OnAxes(0,
                        mi.DimensionIndex,
                        mi.UniqueName,
                        mi.Caption,
                        mi.LevelName,
                        mi.LevelNumber,
                        mi.DisplayInfo,
                        mi.Properties);
            }

            // Then while ther are dimensions on axis 0 write them out.
            foreach (MemberInfo mi in MemberInfos)
            {
                // Assumes MemberInfos is ordered -1, 0, 1: slicer members are skipped and the
                // first axis-1 member ends the pass over original axis 0.
                if (mi.Axis == -1)
                    continue;
                else if (mi.Axis == 1)
                    break;

                if (mi.DimensionIndex == 0)
                    columnCount++;

                if (writeAxes)
                    _handler.OnAxes(1,
                        mi.DimensionIndex,
                        mi.UniqueName,
                        mi.Caption,
                        mi.LevelName,
                        mi.LevelNumber,
                        mi.DisplayInfo,
                        mi.Properties);
            }

            if (writeAxes)
            {
                _handler.OnAfterAxes();
            }

            if (_handler.ReadCellData)
            {
                // First we need to Pivot the Axes and the data
                columnCount = columnCount == 0 ? 1 : columnCount;   // Protect against zero length axes i.e. none measures
                // oldShape is the original layout with the axis-0 length first, and newShape is
                // its transpose. With rowCount zero the inner loop never runs and no cells are
                // sent.
                int[] oldShape = { columnCount, rowCount };
                int[] newShape = { rowCount, columnCount };

                int[] oldSizes = QueryReaderHandler.GetTotalSizes(oldShape);
                int[] newSizes = QueryReaderHandler.GetTotalSizes(newShape);
                int[] newIndexes = new int[2];
                int[] oldIndexes = new int[2];

                this._handler.OnBeforeCells();
                // The outer loop walks original axis-0 positions and the inner loop original
                // axis-1 positions. Each pair is held in newIndexes as (axis0, axis1) and in
                // oldIndexes swapped. For example, with 3 columns and 2 rows, the cell at original
                // (2, 1) is reported at (1, 2).
                for (int irow = 0; irow < oldShape[0]; irow++)
                {
                    newIndexes[0] = irow;
                    oldIndexes[1] = irow;
                    for (int icol = 0; icol < oldShape[1]; icol++)
                    {
                        newIndexes[1] = icol;
                        oldIndexes[0] = icol;
                        // Finds the cell in the original cellset by combining the original-order
                        // indexes with the original shape's sizes.
                        int newOrdinal = QueryReaderHandler.GetCellOrdinalFromTotalSizes(oldSizes, newIndexes);
                        CellInfo search = new CellInfo(newOrdinal, null, null, null);
                        // BinarySearch needs CellInfos sorted by ordinal under
                        // CellOrdinalComparer. A negative result means the cell never arrived, so
                        // that position is skipped.
                        int cellIndex = CellInfos.BinarySearch(search, CellOrdinalComparer.Instance);
                        if (cellIndex > -1)
                        {
                            CellInfo ci = CellInfos[cellIndex];
                            // The target ordinal pairs the swapped indexes with the transposed
                            // sizes, matching the axis layout the handler was given above.
                            int oldOrdinal = QueryReaderHandler.GetCellOrdinalFromTotalSizes(newSizes, oldIndexes);
                            // An error takes precedence over text, and text over a raw value with
                            // its format string, so each found cell yields one OnCell call.
                            if (ci.ErrorNumber != 0 || ci.ErrorDescription != null)
                                this._handler.OnCell(oldOrdinal, ci.ErrorNumber, ci.ErrorDescription, ci.Properties);
                            else if (ci.Text != null)
                                this._handler.OnCell(oldOrdinal, ci.Text, ci.Properties);
                            else
                                this._handler.OnCell(oldOrdinal, ci.Value, ci.FormatString, ci.Properties);
                        }
                    }
                }
                this._handler.OnAfterCells();
            }

            // Sent even when every Read flag is off, so the handler gets a begin and end pair
            // unless an earlier step throws.
            _handler.OnEnd();
        }
    }

}
