/*
 * Holds the settings of one map object on a worksheet and reads and writes them as a single map
 * XML element. The map owns three overlays (markers, polygons, lines), a style list, a legend, two
 * cell formats and a set of info windows. ReadXml and WriteXml pass each child element to the
 * owning object's own ReadXml or WriteXml, so the whole map round-trips through one reader or
 * writer. DataSourceType picks either a cube connection or a worksheet range as the data source;
 * it also decides which input elements are written and which ranges count as driving ranges.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Drawing;
using TalmeVio.Model.DataModel;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Extensions;
using TalmeVio.Resources;
using TalmeVio.Xml.Serialization;
using Newtonsoft.Json;

namespace TalmeVio.Model {
    /// <summary>
    /// Map Definition object.
    /// </summary>
    /// <remarks>
    /// The purpose of this object is to configure the Map control and define in excel how the input data
    /// is related to the various parts of the control. i.e. colour, scale, etc
    /// </remarks>

    public partial class Map : SerialisableObject, IRangeDrivenObject, IGuidObject, IFloatingObject, IDataSourcedObject {
        /// <summary>
        /// Every culture-sensitive number in ReadXml and WriteXml goes through this culture, and
        /// the nested overlay classes use it too. A map saved where the decimal separator is a
        /// comma still parses elsewhere, because 300.5 is always written as "300.5".
        /// </summary>
        private static readonly System.Globalization.CultureInfo InvariantCulture = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>
        /// Records whether MapWidth and MapHeight have already been converted from pixels to
        /// points. It starts false for a new map and SetDpi sets it after its one conversion. It is
        /// saved as the mapsizeinpts attribute, so a map loaded from a file that was already
        /// converted is not scaled again.
        /// </summary>
        private bool MapSizeIsInPoints = false;

        /// <summary>
        /// Builds a map with a fresh Guid, empty child collections and defaults: cube data source,
        /// 300 by 300 map size, tooltip on, data label off, two wrap columns and title shown.
        /// ReadXml uses the format names "Title" and "Datalabel" to route a saved format element
        /// back to the right property, so they must stay matched with that switch.
        /// </summary>
        public Map() {
            Guid = System.Guid.NewGuid();
            Styles = new StyleCollection();
            Markers = new MarkerInfo();
            Polygons = new PolygonInfo();
            Lines = new LineInfo();
            Legend = new LegendInfo();
            InfoWindows = new Dictionary<string, IInfoWindow>();
            FetchedPolygons = new HashSet<string>();
            DataSourceType = DataSourceTypes.Cube;

            Placement = FloatingObjectPlacement.MoveAndSize;
            PrintObject = true;
            // These sizes count as pixels until SetDpi converts them; at 96 dpi each becomes 225
            // points.
            MapWidth = MapHeight = 300.0f;

            TooltipVisible = true;
            TooltipText = "%placename%";
            DatalabelVisible = false;
            DatalabelText = null;
            DatalabelFormat = new CellFormat { Name = "Datalabel", FontFamily = "Verdana", FontSize = 8, ForeColor = Color.Black };
            PlotNullColor = false;
            PlotNullSize = false;
            AutoSize = false;
            AutoWrap = true;
            WrapColumnCount = 2;
            ShowTitle = true;
            TitleFormat = new CellFormat { Name = "Title", FontFamily = "Verdana", FontSize = 8, ForeColor = Color.Black };
        }

        /// <summary>
        /// Logical name for the object, is not guaranteed to be unique
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Returns Name when it is set. Otherwise it returns the address of DataRange, or "#REF!"
        /// when there is no range or the range is no longer valid. An empty Name counts as unset,
        /// so a map saved with an empty name attribute still shows its range address.
        /// </summary>
        public string Caption {
            get {
                if (string.IsNullOrEmpty(Name)) {
                    return DataRange != null && DataRange.IsValid ? DataRange.GetAddress() : "#REF!";
                } else {
                    return Name;
                }
            }
        }

        /// <summary>
        /// Unique identifier for this map, assigned on creation.
        /// </summary>
        public Guid Guid { get; set; }

        public float Left { get; set; }
        public float Top { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }
        public FloatingObjectPlacement Placement { get; set; }
        public string AssociatedShapeName { get; set; }
        public bool PrintObject { get; set; }
        public bool Hidden { get; set; }
        public Rectangle AssociatedRectangle { get; set; }

        public Color BorderColor { get; set; }

        public ClientSetCollection ClientSets {
            get {
                // There is no client set associated with the Map element
                return null;
            }
        }

        public bool AutoSize { get; set; }
        public bool AutoWrap { get; set; }
        public int WrapColumnCount { get; set; }
        public bool ShowTitle { get; set; }
        public CellFormat TitleFormat { get; private set; }

        public float MapWidth { get; set; }
        public float MapHeight { get; set; }
        /// <summary>
        /// Converts MapWidth and MapHeight from pixels to points at the given dots per inch, using
        /// 72 points per inch, and does so once per map. For example, 300 pixels at 96 dpi gives
        /// 300 * 72 / 96 = 225 points, and at 144 dpi gives 150. Later calls return at once because
        /// the flag is set. Callers must pass a positive dpi, since zero gives infinite sizes.
        /// </summary>
        public void SetDpi(float dpi) {
            if (MapSizeIsInPoints) return;

            MapWidth = MapWidth * 72f / dpi;
            MapHeight = MapHeight * 72f / dpi;

            // We'll only adjust map element sized based on dpi at first load, otherwise we have to remember to adjust for dpi at various points in future
            MapSizeIsInPoints = true;
        }

        public bool TooltipVisible { get; set; }
        public string TooltipText { get; set; }
        public bool DatalabelVisible { get; set; }
        public string DatalabelText { get; set; }
        public CellFormat DatalabelFormat { get; private set; }

        public bool ShowClearSelection { get; set; }
        /// <summary>
        /// Starts empty, and ReadXml and WriteXml neither read nor write it.
        /// </summary>
        public HashSet<String> FetchedPolygons { get; private set; }
        public StartupViewTypes StartupViewType { get; set; }
        public LatLng Center { get; set; }
        public int Zoom { get; set; }
        public MapTypes MapType { get; set; }

        public DataSourceTypes DataSourceType { get; set; }

        /// <summary>
        /// Report and Query belong to IDataSourcedObject but have no meaning for a map. Both getter
        /// and setter throw NotSupportedException, so callers must not touch them on a Map.
        /// </summary>
        public Report Report { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public ITableQuery Query { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        /// <summary>
        /// A map has no nested data-sourced objects, so this is always an empty sequence.
        /// </summary>
        public IEnumerable<IDataSourcedObject> ChildDataSourcedObjects { get { return Enumerable.Empty<IDataSourcedObject>(); } }

        public Connection Connection { get; set; }

        public StyleCollection Styles { get; private set; }

        public LegendInfo Legend { get; private set; }

        #region Overlays
        /// <summary>
        /// Property to get Markers
        /// </summary>
        public MarkerInfo Markers { get; private set; }
        /// <summary>
        /// Property to get Polygons
        /// </summary>
        public PolygonInfo Polygons { get; private set; }
        /// <summary>
        /// Property to get Lines
        /// </summary>
        public LineInfo Lines { get; private set; }

        /// <summary>
        /// Yields the three overlays in a fixed order (Markers, Polygons, Lines) as IMapOverlay so
        /// callers can treat them alike; ActiveOverlay depends on this order.
        /// </summary>
        public IEnumerable<IMapOverlay> Overlays {
            get {
                yield return Markers;
                yield return Polygons;
                yield return Lines;
            }
        }

        /// <summary>
        /// Returns the first enabled overlay in Overlays order, or null when none is enabled. If
        /// Markers and Lines are both enabled, Markers is returned and Lines is never the active
        /// one.
        /// </summary>
        public IMapOverlay ActiveOverlay {
            get {
                return Overlays.FirstOrDefault(ol => ol.Enabled);
            }
        }
        #endregion

        #region Range Driven Object
        public Range DataRange { get; set; }
        public bool DataRangeHasHeaders { get; set; }
        /// <summary>
        /// Hidden cells are always read for a map; assigning this property throws
        /// NotSupportedException.
        /// </summary>
        public bool DataRangeReadHiddenCells { get { return true; } set => throw new NotSupportedException(); }

        public bool PlotNullColor { get; set; }
        public bool PlotNullSize { get; set; }
        public Dictionary<string, IInfoWindow> InfoWindows { get; private set; }
        #endregion


        public Range LatLongOutputRange { get; set; }

        /// <summary>
        /// Range which controls the Zoom To Fit functionality on the Map.  When the data from the cells in this range changes, the map will zoom to fit its content
        /// </summary>
        public Range ZoomToFitRange { get; set; }

        /// <summary>
        /// Checks for changes in the Zoom To Fit Cells and returns <c>true</c> if they're changed
        /// </summary>
        public bool CheckZoomToFit() {
            // With no range configured there is nothing to watch, so no change is reported.
            if (ZoomToFitRange == null) { return false; }

            // Takes a snapshot of the current cell values in enumeration order, one slot per cell,
            // then compares it with the previous call's snapshot through the shared list comparer.
            // The new snapshot replaces the old one on every call. A change is therefore reported
            // on the first call that sees it, and not again until the cells change once more.
            var vals = new object[ZoomToFitRange.Count];
            int i = 0;
            foreach (Range cell in ZoomToFitRange) {
                vals[i] = cell.Value;
                i++;
            }

            var different = !TalmeVio.Collections.IList.Equals<object>(vals, _zoomToFitLastValues);
            _zoomToFitLastValues = vals;

            return different;
        }
        /// <summary>
        /// Values seen by the last CheckZoomToFit call; null until the first call, and never
        /// serialised.
        /// </summary>
        private object[] _zoomToFitLastValues;


        #region Serialisation
        /// <summary>
        /// Reads a map element in two passes: every attribute first, then each child element in any
        /// order until the closing map tag. Unknown attributes are ignored and unknown child
        /// elements are skipped, so files with extra content still load. The loop stops only on the
        /// map end tag, so each case must leave the reader just past its own element.
        /// </summary>
        public override void ReadXml(XmlReader reader) {
            // The reader must be positioned on the map start element; anything else throws.
            if (reader.LocalName != "map") {
                throw new Exception("Unexpected Node");
            }

            // Captured before walking the attributes, because IsEmptyElement is false while the
            // reader sits on an attribute node.
            bool isEmpty = reader.IsEmptyElement;
            // Latitude and longitude arrive as separate attributes, so they are collected here and
            // combined into Center after the loop. A missing one stays 0.
            float lat = 0, lng = 0;

            while (reader.MoveToNextAttribute()) {
                string attr = reader.Name;

                switch (attr) {
                    case "guid":
                        Guid = new Guid(reader.Value);
                        break;
                    case "startupview":
                        StartupViewType = (StartupViewTypes)int.Parse(reader.Value, InvariantCulture);
                        break;
                    case "lat":
                        lat = float.Parse(reader.Value, InvariantCulture);
                        break;
                    case "lng":
                        lng = float.Parse(reader.Value, InvariantCulture);
                        break;
                    case "zoom":
                        Zoom = int.Parse(reader.Value, InvariantCulture);
                        break;
                    case "maptype":
                        MapType = (MapTypes)int.Parse(reader.Value, InvariantCulture);
                        break;
                    case "left":
                        Left = Convert.ToSingle(reader.Value, InvariantCulture);
                        break;
                    case "top":
                        Top = Convert.ToSingle(reader.Value, InvariantCulture);
                        break;
                    case "height":
                        Height = Convert.ToSingle(reader.Value, InvariantCulture);
                        break;
                    case "width":
                        Width = Convert.ToSingle(reader.Value, InvariantCulture);
                        break;
                    case "placement":
                        // Placement is written as its integer value and read back through
                        // Enum.ParseEnum.
                        Placement = Enum.ParseEnum<FloatingObjectPlacement>(reader.Value);
                        break;
                    case "print":
                        PrintObject = IsTrue(reader.Value);
                        break;
                    case "hidden":
                        Hidden = IsTrue(reader.Value);
                        break;
                    case "bordercolor2":
                        // Stored as an HTML colour string under the bordercolor2 name, unlike the
                        // overlay colours, which are stored as OLE integers.
                        BorderColor = ColorTranslator.FromHtml(reader.Value);
                        break;
                    case "datasourcetype":
                        DataSourceType = (DataSourceTypes)int.Parse(reader.Value, InvariantCulture);
                        break;
                    case "mapwidth":
                        MapWidth = float.Parse(reader.Value, InvariantCulture);
                        break;
                    case "mapheight":
                        MapHeight = float.Parse(reader.Value, InvariantCulture);
                        break;
                    case "mapsizeinpts":
                        // Restoring this flag stops SetDpi from scaling a size that was already
                        // converted before saving.
                        MapSizeIsInPoints = IsTrue(reader.Value);
                        break;
                    case "autosize":
                        AutoSize = IsTrue(reader.Value);
                        break;
                    case "autowrap":
                        AutoWrap = IsTrue(reader.Value);
                        break;
                    case "wrapcolumncount":
                        WrapColumnCount = int.Parse(reader.Value, InvariantCulture);
                        break;
                    case "tooltipvisible":
                        TooltipVisible = IsTrue(reader.Value);
                        break;
                    case "tooltiptext":
                        TooltipText = reader.Value;
                        break;
                    case "datalabelvisible":
                        DatalabelVisible = IsTrue(reader.Value);
                        break;
                    case "datalabeltext":
                        DatalabelText = reader.Value;
                        break;
                    case "plotnullcolor":
                        PlotNullColor = IsTrue(reader.Value);
                        break;
                    case "plotnullsize":
                        PlotNullSize = IsTrue(reader.Value);
                        break;
                    case "name":
                        Name = reader.Value;
                        break;
                    case "showtitle":
                        ShowTitle = IsTrue(reader.Value);
                        break;
                }
            }

            Center = new LatLng(lat, lng);

            if (isEmpty) {
                // A self-closing map has no children, so one Read moves past it.
                reader.Read();
            } else {
                // Moves off the attributes onto the first child node.
                reader.Read();
                while (true) {
                    switch (reader.LocalName) {
                        // The closing map tag ends the loop; reading past it leaves the reader on
                        // the node after the map.
                        case "map":
                            reader.Read();
                            return;
                        case "connection":
                            // A new Connection replaces any earlier one. Styles and the overlays
                            // work differently: they read into the instances the constructor made.
                            Connection = new Connection();
                            Connection.ReadXml(reader);
                            break;
                        case "styles":
                            Styles.ReadXml(reader);
                            break;
                        case "markerinfo":
                            Markers.ReadXml(reader);
                            break;
                        case "polygoninfo":
                            Polygons.ReadXml(reader);
                            break;
                        case "lineinfo":
                            Lines.ReadXml(reader);
                            break;
                        case "inputrange":
                            // The range sits inside an inputrange wrapper. The first Read steps
                            // into the wrapper, ReadUnknownElement reads the inner range element,
                            // and the second Read consumes the wrapper's end tag. A result that is
                            // not a Range leaves DataRange null.
                            reader.Read();
                            DataRange = ReadUnknownElement(reader) as Range;
                            reader.Read();
                            break;
                        case "inputrangehasheaders":
                            // ReadElementContentAsString reads the text and also moves past the
                            // element, so no separate Read follows.
                            DataRangeHasHeaders = IsTrue(reader.ReadElementContentAsString());
                            break;
                        case "showclearselection":
                            ShowClearSelection = IsTrue(reader.ReadElementContentAsString());
                            break;
                        case "infowindows":
                            ReadInfoWindows(reader);
                            break;
                        case "maplegend":
                            // Replaces the constructor's default legend with one built from the
                            // saved element.
                            Legend = new LegendInfo();
                            Legend.ReadXml(reader);
                            break;
                        case "zoomtofitrange":
                            reader.Read();
                            ZoomToFitRange = ReadUnknownElement(reader) as Range;
                            reader.Read();
                            break;
                        case "latlongoutputrange":
                            // This range is read through Workbook.ReadRangeElementWithName, which
                            // is given the element name and ReadUnknownElement instead of the
                            // manual Read, read-range, Read steps used for inputrange.
                            LatLongOutputRange = Workbook.ReadRangeElementWithName(reader, "latlongoutputrange", ReadUnknownElement);
                            break;
                        case "associatedrange":
                            this.ReadAssociatedRectangle(reader);
                            break;
                        case "format":
                            // Each format element is read in full and then routed by its Name.
                            // "Title" and "Datalabel" replace the matching property, and a format
                            // with any other name is read and discarded.
                            CellFormat fmt = new CellFormat();
                            fmt.ReadXml(reader);
                            switch (fmt.Name) {
                                case "Title":
                                    TitleFormat = fmt;
                                    break;
                                case "Datalabel":
                                    DatalabelFormat = fmt;
                                    break;
                            }
                            break;
                        default:
                            // Skip moves past unknown elements and also past whitespace or other
                            // non-element nodes, whose LocalName matches no case.
                            reader.Skip();
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Reads the infowindows element and adds each infowindow child to InfoWindows under its
        /// Name. Each child is built by ReadUnknownElement and cast to IInfoWindow: an object of
        /// another type throws InvalidCastException, and a null result is skipped. Entries are
        /// added to the existing dictionary, so a name already present makes Dictionary.Add throw
        /// ArgumentException.
        /// </summary>
        private void ReadInfoWindows(XmlReader reader) {
            if (reader.LocalName != "infowindows") {
                throw new Exception("Unexpected Node");
            }

            if (reader.IsEmptyElement) {
                reader.Read();
            } else {
                reader.Read();
                while (true) {

                    switch (reader.LocalName) {
                        case "infowindows":
                            reader.Read();
                            return;
                        case "infowindow":
                            IInfoWindow iw = (IInfoWindow)ReadUnknownElement(reader);
                            if (iw != null) {
                                InfoWindows.Add(iw.Name, iw);
                            }
                            break;
                        default:
                            reader.Skip();
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Writes the map as one map element. All attributes come first, because an XmlWriter
        /// cannot add attributes once a child has been written. Then come the associated rectangle,
        /// the input for the chosen data source, styles, overlays, legend, optional ranges, info
        /// windows and the two formats. ReadXml accepts children in any order, so only the
        /// attributes-first rule is binding.
        /// </summary>
        public override void WriteXml(XmlWriter writer) {
            writer.WriteStartElement("map");
            writer.WriteAttributeString("guid", Guid.ToString());
            writer.WriteAttributeString("left", Left.ToString(InvariantCulture));
            writer.WriteAttributeString("top", Top.ToString(InvariantCulture));
            writer.WriteAttributeString("width", Width.ToString(InvariantCulture));
            writer.WriteAttributeString("height", Height.ToString(InvariantCulture));
            writer.WriteAttributeString("placement", ((int)Placement).ToString());
            writer.WriteAttributeString("print", BoolToString(PrintObject));
            writer.WriteAttributeString("hidden", BoolToString(Hidden));
            writer.WriteAttributeString("bordercolor2", ColorTranslator.ToHtml(BorderColor));

            writer.WriteAttributeString("startupview", ((int)StartupViewType).ToString(InvariantCulture));
            writer.WriteAttributeString("lat", Center.Latitude.ToString(InvariantCulture));
            writer.WriteAttributeString("lng", Center.Longitude.ToString(InvariantCulture));
            writer.WriteAttributeString("zoom", Zoom.ToString(InvariantCulture));
            writer.WriteAttributeString("maptype", ((int)MapType).ToString());
            writer.WriteAttributeString("datasourcetype", ((int)DataSourceType).ToString());
            writer.WriteAttributeString("mapwidth", MapWidth.ToString(InvariantCulture));
            writer.WriteAttributeString("mapheight", MapHeight.ToString(InvariantCulture));
            writer.WriteAttributeString("mapsizeinpts", BoolToString(MapSizeIsInPoints));
            writer.WriteAttributeString("autosize", BoolToString(AutoSize));
            writer.WriteAttributeString("autowrap", BoolToString(AutoWrap));
            writer.WriteAttributeString("wrapcolumncount", WrapColumnCount.ToString(InvariantCulture));
            writer.WriteAttributeString("tooltipvisible", BoolToString(TooltipVisible));
            writer.WriteAttributeString("tooltiptext", TooltipText);
            writer.WriteAttributeString("datalabelvisible", BoolToString(DatalabelVisible));
            writer.WriteAttributeString("datalabeltext", DatalabelText);
            writer.WriteAttributeString("plotnullcolor", BoolToString(PlotNullColor));
            writer.WriteAttributeString("plotnullsize", BoolToString(PlotNullSize));
            writer.WriteAttributeString("name", Name);
            writer.WriteAttributeString("showtitle", BoolToString(ShowTitle));
            
            // Inputs
            this.WriteAssociatedRectangle(writer);
            // Only the input matching DataSourceType is written. Cube writes the connection; Range
            // writes the inputrange wrapper and the headers flag; any other type writes neither.
            if (DataSourceType == DataSourceTypes.Cube) {
                Connection.WriteXml(writer);
            } else if (DataSourceType == DataSourceTypes.Range) {
                writer.WriteStartElement("inputrange");
                Workbook.WriteRangeElement(writer, DataRange);
                writer.WriteEndElement();

                writer.WriteElementString("inputrangehasheaders", BoolToString(DataRangeHasHeaders));
            }
            Styles.WriteXml(writer);
            Markers.WriteXml(writer);
            Polygons.WriteXml(writer);
            Lines.WriteXml(writer);

            // Outputs
            Legend.WriteXml(writer);
            // Optional ranges are written only when set; on reading, a missing element leaves the
            // property null.
            if (ZoomToFitRange != null) {
                writer.WriteStartElement("zoomtofitrange");
                Workbook.WriteRangeElement(writer, ZoomToFitRange);
                writer.WriteEndElement();
            }
            if (LatLongOutputRange != null) {
                Workbook.WriteRangeElementWithName(writer, LatLongOutputRange, "latlongoutputrange");
            }
            writer.WriteElementString("showclearselection", BoolToString(ShowClearSelection));
            WriteInfoWindows(writer);

            // Both formats are always written, carrying the Names set in the constructor or loaded
            // from file, and ReadXml uses those names to route them back.
            TitleFormat.WriteXml(writer);
            DatalabelFormat.WriteXml(writer);

            writer.WriteEndElement();
        }

        /// <summary>
        /// Writes one child per dictionary entry; each window writes its own element, which
        /// ReadInfoWindows reads back through ReadUnknownElement.
        /// </summary>
        private void WriteInfoWindows(XmlWriter writer) {
            writer.WriteStartElement("infowindows");
            foreach (var iw in InfoWindows) {
                iw.Value.WriteXml(writer);
            }
            writer.WriteEndElement();
        }
        #endregion

        /// <summary>
        /// For a cube source, looks up the DIMENSION_UNIQUE_NAME property of the markers' hierarchy
        /// on the connection and stores it in Markers.Dimension. For any other source it does
        /// nothing. Connection and Markers.Hierarchy must be set first, for example by ReadXml.
        /// </summary>
        public void Initialise(DataEngine de) {
            if (DataSourceType == DataSourceTypes.Cube) {
                Markers.Dimension = de.GetHierProp(Connection, Markers.Hierarchy, "DIMENSION_UNIQUE_NAME");
            }
        }

        #region IRangeDrivenObject
        /// <summary>
        /// A range-sourced map is driven by its DataRange, so the list holds that one range, which
        /// is null if none is set. A cube-sourced map returns an empty list.
        /// </summary>
        public List<Range> GetDrivingRanges() {
            var result = new List<Range>();

            if (DataSourceType == DataSourceTypes.Range) {
                result.Add(DataRange);
            }

            return result;
        }

        public bool RefreshOnDrivingCellChange { get { return true; } }
        #endregion

        #region Clone
        /// <summary>
        /// Copies this map by assigning its Xml text to a new Map. The assignment runs while an
        /// UnknownElementReader built on book.ReadCustomXml is in scope, and that reader is
        /// disposed right after.
        /// </summary>
        public Map Clone(Workbook book) {
            Map ret = new Map();

            using (var callback = new UnknownElementReader(book.ReadCustomXml)) {
                ret.Xml = this.Xml;

            }

            return ret;

        }
        #endregion
    }
}
