/*
 * Defines the marker overlay of a map and its helpers. MarkerInfo holds colour, size, icon,
 * output-cell and zoom-level settings for markers and serialises them as a markerinfo element. It
 * delegates to IconInfo for the icon, to MarkerLevelCollection and MarkerLevel for levels keyed by
 * zoom, and to gradient, colour-list and creator objects. Each ReadXml reads attributes first,
 * then child elements until its own end tag, skipping anything unknown; each WriteXml emits the
 * same names. Marker and MemberMarker carry per-member data (a location, names and properties)
 * rather than saved settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using TalmeVio.Xml.Serialization;
using System.Drawing;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using System.Xml.Schema;
using TalmeVio.Resources;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Model {
    public partial class Map {

        /// <summary>
        /// Marker overlay settings. Beyond the shared IMapOverlay members it adds shape, default
        /// size, sizing mode, hierarchy, multi-select and the zoom levels.
        /// </summary>
        public class MarkerInfo : SerialisableObject, IMapOverlay {
            public enum MarkerShapes {
                Circle,
                Ring,
                Rectangle
            }
            #region Constructors
            /// <summary>
            /// Defaults to latitude/longitude locations and diameter sizing, with empty levels,
            /// colour list and icon. Those three objects are never replaced afterwards, only read
            /// into, because their setters are private.
            /// </summary>
            public MarkerInfo() {
                LocationDataFormat = LocationDataFormats.LatLng;
                Levels = new MarkerLevelCollection();
                CategoryColors = new List<Color>();
                Icon = new IconInfo();
                SizingMode = CircleSizingModes.Diameter;
            }
            #endregion

            #region State
            /// <summary>
            /// Checked by Map.ActiveOverlay, which picks the first enabled overlay in Markers,
            /// Polygons, Lines order.
            /// </summary>
            public bool Enabled { get; set; }
            public LocationDataFormats LocationDataFormat { get; set; }
            public string PlaceCodeSet { get; set; }
            public string Hierarchy { get; set; }
            /// <summary>
            /// Not saved by WriteXml; Map.Initialise fills it for cube sources.
            /// </summary>
            public string Dimension { get; set; }
            public string InfoWindowName { get; set; }
            public IMarkerCreator Creator { get; set; }
            public MemberSelectedOutputTypes OutputType { get; set; }
            public Range MapNameOutputCell { get; set; }
            public Range ObjectNameOutputCell { get; set; }
            public Range OutputGoToCell { get; set; }
            /// <summary>
            /// True when either name output cell is set; OutputGoToCell does not count.
            /// </summary>
            public bool HasOutputRange { get { return MapNameOutputCell != null || ObjectNameOutputCell != null; } }
            public Range ActivateRangeOnSelection { get; set; }
            /// <summary>
            /// Markers allow multi-select, unlike polygons and lines, so MultiSelect here is a
            /// plain stored flag.
            /// </summary>
            public bool SupportsMultiSelect { get { return true; } }
            public bool MultiSelect { get; set; }
            public bool MinMaxPerMap { get; set; }
            public MarkerShapes MarkerShape { get; set; }
            public ColorTypes ColorType { get; set; }
            public ColorGradient ColorGradient { get; set; }
            public List<Color> CategoryColors { get; private set; }
            public Color DefaultColor { get; set; }
            public Color BorderColor { get; set; }
            public int BorderWidth { get; set; }
            public SizeGradient SizeGradient { get; set; }
            public int DefaultSize { get; set; }
            public CircleSizingModes SizingMode { get; set; }
            public bool MinAtZero { get; set; }
            public IconInfo Icon { get; private set; }
            public bool PieSizeInColumn { get; set; }
            public MarkerLevelCollection Levels { get; private set; }
            #endregion

            #region Serialisiation
            /// <summary>
            /// Reads a markerinfo element: attributes first, then children in any order until the
            /// closing tag, ignoring unknown attributes and skipping unknown children. The
            /// gradients are rebuilt as new objects. The colour list, icon and levels are read into
            /// the existing instances.
            /// </summary>
            public override void ReadXml(XmlReader reader) {
                if (reader.LocalName != "markerinfo") {
                    throw new Exception("Unexpected Node");
                }

                // Read before the attribute walk, for the same reason as in Map.ReadXml.
                bool isEmpty = reader.IsEmptyElement;

                while (reader.MoveToNextAttribute()) {
                    switch (reader.Name) {
                        case "enabled":
                            Enabled = IsTrue(reader.Value);
                            break;
                        case "locationformat":
                            LocationDataFormat = (LocationDataFormats)int.Parse(reader.Value, InvariantCulture);
                            break;
                        case "placecodeset":
                            PlaceCodeSet = reader.Value;
                            // A non-empty place code set forces the PlaceCodeSet format, and the
                            // result depends on attribute order. WriteXml puts locationformat
                            // before placecodeset, so on reload a non-empty set wins even if
                            // locationformat said 0. If locationformat came after it,
                            // locationformat would win.
                            if (!PlaceCodeSet.IsNullOrEmpty()) {
                                LocationDataFormat = LocationDataFormats.PlaceCodeSet;
                            }
                            break;
                        case "hierarchy":
                            Hierarchy = reader.Value;
                            break;
                        case "infowindow":
                            InfoWindowName = reader.Value;
                            break;
                        case "markershape":
                            MarkerShape = (MarkerShapes)int.Parse(reader.Value);
                            break;
                        case "defaultsize":
                            DefaultSize = int.Parse(reader.Value);
                            break;
                        case "sizingmode":
                            SizingMode = (CircleSizingModes)int.Parse(reader.Value);
                            break;
                        case "minatzero":
                            MinAtZero = IsTrue(reader.Value);
                            break;
                        case "colortype":
                            ColorType = (ColorTypes)int.Parse(reader.Value);
                            break;
                        case "defaultcolor":
                            int defOleColor = int.Parse(reader.Value);
                            // -1 marks Color.Empty, meaning no colour; any other integer is an OLE
                            // colour. WriteXml writes the same -1 marker, so an unset colour
                            // survives a save and load.
                            DefaultColor = defOleColor == -1 ? Color.Empty : ColorTranslator.FromOle(defOleColor);
                            break;
                        case "bordercolor":
                            int oleColor = int.Parse(reader.Value);
                            BorderColor = oleColor == -1 ? Color.Empty : ColorTranslator.FromOle(oleColor);
                            break;
                        case "borderwidth":
                            BorderWidth = int.Parse(reader.Value);
                            break;
                        case "multiselect":
                            MultiSelect = IsTrue(reader.Value);
                            break;
                        case "outputtype":
                            OutputType = (MemberSelectedOutputTypes)Convert.ToInt32(reader.Value);
                            break;
                        case "minmaxpermap":
                            MinMaxPerMap = IsTrue(reader.Value);
                            break;
                        case "piesizeincolumn":
                            PieSizeInColumn = IsTrue(reader.Value);
                            break;
                    }
                }

                if (isEmpty) {
                    reader.Read();
                } else {
                    reader.Read();
                    while (true) {
                        switch (reader.LocalName) {
                            case "markerinfo":
                                reader.Read();
                                return;
                            case "colorgradient":
                                ColorGradient = new ColorGradient();
                                ColorGradient.ReadXml(reader);
                                break;
                            case "categorycolors":
                                CategoryColors.ReadXml(reader, "categorycolors", "color", s => ColorTranslator.FromHtml(s));
                                break;
                            case "sizegradient":
                                SizeGradient = new SizeGradient();
                                SizeGradient.ReadXml(reader);
                                break;
                            case "iconinfo":
                                Icon.ReadXml(reader);
                                break;
                            case "markerlevels":
                                Levels.ReadXml(reader);
                                break;
                            case "markercreator":
                                // ReadUnknownElement decides the creator's concrete type. A result
                                // that is not an IMarkerCreator is dropped and any existing
                                // Creator is kept.
                                IMarkerCreator creator = ReadUnknownElement(reader) as IMarkerCreator;
                                if (creator != null) {
                                    Creator = creator;
                                }
                                break;
                            case "mapnamerange":
                                // Uses the same wrapper steps as Map's inputrange: step in, read
                                // the inner range, then consume the wrapper end tag.
                                reader.Read();
                                MapNameOutputCell = ReadUnknownElement(reader) as Range;
                                reader.Read();
                                break;
                            case "objectnamerange":
                                reader.Read();
                                ObjectNameOutputCell = ReadUnknownElement(reader) as Range;
                                reader.Read();
                                break;
                            case "gotorange":
                                reader.Read();
                                OutputGoToCell = ReadUnknownElement(reader) as Range;
                                reader.Read();
                                break;
                            case "activateonselect":
                                ActivateRangeOnSelection = Workbook.ReadRangeElementWithName(reader, "activateonselect", ReadUnknownElement);
                                break;
                            default:
                                reader.Skip();
                                break;
                        }
                    }
                }
            }
            /// <summary>
            /// Writes the markerinfo element with all attributes first, then the child objects.
            /// Optional children are left out when null, and the three output cells are written
            /// only when set, so a missing element reads back as null.
            /// </summary>
            public override void WriteXml(XmlWriter writer) {
                writer.WriteStartElement("markerinfo");

                writer.WriteAttributeString("enabled", BoolToString(Enabled));
                writer.WriteAttributeString("locationformat", ((int)LocationDataFormat).ToString(InvariantCulture));
                writer.WriteAttributeString("placecodeset", PlaceCodeSet);
                writer.WriteAttributeString("hierarchy", Hierarchy);
                writer.WriteAttributeString("infowindow", InfoWindowName);
                writer.WriteAttributeString("markershape", ((int)MarkerShape).ToString());
                writer.WriteAttributeString("defaultsize", DefaultSize.ToString());
                writer.WriteAttributeString("sizingmode", ((int)SizingMode).ToString());
                writer.WriteAttributeString("minatzero", BoolToString(MinAtZero));

                writer.WriteAttributeString("colortype", ((int)ColorType).ToString());
                // Color.Empty is written as -1 so it cannot be mistaken for an OLE colour; black,
                // for instance, is written as 0.
                writer.WriteAttributeString("defaultcolor", (DefaultColor == Color.Empty ? -1 : ColorTranslator.ToOle(DefaultColor)).ToString());
                writer.WriteAttributeString("bordercolor", (BorderColor == Color.Empty ? -1 : ColorTranslator.ToOle(BorderColor)).ToString());
                writer.WriteAttributeString("borderwidth", BorderWidth.ToString());
                writer.WriteAttributeString("outputtype", ((int)OutputType).ToString());
                writer.WriteAttributeString("multiselect", BoolToString(MultiSelect));
                writer.WriteAttributeString("minmaxpermap", BoolToString(MinMaxPerMap));
                writer.WriteAttributeString("piesizeincolumn", BoolToString(PieSizeInColumn));

                ColorGradient?.WriteXml(writer);
                CategoryColors?.WriteXml(writer, "categorycolors", "color", c => ColorTranslator.ToHtml(c));
                SizeGradient?.WriteXml(writer);
                Icon.WriteXml(writer);
                Levels?.WriteXml(writer);
                Creator?.WriteXml(writer);

                if (MapNameOutputCell != null) {
                    writer.WriteStartElement("mapnamerange");
                    Workbook.WriteRangeElement(writer, MapNameOutputCell);
                    writer.WriteEndElement();
                }
                if (ObjectNameOutputCell != null) {
                    writer.WriteStartElement("objectnamerange");
                    Workbook.WriteRangeElement(writer, ObjectNameOutputCell);
                    writer.WriteEndElement();
                }
                if (OutputGoToCell != null) {
                    writer.WriteStartElement("gotorange");
                    Workbook.WriteRangeElement(writer, OutputGoToCell);
                    writer.WriteEndElement();
                }
                // This call is made even when the range is null, unlike the three output cells
                // above.
                Workbook.WriteRangeElementWithName(writer, ActivateRangeOnSelection, "activateonselect");

                writer.WriteEndElement();
            }
            #endregion
        }

        /// <summary>
        /// Icon settings for an overlay: an enabled flag, prefix and suffix strings, and a size,
        /// all stored as attributes of one iconinfo element. Size defaults to 32 by 32. It is
        /// written by ToXmlString and read by SizeFromXmlString, which must stay a matching pair.
        /// </summary>
        public class IconInfo : SerialisableObject {
            public bool Enabled { get; set; }
            public string Prefix { get; set; }
            public string Suffix { get; set; }

            public Size Size { get; set; }

            public IconInfo() {
                Size = new Size(32, 32);
            }

            public override void WriteXml(XmlWriter writer) {
                writer.WriteStartElement("iconinfo");

                writer.WriteAttributeString("enabled", BoolToString(Enabled));
                writer.WriteAttributeString("prefix", Prefix);
                writer.WriteAttributeString("suffix", Suffix);
                writer.WriteAttributeString("size", Size.ToXmlString());

                writer.WriteEndElement();
            }
            public override void ReadXml(XmlReader reader) {
                if (reader.LocalName != "iconinfo") {
                    throw new Exception("Unexpected Node");
                }

                bool isEmpty = reader.IsEmptyElement;

                while (reader.MoveToNextAttribute()) {
                    switch (reader.Name) {
                        case "enabled":
                            Enabled = IsTrue(reader.Value);
                            break;
                        case "prefix":
                            Prefix = reader.Value;
                            break;
                        case "suffix":
                            Suffix = reader.Value;
                            break;
                        case "size":
                            Size = DrawingExtensions.SizeFromXmlString(reader.Value);
                            break;
                    }
                }

                // The element has no children of its own, so any content in a non-empty one is
                // skipped until its end tag.
                if (isEmpty) {
                    reader.Read();
                } else {
                    reader.Read();
                    while (true) {
                        switch (reader.LocalName) {
                            case "iconinfo":
                                reader.Read();
                                return;
                            default:
                                reader.Skip();
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// List of marker levels keyed and sorted by MarkerLevel.Zoom. Because it already derives
        /// from SortedList, it cannot also inherit SerialisableObject. Instead it implements the
        /// same interface and forwards Xml, LoadXml and SaveXml to SerialisableObject's static
        /// helpers.
        /// </summary>
        public class MarkerLevelCollection : SortedList<int, MarkerLevel>, ISerialisableObject, IXmlSerializable {
            public string Xml {
                get {
                    return SerialisableObject.GetXml(this);
                }
                set {
                    SerialisableObject.SetXml(this, value);
                }
            }

            public void LoadXml(string Path) {
                SerialisableObject.LoadXml(this, Path);
            }
            public void SaveXml(string Path) {
                SerialisableObject.SaveXml(this, Path);
            }

            /// <summary>
            /// No schema is supplied, which the IXmlSerializable contract allows.
            /// </summary>
            public XmlSchema GetSchema() {
                return null;
            }

            public void ReadXml(XmlReader reader) {
                if (reader.LocalName != "markerlevels") {
                    throw new Exception("Unexpected Node");
                }

                // An empty markerlevels element leaves the collection unchanged.
                if (reader.IsEmptyElement) {
                    reader.Read();
                    return;
                }

                reader.Read();

                while (true) {
                    switch (reader.LocalName) {
                        case "markerlevels":
                            reader.Read();
                            return;
                        case "markerlevel":
                            // Each level is keyed by its minzoom value. Two levels with the same
                            // zoom make SortedList.Add throw ArgumentException. Levels already in
                            // the collection are not cleared first, so reading a second time into
                            // it fails on the first repeated zoom.
                            MarkerLevel newLevel = new MarkerLevel();
                            newLevel.ReadXml(reader);
                            Add(newLevel.Zoom, newLevel);
                            break;
                        default:
                            reader.Skip();
                            break;
                    }
                }
            }

            public void WriteXml(XmlWriter writer) {
                writer.WriteStartElement("markerlevels");

                // Values come out in ascending zoom order, so a saved file lists levels from
                // lowest to highest minzoom, with 3 before 10.
                foreach (MarkerLevel lvl in Values) {
                    lvl.WriteXml(writer);
                }

                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// One level of a marker hierarchy: the level name, the attribute names for latitude and
        /// longitude, and the zoom at which the level applies. The setters are private, so only the
        /// constructor and ReadXml fill it. The zoom is saved as minzoom.
        /// </summary>
        public class MarkerLevel : SerialisableObject {
            public MarkerLevel() {
            }

            public MarkerLevel(string levelUniqueName, string latitudeAttribute, string longitudeAttribute, int zoom) {
                LevelUniqueName = levelUniqueName;
                LatitudeAttribute = latitudeAttribute;
                LongitudeAttribute = longitudeAttribute;
                Zoom = zoom;
            }

            public string LevelUniqueName { get; private set; }
            public string LatitudeAttribute { get; private set; }
            public string LongitudeAttribute { get; private set; }
            public int Zoom { get; private set; }

            public override void ReadXml(XmlReader reader) {
                if (reader.LocalName != "markerlevel") {
                    throw new Exception("Unexpected Node");
                }

                bool isEmpty = reader.IsEmptyElement;

                while (reader.MoveToNextAttribute()) {
                    switch (reader.Name) {
                        case "minzoom":
                            // Convert.ToInt32 throws FormatException on non-numeric text; a
                            // missing minzoom leaves Zoom at 0.
                            Zoom = Convert.ToInt32(reader.Value);
                            break;
                        case "level":
                            LevelUniqueName = reader.Value;
                            break;
                        case "latattr":
                            LatitudeAttribute = reader.Value;
                            break;
                        case "lngattr":
                            LongitudeAttribute = reader.Value;
                            break;
                    }
                }


                if (isEmpty) {
                    reader.Read();
                } else {
                    reader.Read();
                    while (true) {
                        switch (reader.LocalName) {
                            case "markerlevel":
                                reader.Read();
                                return;
                            default:
                                reader.Skip();
                                break;
                        }
                    }
                }
            }

            public override void WriteXml(XmlWriter writer) {
                writer.WriteStartElement("markerlevel");
                writer.WriteAttributeString("minzoom", Zoom.ToString());
                writer.WriteAttributeString("level", LevelUniqueName);
                writer.WriteAttributeString("latattr", LatitudeAttribute);
                writer.WriteAttributeString("lngattr", LongitudeAttribute);
                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// Image URL and size for a marker picture; this class has no XML reading or writing of its
        /// own.
        /// </summary>
        public class Marker {
            public string ImageUrl { get; set; }
            public Size Size { get; set; }
        }

        /// <summary>
        /// An API class used to pass data about individual members on the map. Modify this with care as its structure has 
        /// been published for use in javascript code from within excel.
        /// </summary>
        public class MemberMarker {
            /// <summary>
            /// Takes the location, unique name, caption, level and properties. These stay fixed
            /// afterwards because their setters are private; only Marker can be reassigned.
            /// </summary>
            public MemberMarker(LatLng loc, string un, string cap, string lvl, PropertyCollection props) {
                Location = loc;
                UniqueName = un;
                Caption = cap;
                Level = lvl;
                Properties = props;
            }

            public LatLng Location { get; private set; }

            /// <summary>
            /// MDX unique name for the member, if available
            /// </summary>
            public string UniqueName { get; private set; }

            /// <summary>
            /// Caption from the report
            /// </summary>
            public string Caption { get; private set; }

            /// <summary>
            /// Member hierarchy level 
            /// </summary>
            public string Level { get; private set; }

            /// <summary>
            /// Attributes from the member
            /// </summary>
            public PropertyCollection Properties { get; private set; }

            public Marker Marker { get; set; }
        }
    }

}
