using System.Collections.Generic;

using TalmeVio.Collections;
using TalmeVio.Data.Access;
using TalmeVio.Data.Formatting;

namespace TalmeVio.Data.TM1
{
    /// <summary>
    /// Handler for the dimension index being out of sync with the Drilled flags in DisplayInfos
    /// </summary>
    public class DisplayInfoGuessingQueryReaderHandler : TalmeVio.Data.Access.QueryReaderHandler
    {
        /// <summary>
        /// Wraps another handler and passes every call through. Axis members are held back one step
        /// so the Drilled flag can be inferred from the next member's level.
        /// </summary>
        private QueryReaderHandler _originalHandler;
        // these lists are per query _not_ per grid build
        private List<int> _tupleSizesByAxis;
        private int _currentAxis;
        private MemberInfo[] _members;

        public DisplayInfoGuessingQueryReaderHandler(QueryReaderHandler originalHandler)
        {
            _originalHandler = originalHandler;
        }

        public override bool ReadAxesInfo
        {
            get
            {
                return _originalHandler.ReadAxesInfo;
            }
        }
        public override bool ReadAxes
        {
            get
            {
                return _originalHandler.ReadAxes;
            }
        }
        public override bool ReadAxesFilters
        {
            get
            {
                return _originalHandler.ReadAxesFilters;
            }
        }
        public override bool ReadCellData
        {
            get
            {
                return _originalHandler.ReadCellData;
            }
        }

        public override void OnBegin()
        {
            _originalHandler.OnBegin();
        }

        public override void OnBeforeAxesInfo()
        {
            // Tuple widths are rebuilt for each query from the OnAxesInfo calls, one count per
            // hierarchy on each axis.
            _tupleSizesByAxis = new List<int>();
            _originalHandler.OnBeforeAxesInfo();
        }

        public override void OnAxesInfo(int Axis, string UniqueName, List<string> Properties)
        {
            // Pads the list so the axis ordinal can be used as an index even if ordinals arrive
            // with gaps.
            while (_tupleSizesByAxis.Count <= Axis)
            {
                _tupleSizesByAxis.Add(0);
            }
            _tupleSizesByAxis[Axis]++;
            _originalHandler.OnAxesInfo(Axis, UniqueName, Properties);
        }

        public override void OnAfterAxesInfo()
        {
            _originalHandler.OnAfterAxesInfo();
        }

        public override void OnBeforeAxes()
        {
            _currentAxis = -1;
            _members = null;
            _originalHandler.OnBeforeAxes();
        }

        public override void OnFilterAxes(int DimensionIndex, string UniqueName)
        {
            _originalHandler.OnFilterAxes(DimensionIndex, UniqueName);
        }

        public override void OnAxes(int Axis, int DimensionIndex, string UniqueName, string Caption, string LevelName, int LevelNumber, MemberDisplayInfo DisplayInfo, PropertyCollection Properties)
        {
            // dimension index on tuples on a given axis is guaranteed to start at 0 on the first axes call

            if (Axis != _currentAxis)
            {
                // this is the detection of the first element on the axis
                OutputTuple();
                // The pending tuple is flushed before _currentAxis changes, so it is output under
                // its own axis number.
                _currentAxis = Axis;

                // Each axis gets a buffer as wide as its tuples; this relies on OnAxesInfo having
                // run for that axis first.
                _members = new MemberInfo[_tupleSizesByAxis[_currentAxis]];
            }
            else
            {
                // we've filled in the first element of a tuple, send that out
                MemberInfo lastMem = _members[DimensionIndex];
                if (lastMem.UniqueName != null)
                {
                    // The held member counts as drilled when the next member in the same dimension
                    // is one level deeper, for example level 1 followed by level 2.
                    bool lastMemDrilled = lastMem.LevelNumber == LevelNumber - 1;
                    OutputMember(DimensionIndex, lastMem, lastMemDrilled);
                }
            }
            // save away the current member for output when we encounter a new axis, or a new element on the same axis
            _members[DimensionIndex] = new MemberInfo(UniqueName, Caption, LevelNumber, LevelName, DisplayInfo, Properties, MemberInfo.MemberTypes.Member);

        }

        public override void OnAfterAxes()
        {
            // output the last saved member (which will be a last member of a tuple)
            OutputTuple();
            _originalHandler.OnAfterAxes();
        }

        private void OutputTuple()
        {
            // Null when no axis member was ever seen, so nothing is output.
            if (_members == null)
            {
                return;
            }
            // output the last saved member (which will be a last member of a tuple)
            for (int i = 0; i < _members.Length; i++)
            {
                MemberInfo last = _members[i];
                // The last members on an axis are never marked drilled, because there is no
                // following member to compare with.
                OutputMember(i, last, false);
            }
        }

        private void OutputMember(int dimIdx, MemberInfo mem, bool drilled)
        {
            MemberDisplayInfo di = mem.DisplayInfo;
            if (drilled)
            {
                di |= MemberDisplayInfo.IsDrilled;
            }
            _originalHandler.OnAxes(_currentAxis, dimIdx, mem.UniqueName, mem.Caption, mem.LevelName, mem.LevelNumber, di, mem.Props);
        }

        public override void OnBeforeCells()
        {
            _originalHandler.OnBeforeCells();
        }

        public override void OnCell(int CellIndex, double? Value, string FormatString, OrderedDictionary<string, string> Properties)
        {
            _originalHandler.OnCell(CellIndex, Value, FormatString, Properties);
        }

        public override void OnCell(int CellIndex, long ErrorNumber, string ErrorDescription, OrderedDictionary<string, string> Properties)
        {
            _originalHandler.OnCell(CellIndex, ErrorNumber, ErrorDescription, Properties);
        }

        public override void OnCell(int CellIndex, string Text, OrderedDictionary<string, string> Properties)
        {
            _originalHandler.OnCell(CellIndex, Text, Properties);
        }

        public override void OnAfterCells()
        {
            _originalHandler.OnAfterCells();
        }

        public override void OnFormatInfo(string defaultFormat, Dictionary<string, string> measureFormats)
        {
            _originalHandler.OnFormatInfo(defaultFormat, measureFormats);
        }

        public override void Cancel()
        {
            _originalHandler.Cancel();
        }

        public override void OnEnd()
        {
            _originalHandler.OnEnd();
        }
    }
}
