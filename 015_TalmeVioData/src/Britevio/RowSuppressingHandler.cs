/*
 * Wraps another QueryReaderHandler and forwards each callback to it unchanged, except that
 * axis-info and member callbacks for axis 1 are dropped. The wrapped handler therefore still
 * receives the other axes, filters, cells, format info and lifecycle events as they arrive. The
 * Read* flags come from the wrapped handler, so what the reader chooses to read follows the inner
 * handler.
 */
using System.Collections.Generic;
using TalmeVio.Data.Access;
using TalmeVio.Collections;

namespace TalmeVio.Data.Britevio
{
    /// <summary>
    /// Simple wrapper that suppresses Axes 'rows'
    /// </summary>
    class RowSuppressingHandler : QueryReaderHandler
    {
        /// <summary>
        /// The handler that receives all forwarded calls; it is set once, in the constructor.
        /// </summary>
        private QueryReaderHandler _handler;

        public RowSuppressingHandler(QueryReaderHandler handler)
        {
            _handler = handler;
        }

        public override bool ReadAxes
        {
            get
            {
                return _handler.ReadAxes;
            }
        }

        public override bool ReadAxesFilters
        {
            get
            {
                return _handler.ReadAxesFilters;
            }
        }

        public override bool ReadAxesInfo
        {
            get
            {
                return _handler.ReadAxesInfo;
            }
        }

        public override bool ReadCellData
        {
            get
            {
                return _handler.ReadCellData;
            }
        }

        /// <summary>
        /// Lifecycle callbacks are passed on in the order the reader makes them, so the inner
        /// handler sees the same begin, before and after sequence.
        /// </summary>
        public override void OnBegin()
        {
            _handler.OnBegin();
        }

        public override void OnBeforeAxesInfo()
        {
            _handler.OnBeforeAxesInfo();
        }

        public override void OnFilterAxes(int DimensionIndex, string UniqueName)
        {
            _handler.OnFilterAxes(DimensionIndex, UniqueName);
        }

        /// <summary>
        /// Axis 1 is the suppressed one: its header info never reaches the inner handler, while
        /// axis 0 and any other axis pass through.
        /// </summary>
        public override void OnAxesInfo(int Axis, string UniqueName, List<string> Properties)
        {
            if (Axis == 1)
                return;
            _handler.OnAxesInfo(Axis, UniqueName, Properties);
        }

        public override void OnAfterAxesInfo()
        {
            _handler.OnAfterAxesInfo();
        }

        public override void OnBeforeAxes()
        {
            _handler.OnBeforeAxes();
        }

        /// <summary>
        /// Uses the same test as OnAxesInfo, so axis 1 members are dropped along with their info
        /// and the inner handler sees a consistent set of axes.
        /// </summary>
        public override void OnAxes(int Axis, int DimensionIndex, string UniqueName, string Caption, string LevelName, int LevelNumber, MemberDisplayInfo DisplayInfo, PropertyCollection Properties)
        {
            if (Axis == 1)
                return;

            _handler.OnAxes(Axis, DimensionIndex, UniqueName, Caption, LevelName, LevelNumber, DisplayInfo, Properties);
        }

        public override void OnAfterAxes()
        {
            _handler.OnAfterAxes();
        }

        public override void OnBeforeCells()
        {
            _handler.OnBeforeCells();
        }

        /// <summary>
        /// Cells pass through with their original CellIndex; nothing here renumbers them after the
        /// row axis is removed, so the inner handler receives the indices the reader computed.
        /// </summary>
        public override void OnCell(int CellIndex, bool? Value, OrderedDictionary<string, string> Properties)
        {
            _handler.OnCell(CellIndex, Value, Properties);
        }

        public override void OnCell(int CellIndex, double? Value, string FormatString, OrderedDictionary<string, string> Properties)
        {
            _handler.OnCell(CellIndex, Value, FormatString, Properties);
        }

        public override void OnCell(int CellIndex, long ErrorNumber, string ErrorDescription, OrderedDictionary<string, string> Properties)
        {
            _handler.OnCell(CellIndex, ErrorNumber, ErrorDescription, Properties);
        }

        public override void OnCell(int CellIndex, string Text, OrderedDictionary<string, string> Properties)
        {
            _handler.OnCell(CellIndex, Text, Properties);
        }

        public override void OnAfterCells()
        {
            _handler.OnAfterCells();
        }

        public override void OnFormatInfo(string defaultFormat, Dictionary<string, string> measureFormats)
        {
            _handler.OnFormatInfo(defaultFormat, measureFormats);
        }

        public override void OnEnd()
        {
            _handler.OnEnd();
        }

        /// <summary>
        /// Cancel is forwarded, so cancelling through the wrapper reaches the inner handler.
        /// </summary>
        public override void Cancel()
        {
            _handler.Cancel();
        }
    }


}
