using System.Collections.Generic;
using System.Globalization;

using TalmeVio.Data.Access;
using TalmeVio.Data.Formatting;
using TalmeVio.Resources;

namespace TalmeVio.Data.TM1
{
    /// <summary>
    /// Converts the output of a drillthrough query into RowsetReader output.
    /// Handling of the axis creation is complicated slightly by the need to create a dummy columns/rows hierarchy when
    /// the drillthrough query has been written to output a single axis.
    /// </summary>
    internal class DrillthroughQueryToRowsetReaderConvertor : QueryToRowsetReaderConvertor
    {
        private string _alternateCube;
        private List<Dictionary<string, string>> _alternateHiers;
        private List<Dictionary<string, string>> _allHiers;


        private bool _hasColumnsHierarchy;
        private bool _hasDummyColumnsHierarchy;
        private bool _dummyColumnTupleOutputted;

        public DrillthroughQueryToRowsetReaderConvertor(
            CultureInfo currentCulture, RowsetReaderHandler handler, DataAccessor accessor, Connection conn,
            IDrillFormat drillFormat, string alternateCube)
            : base(currentCulture, handler, accessor, conn, drillFormat)
        {
            _alternateCube = alternateCube;
            GetAlternateMetadata(accessor, conn);
            // Hierarchy metadata is loaded when the object is built, not on each drillthrough.
            _allHiers = accessor.GetAllHierarchiesForDatabase(conn);
        }

        private void GetAlternateMetadata(IDataAccessor accessor, Connection conn)
        {
            if (!string.IsNullOrEmpty(_alternateCube))
            {
                // Create an alternate connection based on the input connection but with alternatecube cube name
                Connection altConn = new Connection();
                // The cube is changed on a copy so the caller's connection is left as it was.
                altConn.CopyFrom(conn);
                altConn.Cube = new StringVariable(_alternateCube);
                _alternateHiers = accessor.GetHierarchies(altConn);
            }
        }

        protected override string GetHierarchyCaption(string UniqueName)
        {

            // 1. Search alternate metadata for matching hierarchy
            string caption;
            if (TryGetHierarchyCaption(UniqueName, _alternateHiers, out caption))
            {
                return caption;
            }
            // 2. Then search metadata collected for this cube for matching hierarchy
            if (TryGetHierarchyCaption(UniqueName, _allHiers, out caption))
            {
                return caption;
            }
            // 3. We don't have it, so do as the base class does
            return base.GetHierarchyCaption(UniqueName);
        }

        private static bool TryGetHierarchyCaption(string UniqueName, List<Dictionary<string, string>> metadata, out string caption)
        {
            if (metadata != null)
            {
                // Matches by exact unique name; the first match wins.
                Dictionary<string, string> hierInfo = metadata.Find(h => h["HIERARCHY_UNIQUE_NAME"] == UniqueName);
                if (hierInfo != null)
                {
                    caption = hierInfo["HIERARCHY_CAPTION"];
                    return true;
                }
            }
            caption = null;
            return false;
        }

        public override void OnBeforeAxesInfo()
        {
            // 1. Start each drillthrough with no knowledge of the derived dummy hierarchies
            _hasColumnsHierarchy = false;
            _hasDummyColumnsHierarchy = false;
            _dummyColumnTupleOutputted = false;
            base.OnBeforeAxesInfo();
        }

        public override void OnAxesInfo(int Axis, string UniqueName, List<string> Properties)
        {
            // 2. Add any dummy columns hierarchy after we've finished processing the first axes call (which tells us is columns isn't part of this query)
            if (Axis == 0)
            {
                _hasColumnsHierarchy = true;
            }
            else if (Axis == 1 && !_hasColumnsHierarchy && !_hasDummyColumnsHierarchy)
            {
                // no columns hierarchy in this query, so derive a columns hieararchy from the only axis, the rows axis
                _hasDummyColumnsHierarchy = true;
                base.OnAxesInfo(0, "[Dummy].[Dummy]", null);
            }
            // Continue as normal
            base.OnAxesInfo(Axis, UniqueName, Properties);
        }

        public override void OnAxes(int Axis, int DimensionIndex, string UniqueName, string Caption, string LevelName, int LevelNumber, MemberDisplayInfo DisplayInfo, PropertyCollection Properties)
        {
            // 3. Add a dummy columns tuple as we output the rows axis tuples.
            if (_hasDummyColumnsHierarchy && Axis == 1 && DimensionIndex == 0 && !_dummyColumnTupleOutputted)
            {
                // Level number -1 and no level name mark the placeholder, which is not a real
                // level; its caption comes from localized resources.
                base.OnAxes(0, 0, "[Dummy].[Dummy].[Dummy]", TextResources.GetString("Value", _currentCulture.Name), null, -1, MemberDisplayInfo.None, null);
                _dummyColumnTupleOutputted = true;
            }
            // Continue as normal
            base.OnAxes(Axis, DimensionIndex, UniqueName, Caption, LevelName, LevelNumber, DisplayInfo, Properties);
        }
    }
}
