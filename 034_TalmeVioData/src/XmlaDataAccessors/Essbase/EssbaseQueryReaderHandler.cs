using System.Collections.Generic;
using TalmeVio.Collections;
using TalmeVio.Data.AnalysisServices.Settings;
using TalmeVio.Data.Access;

namespace TalmeVio.Data.XmlaDataAccessors.Essbase
{
    /// <summary>
    /// Essbase specific handler class
    /// </summary>
    /// <remarks>
    /// Essbase XMLA provider has some odd behaviours that we normally have to do some massaging on results data to get
    /// back to a more 'normal' set of data/unique names for display.
    /// </remarks>
    internal class EssbaseQueryReaderHandler : QueryReaderHandler
    {
        QueryReaderHandler _handler;
        EssbaseSettings _settings;
        List<List<string>> _axisHiers;
        
        internal EssbaseQueryReaderHandler(QueryReaderHandler handler, EssbaseSettings settings)
        {
            _handler = handler;
            _settings = settings;
        }

        /// <remarks>
        /// This is not done the same as other XMLA providers.  The dimensions we get back do not ever match our <see cref="DimProps"/> values as it
        /// provides the full unique name whereas we are expecting just the end members unique name.  So we have to work out the offset mapping 
        /// then use it in <see cref="OnAxes(int, int, string, string, string, int, MemberDisplayInfo, PropertyCollection)"/>
        /// </remarks>
        public override bool ReadAxesInfo => true;

        public override bool ReadAxesFilters => _handler.ReadAxesFilters;
        public override bool ReadAxes => _handler.ReadAxes;
        public override bool ReadCellData => _handler.ReadCellData;

        public override void OnBegin()
        {
            _handler.OnBegin();
        }

        public override void OnBeforeAxesInfo()
        {
            // The list is rebuilt at the start of each axes-info pass, so names from an earlier
            // result never carry over.
            _axisHiers = new List<List<string>>();
            // Axis-info callbacks reach the inner handler only if it asked for them, because this
            // class always requests them for itself.
            if (_handler.ReadAxesInfo)
                _handler.OnBeforeAxesInfo();
        }

        public override void OnAxesInfo(int Axis, string UniqueName, List<string> Properties)
        {
            // Axes can arrive in any order, so the outer list is padded with empty lists until the
            // axis index exists.
            while (_axisHiers.Count <= Axis)
                _axisHiers.Add(new List<string>());
            // Names are stored in arrival order, so the position in the inner list must line up
            // with the DimensionIndex that OnAxes later receives.
            _axisHiers[Axis].Add(UniqueName);
            if (_handler.ReadAxesInfo)
                _handler.OnAxesInfo(Axis, UniqueName, Properties);
        }

        public override void OnAfterAxesInfo()
        {
            if (_handler.ReadAxesInfo)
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
            // The caption is taken from the unique name before that name is expanded below, so it
            // is always derived from the name as the provider sent it.
            if (_settings.CaptionType == EssbaseSettings.CaptionTypes.MemberName)
                Caption = EssbaseDataAccessor.GetCaptionFromUniqueName(UniqueName);
            // This relies on OnAxesInfo having run first; if axis info was not delivered for this
            // axis and dimension, the lookup throws.
            if (_settings.EnsureHierarchyInUniqueNames && !EssbaseDataAccessor.IsFullUniqueName(UniqueName))
                UniqueName = EssbaseDataAccessor.MakeFullUniqueName(_axisHiers[Axis][DimensionIndex], UniqueName);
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

        public override void Cancel()
        {
            _handler.Cancel();
        }
    }
}
