/*
 * Finds the map markers that fall inside a viewport by building a filtered report query and
 * reading its result. FindMembers picks the marker level nearest to the zoom, writes a Filter
 * expression over that level's longitude and latitude values, and points the marker hierarchy at
 * it on the columns axis. MapMemberReader then receives the query's callbacks in order: OnAxes
 * collects one marker per column member and groups row members into tuples, OnBeforeCells sizes a
 * member-by-row value table, OnCell fills it, and OnEnd passes each member's row of values to the
 * marker creator.
 */
using System.Collections.Generic;
using System.Linq;

namespace TalmeVio.Web.Mvc.View.Maps
{
    using System;
    using System.Drawing;

    using TalmeVio.Data;
    using TalmeVio.Model;
    using static TalmeVio.Model.Map;
    using static TalmeVio.Web.Mvc.Model.Map;

    public class MapBuilder
    {
        #region Methods - Public

        public List<MemberMarker> FindMembers(DataEngine de, TalmeVio.Model.Map map, PointF NorthEast, PointF SouthWest, int Zoom, IMapExtensionContext ctx)
        {
            // find markers for map - only search for the most appropriate zoom
            MarkerLevel level = new MarkerLevel();
            bool found = false;

            // Walks down from the requested zoom to level 0 and takes the first level defined. For
            // example, with levels at 3 and 8 and Zoom 6, level 3 is used.
            for (int checkLevel = Zoom; checkLevel >= 0; checkLevel--)
            {
                if (map.Markers.Levels.TryGetValue(checkLevel, out level))
                {
                    found = true;
                    break;
                }
            }

            if (found == false)
            {
                return new List<MemberMarker>();
            }

            // Normalises the corners so the bounds do not depend on which corner holds the larger
            // value. For example, NorthEast (10, 50) and SouthWest (2, 40) give longitudes 2 to 10
            // and latitudes 40 to 50. The invariant culture keeps a decimal point in the query
            // text whatever the server culture is. The comparisons are strict, so a member exactly
            // on an edge is left out.
            float lftlng = Math.Min(NorthEast.X, SouthWest.X);
            float rgtlng = Math.Max(NorthEast.X, SouthWest.X);
            float toplgt = Math.Min(NorthEast.Y, SouthWest.Y);
            float botlat = Math.Max(NorthEast.Y, SouthWest.Y);
            
            // Filter members from the map levels
            string mdx =
                "Filter(" +
                level.LevelUniqueName + ".Members, " +
                map.Markers.Dimension + ".[" + level.LongitudeAttribute + "].MemberValue > " + lftlng.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                " and " + map.Markers.Dimension + ".[" + level.LongitudeAttribute + "].MemberValue < " + rgtlng.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                " and " + map.Markers.Dimension + ".[" + level.LatitudeAttribute + "].MemberValue > " + toplgt.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                " and " + map.Markers.Dimension + ".[" + level.LatitudeAttribute + "].MemberValue < " + botlat.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                ")";

            var report = de.BuildReport(map.Connection, false);
            var dim = report.FindDimension(map.Markers.Hierarchy);
            dim.MdxOverride = mdx;
            dim.MdxOverrideMethod = TalmeVio.Data.ReportDefinition.MdxOverrideMethods.InnerSet;
            dim.Move(TalmeVio.Data.ReportDefinition.Axes.Columns);
            // Latitude is added before longitude, and OnAxes builds each LatLng from Properties[0]
            // and Properties[1] in that order, so these two lines must keep their order.
            dim.MemberProperties.Add(new TalmeVio.Data.ReportDefinition.MemberProperty(level.LevelUniqueName, level.LatitudeAttribute));
            dim.MemberProperties.Add(new TalmeVio.Data.ReportDefinition.MemberProperty(level.LevelUniqueName, level.LongitudeAttribute));

            if (map.Markers.Creator != null)
            {
                map.Markers.Creator.UpdateFetchCommand(de, report, level.LevelUniqueName);
            }

            // The reader gets the marker creator, and when it is null no per-member values are
            // handed out.
            var reader = new MapMemberReader(ctx, (IWebMarkerCreator)map.Markers.Creator);
            de.ExecuteQueryReader(report, reader);

            return reader.Members;
        }

