/*
 * Wraps another QueryReaderHandler and passes each reader callback on to it, changing only two
 * things on the way. Members whose unique names are in the drill set get the IsDrilled display
 * flag. When the updateable cell property was requested, every cell is sent with an UPDATEABLE
 * property, which is filled in as "0" if the reader left it out. The inner handler's Read flags
 * are used as they stand, so the reader reads the same sections it would read without this
 * wrapper.
 */
using System.Collections.Generic;
using TalmeVio.Collections;
using TalmeVio.Data.Access;

namespace TalmeVio.Data.XmlaDataAccessors.Essbase
{
    /// <summary>
    /// Sets MemberDisplayInfo.ExpandChildren on selected members
    /// </summary>
    internal class EssbaseDrilldownReaderHandler : QueryReaderHandler
    {
        /// <summary>
        /// Inner handler that receives every callback, after the changes made here.
        /// </summary>
        QueryReaderHandler _handler;
        /// <summary>UniqueNames of members to be marked as expandable.</summary>
        HashSet<string> _drills;
        /// <summary>
        /// When true, each cell passed on to the inner handler has an UPDATEABLE entry.
        /// </summary>
        bool _updateableCellPropRequested;

        public EssbaseDrilldownReaderHandler(QueryReaderHandler handler, HashSet<string> drills, bool updateableCellPropRequested)
        {
            _handler = handler;
            _drills = drills;
            _updateableCellPropRequested = updateableCellPropRequested;
        }

        /// <summary>
        /// Mirrors the inner handler, so wrapping it does not change which parts of the result are
        /// read.
        /// </summary>
        public override bool ReadAxesInfo => _handler.ReadAxesInfo;
        public override bool ReadAxesFilters => _handler.ReadAxesFilters;
        public override bool ReadAxes => _handler.ReadAxes;
        public override bool ReadCellData => _handler.ReadCellData;

        public override void OnBegin()
        {
            _handler.OnBegin();
        }

        public override void OnBeforeAxesInfo()
        {
            _handler.OnBeforeAxesInfo();
        }

        public override void OnAxesInfo(int Axis, string UniqueName, List<string> Properties)
        {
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

        public override void OnFilterAxes(int DimensionIndex, string UniqueName)
        {
            _handler.OnFilterAxes(DimensionIndex, UniqueName);
        }

        public override void OnAxes(int Axis, int DimensionIndex, string UniqueName, string Caption, string LevelName, int LevelNumber, MemberDisplayInfo DisplayInfo, PropertyCollection Properties)
        {
            // Matching is exact and case-sensitive by default for a HashSet<string>. OR-ing the
            // flag keeps any display bits the reader already set; members not in the set pass
            // through unchanged.
            if (_drills.Contains(UniqueName))
                DisplayInfo |= MemberDisplayInfo.IsDrilled;
            _handler.OnAxes(Axis, DimensionIndex, UniqueName, Caption, LevelName, LevelNumber, DisplayInfo, Properties);
        }

        public override void OnAfterAxes()
        {
            _handler.OnAfterAxes();
        }

        /// <summary>
        /// Takes the dictionary by ref so that a dictionary created here when Properties is null
        /// reaches the inner handler. A dictionary that is passed in gets the key added in place.
        /// An existing UPDATEABLE value is never overwritten.
        /// </summary>
        void CheckProperties(ref TalmeVio.Collections.OrderedDictionary<string, string> Properties)
        {
            if (_updateableCellPropRequested)
            {
                if (Properties == null || !Properties.ContainsKey("UPDATEABLE"))
                {
                    if (Properties == null)
                        Properties = new OrderedDictionary<string, string>();

                    Properties["UPDATEABLE"] = 0.ToString(System.Globalization.CultureInfo.InvariantCulture);
                }
            }
        }

        public override void OnBeforeCells()
        {
            _handler.OnBeforeCells();
        }

        public override void OnCell(int CellIndex, double? Value, string FormatString, OrderedDictionary<string, string> Properties)
        {
            // Each of the three OnCell overloads completes the properties before passing the cell
            // on, so value, error and text cells are all treated the same way.
            CheckProperties(ref Properties);
            _handler.OnCell(CellIndex, Value, FormatString, Properties);
        }

        public override void OnCell(int CellIndex, long ErrorNumber, string ErrorDescription, OrderedDictionary<string, string> Properties)
        {
            CheckProperties(ref Properties);
            _handler.OnCell(CellIndex, ErrorNumber, ErrorDescription, Properties);
        }

        public override void OnCell(int CellIndex, string Text, OrderedDictionary<string, string> Properties)
        {
            CheckProperties(ref Properties);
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

        public override void Cancel()
        {
            _handler.Cancel();
        }
    }
}