        #endregion Methods - Public

        #region Class - MapMemberReader

        private class MapMemberReader : TalmeVio.Data.Access.QueryReaderHandler
        {
            #region Constructors

            /// <summary>
            /// Initialises a new instance of the <see cref="MapMemberReader"/> class.
            /// </summary>
            public MapMemberReader(IMapExtensionContext ctx, IWebMarkerCreator MarkerCreator)
            {
                this.Members = new List<MemberMarker>();

                this.m_ctx = ctx;
                this.m_MarkerCreator = MarkerCreator;
                this.m_RowMembers = new List<IList<string>>();
            }

            #endregion Constructors

            #region Properties - Public

            public List<MemberMarker> Members { get; private set; }

            /// <summary>
            /// ReadAxes - Return true if you want the OnAxes callback executed
            /// </summary>
            public override bool ReadAxes
            {
                get { return true; }
            }

            public override bool ReadCellData
            {
                get
                {
                    return true;
                }
            }

            #endregion Properties - Public

            #region Methods - Public

            public override void OnAxes(
                int Axis,
                int DimensionIndex,
                string UniqueName,
                string Caption,
                string LevelName,
                int LevelNumber,
                TalmeVio.Data.Access.MemberDisplayInfo DisplayInfo,
                TalmeVio.Data.Access.PropertyCollection Properties)
            {
                // Axis 0 is the columns axis, where the filtered marker members were moved. Each
                // column member becomes one marker, in the order the callbacks arrive.
                if (Axis == 0)
                {
                    // Create a map marker
                    var m = new MemberMarker(new LatLng(Convert.ToSingle(Properties[0]), Convert.ToSingle(Properties[1])), UniqueName, Caption, LevelName, Properties);

                    this.Members.Add(m);
                }
                else if (Axis == 1)
                {
                    // DimensionIndex 0 starts a new row tuple, and later dimensions of the same
                    // row are appended to it. This depends on each row's first callback having
                    // DimensionIndex 0.
                    if (DimensionIndex == 0)
                    {
                        m_CurrentRowMembers = new List<string>();
                        m_RowMembers.Add(m_CurrentRowMembers);
                    }

                    m_CurrentRowMembers.Add(UniqueName);
                }
            }

            public override void OnBeforeCells()
            {
                // A query with no row members still gets one value slot per marker, so the table
                // is never zero wide.
                int nrows = m_RowMembers.Count == 0 ? 1 : m_RowMembers.Count;
                this.axissizes = new int[] { Members.Count, nrows };

                m_Values = new double?[axissizes[0]][];

                for (int i = 0; i < m_Values.Length; i++)
                {
                    m_Values[i] = new double?[axissizes[1]];
                }
            }

            public override void OnCell(int CellIndex, double? Value, string FormatString, TalmeVio.Collections.OrderedDictionary<string, string> Properties)
            {
                // Set the value in the correct place
                int[] coordinates = GetCoordinatesFromAxisSizes(axissizes, CellIndex);
                // Index 0 is the member (column) position and index 1 is the row position. This
                // matches the member-by-row shape that OnBeforeCells allocates.
                m_Values[coordinates[0]][coordinates[1]] = Value;
            }

            public override void OnEnd()
            {
                if (m_MarkerCreator != null)
                {
                    // Now we have all the data, finalise it all
                    for (int i = 0; i < Members.Count; i++)
                    {
                        // Populate values for each member if visual total - otherwise just set off to null
                        // If NonEmpty = true, not all rows will have data
                        m_MarkerCreator.CreateMarker(m_ctx, Members[i], m_RowMembers, m_Values[i]);
                    }
                }
            }

            #endregion Methods - Public

            #region Fields - Private

            private IMapExtensionContext m_ctx;
            private IWebMarkerCreator m_MarkerCreator;

            private IList<IList<string>> m_RowMembers;
            private List<string> m_CurrentRowMembers;
            private double?[][] m_Values;
            private int[] axissizes;

            #endregion Fields - Private
        }

        #endregion Class - MapMemberReader
    }
}
