/*
 * Defines the line and polygon overlays, the map style entries, the legend, and the interfaces the
 * map code works through. LineInfo and PolygonInfo mirror MarkerInfo and implement IMapOverlay, so
 * Map.Overlays and ActiveOverlay can treat all three alike. Each reads and writes its own element,
 * attributes first and children after, skipping unknown content. The layout classes fix column
 * positions for marker, polygon and line rows, and Style with StyleCollection hold the map's style
 * rules under a styles element.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using System.Diagnostics;
using TalmeVio.Xml.Serialization;
using System.Drawing;
using TalmeVio.Data;
using TalmeVio.Resources;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Model
{
    public partial class Map
    {
        /// <summary>
        /// Line overlay settings. It shares the IMapOverlay members and adds a size gradient and a
        /// stroke alpha, but has no shape, levels or creator. Multi-select is not supported:
        /// SupportsMultiSelect is false and setting MultiSelect throws, so callers must check
        /// SupportsMultiSelect before assigning it.
        /// </summary>
        public class LineInfo : SerialisableObject, IMapOverlay
        {
            #region Constructors
            /// <summary>
            /// Defaults to latitude/longitude locations, an empty colour list and icon, and a
            /// stroke alpha of 179; the list and icon are never replaced afterwards.
            /// </summary>
            public LineInfo()
            {
                LocationDataFormat = LocationDataFormats.LatLng;
                CategoryColors = new List<Color>();
                Icon = new IconInfo();
                StrokeAlpha = 179;
            }
            #endregion

            #region State
            public bool Enabled { get; set; }
            public LocationDataFormats LocationDataFormat { get; set; }
            public string PlaceCodeSet { get; set; }
            public ColorTypes ColorType { get; set; }
            public ColorGradient ColorGradient { get; set; }
            public List<Color> CategoryColors { get; private set; }
            public Color DefaultColor { get; set; }
            public SizeGradient SizeGradient { get; set; }
            public int BorderWidth { get; set; }
            public int StrokeAlpha { get; set; }
            public IconInfo Icon { get; private set; }
            public bool PieSizeInColumn { get; set; }
            public MemberSelectedOutputTypes OutputType { get; set; }
            public Range MapNameOutputCell { get; set; }
            public Range ObjectNameOutputCell { get; set; }
            public Range OutputGoToCell { get; set; }
            public bool HasOutputRange { get { return MapNameOutputCell != null || ObjectNameOutputCell != null; } }
            public Range ActivateRangeOnSelection { get; set; }
            public bool SupportsMultiSelect { get { return false; } }
            public bool MultiSelect { get { return false; } set => throw new NotSupportedException(); }
            public bool MinMaxPerMap { get; set; }
            #endregion

            #region Serialisiation
            /// <summary>
            /// Reads a lineinfo element in the same two passes as MarkerInfo: attributes, then
            /// children until the closing lineinfo tag. The gradients are rebuilt as new objects,
            /// while the category colours and icon are read into the instances the constructor
            /// made.
            /// </summary>
            public override void ReadXml(XmlReader reader) {
                if (reader.LocalName != "lineinfo") {
                    throw new Exception("Unexpected Node");
                }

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
                            // As in MarkerInfo, a non-empty placecodeset overrides the format.
                            // WriteXml writes locationformat first, so a saved non-empty set
                            // always wins on reload.
                            if (!PlaceCodeSet.IsNullOrEmpty()) {
                                LocationDataFormat = LocationDataFormats.PlaceCodeSet;
                            }
                            break;
                        case "colortype":
                            ColorType = (ColorTypes)int.Parse(reader.Value);
                            break;
                        case "defaultcolor":
                            int oleColor = int.Parse(reader.Value);
                            // -1 stands for Color.Empty; any other value is an OLE colour.
                            DefaultColor = oleColor == -1 ? Color.Empty : ColorTranslator.FromOle(oleColor);
                            break;
                        case "borderwidth":
                            BorderWidth = int.Parse(reader.Value);
                            break;
                        case "strokealpha":
                            // Any integer is accepted as is. When the attribute is absent, the
                            // value stays as it was, which is 179 for a new object.
                            StrokeAlpha = int.Parse(reader.Value);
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
                    // The loop ends only on the lineinfo end tag, so each case must consume its
                    // own element.
                    while (true) {
                        switch (reader.LocalName) {
                            case "lineinfo":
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
                            case "mapnamerange":
                                // Uses the same wrapper steps as Map's inputrange: step into the
                                // wrapper, read the inner range, then consume the wrapper end tag.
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
            /// Writes attributes first, then the optional gradients, colours, icon and ranges.
            /// MultiSelect is not written, because it is always false for lines.
            /// </summary>
            public override void WriteXml(XmlWriter writer) {
                writer.WriteStartElement("lineinfo");

                writer.WriteAttributeString("enabled", BoolToString(Enabled));
                writer.WriteAttributeString("locationformat", ((int)LocationDataFormat).ToString(InvariantCulture));
                writer.WriteAttributeString("placecodeset", PlaceCodeSet);
                writer.WriteAttributeString("colortype", ((int)ColorType).ToString());
                // Black is written as 0 and an empty colour as -1, matching what ReadXml expects.
                writer.WriteAttributeString("defaultcolor", (DefaultColor == Color.Empty ? -1 : ColorTranslator.ToOle(DefaultColor)).ToString());
                writer.WriteAttributeString("borderwidth", BorderWidth.ToString());
                writer.WriteAttributeString("strokealpha", StrokeAlpha.ToString());
                writer.WriteAttributeString("outputtype", ((int)OutputType).ToString());
                writer.WriteAttributeString("minmaxpermap", BoolToString(MinMaxPerMap));
                writer.WriteAttributeString("piesizeincolumn", BoolToString(PieSizeInColumn));

                ColorGradient?.WriteXml(writer);
                CategoryColors?.WriteXml(writer, "categorycolors", "color", c => ColorTranslator.ToHtml(c));
                SizeGradient?.WriteXml(writer);
                Icon.WriteXml(writer);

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
                Workbook.WriteRangeElementWithName(writer, ActivateRangeOnSelection, "activateonselect");

                writer.WriteEndElement();
            }
            #endregion
        }

        /// <summary>
        /// Polygon overlay settings: like LineInfo but with a fill alpha and a print sample rate,
        /// and without a size gradient. Multi-select is unsupported in the same way, with the
        /// MultiSelect setter throwing.
        /// </summary>
        public class PolygonInfo : SerialisableObject, IMapOverlay
        {
            #region Constructors
            /// <summary>
            /// Defaults the stroke alpha to 179 and the fill alpha to 51; PrintSampleRate stays 0
            /// until it is read.
            /// </summary>
            public PolygonInfo()
            {
                LocationDataFormat = LocationDataFormats.LatLng;
                CategoryColors = new List<Color>();
                Icon = new IconInfo();
                StrokeAlpha = 179;
                FillAlpha = 51;
            }
            #endregion

            #region State
            public bool Enabled { get; set; }
            public LocationDataFormats LocationDataFormat { get; set; }
            public string PlaceCodeSet { get; set; }
            public ColorTypes ColorType { get; set; }
            public ColorGradient ColorGradient { get; set; }
            public List<Color> CategoryColors { get; private set; }
            public Color DefaultColor { get; set; }
            public int BorderWidth { get; set; }
            public int StrokeAlpha { get; set; }
            public int FillAlpha { get; set; }
            public IconInfo Icon { get; private set; }
            public bool PieSizeInColumn { get; set; }
            public MemberSelectedOutputTypes OutputType { get; set; }
            public Range MapNameOutputCell { get; set; }
            public Range ObjectNameOutputCell { get; set; }
            public Range OutputGoToCell { get; set; }
            public bool HasOutputRange { get { return MapNameOutputCell != null || ObjectNameOutputCell != null; } }
            public Range ActivateRangeOnSelection { get; set; }
            public bool SupportsMultiSelect { get { return false; } }
            public bool MultiSelect { get { return false; } set => throw new NotSupportedException(); }
            public bool MinMaxPerMap { get; set; }
            public int PrintSampleRate { get; set; }
            #endregion

            #region Serialisiation
            /// <summary>
            /// Follows the same pattern as LineInfo. A sizegradient child is not recognised here,
            /// so it falls to the default case and is skipped.
            /// </summary>
            public override void ReadXml(XmlReader reader) {
                if (reader.LocalName != "polygoninfo") {
                    throw new Exception("Unexpected Node");
                }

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
                            if (!PlaceCodeSet.IsNullOrEmpty()) {
                                LocationDataFormat = LocationDataFormats.PlaceCodeSet;
                            }
                            break;
                        case "colortype":
                            ColorType = (ColorTypes)int.Parse(reader.Value);
                            break;
                        case "defaultcolor":
                            int oleColor = int.Parse(reader.Value);
                            DefaultColor = oleColor == -1 ? Color.Empty : ColorTranslator.FromOle(oleColor);
                            break;
                        case "borderwidth":
                            BorderWidth = int.Parse(reader.Value);
                            break;
                        case "strokealpha":
                            StrokeAlpha = int.Parse(reader.Value);
                            break;
                        case "fillalpha":
                            FillAlpha = int.Parse(reader.Value);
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
                        case "printsamplerate":
                            // Parsed with the invariant culture, like locationformat; the other
                            // integers in this class use int.Parse with the current culture.
                            PrintSampleRate = int.Parse(reader.Value, InvariantCulture);
                            break;
                    }
                }

                if (isEmpty) {
                    reader.Read();
                } else {
                    reader.Read();
                    while (true) {
                        switch (reader.LocalName) {
                            case "polygoninfo":
                                reader.Read();
                                return;
                            case "colorgradient":
                                ColorGradient = new ColorGradient();
                                ColorGradient.ReadXml(reader);
                                break;
                            case "categorycolors":
                                CategoryColors.ReadXml(reader, "categorycolors", "color", s => ColorTranslator.FromHtml(s));
                                break;
                            case "iconinfo":
                                Icon.ReadXml(reader);
                                break;
                            case "mapnamerange":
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
            /// Mirrors ReadXml: every attribute it reads is written, and the gradient, colours and
            /// icon come before the optional ranges.
            /// </summary>
            public override void WriteXml(XmlWriter writer) {
                writer.WriteStartElement("polygoninfo");

                writer.WriteAttributeString("enabled", BoolToString(Enabled));
                writer.WriteAttributeString("locationformat", ((int)LocationDataFormat).ToString(InvariantCulture));
                writer.WriteAttributeString("placecodeset", PlaceCodeSet);
                writer.WriteAttributeString("colortype", ((int)ColorType).ToString());
                writer.WriteAttributeString("defaultcolor", (DefaultColor == Color.Empty ? -1 : ColorTranslator.ToOle(DefaultColor)).ToString());
                writer.WriteAttributeString("borderwidth", BorderWidth.ToString());
                writer.WriteAttributeString("strokealpha", StrokeAlpha.ToString());
                writer.WriteAttributeString("fillalpha", FillAlpha.ToString());
                writer.WriteAttributeString("outputtype", ((int)OutputType).ToString());
                writer.WriteAttributeString("minmaxpermap", BoolToString(MinMaxPerMap));
                writer.WriteAttributeString("piesizeincolumn", BoolToString(PieSizeInColumn));
                writer.WriteAttributeString("printsamplerate", PrintSampleRate.ToString(InvariantCulture));

                ColorGradient?.WriteXml(writer);
                CategoryColors?.WriteXml(writer, "categorycolors", "color", c => ColorTranslator.ToHtml(c));
                Icon.WriteXml(writer);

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
        /// One style rule: a feature type, an element type and a dictionary mapping styler names to
        /// values, saved as a style element with a stylers child.
        /// </summary>
        [DebuggerDisplay("{FeatureType}, {ElementType} - {Rules.Count}")]
        public class Style : SerialisableObject {
            /// <summary>
            /// Stylers is created here and never replaced, because its setter is private; ReadXml
            /// reads entries into it.
            /// </summary>
            public Style() {
                Stylers = new Dictionary<string, string>();
            }

            public string FeatureType { get; set; }

            public string ElementType { get; set; }

            public Dictionary<string, string> Stylers { get; private set; }

            public override void WriteXml(XmlWriter writer) {
                writer.WriteStartElement("style");

                writer.WriteAttributeString("feature", FeatureType);
                writer.WriteAttributeString("element", ElementType);

                Stylers?.WriteXml(writer, "stylers", "styler");

                writer.WriteEndElement();
            }


            public override void ReadXml(XmlReader reader) {
                if (reader.LocalName != "style") {
                    throw new Exception("Unexpected Node");
                }

                bool isEmpty = reader.IsEmptyElement;

                while (reader.MoveToNextAttribute()) {
                    switch (reader.Name) {
                        case "feature":
                            FeatureType = reader.Value;
                            break;
                        case "element":
                            ElementType = reader.Value;
                            break;
                    }
                }


                if (isEmpty) {
                    reader.Read();
                } else {
                    reader.Read();
                    while (true) {
                        switch (reader.LocalName) {
                            case "style":
                                reader.Read();
                                return;
                            case "stylers":
                                // Reads entries into the existing dictionary using the same
                                // element names, stylers and styler, that WriteXml passes to the
                                // matching extension.
                                Stylers.ReadXml(reader, "stylers", "styler");
                                break;
                            default:
                                reader.Skip();
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Holds Style items serialised under a styles element; the base class is given that
        /// element name.
        /// </summary>
        public class StyleCollection : SerialisableObjectCollection<Style>
        {
            public StyleCollection() : base("styles")
            {

            }
        }

        /// <summary>
        /// Contract for the info windows kept in Map.InfoWindows. When a map is loaded, Name
        /// becomes the dictionary key, and a duplicate Name makes the load throw.
        /// </summary>
        public interface IInfoWindow : ISerialisableObject, IXmlSerializable {
            string Type { get; }
            string Name { get; set; }
            void SetSlicer(DataEngine de, Connection conn, string UniqueName);
        }

        /// <summary>
        /// Members shared by MarkerInfo, PolygonInfo and LineInfo, so Map.Overlays can yield all
        /// three as one type. SupportsMultiSelect says whether MultiSelect may be set; the polygon
        /// and line setters throw.
        /// </summary>
        public interface IMapOverlay : ISerialisableObject, IXmlSerializable {
            bool Enabled { get; set; }
            LocationDataFormats LocationDataFormat { get; set; }
            string PlaceCodeSet { get; set; }
            ColorTypes ColorType { get; set; }
            ColorGradient ColorGradient { get; set; }
            List<Color> CategoryColors { get; }
            Color DefaultColor { get; set; }
            int BorderWidth { get; set; }
            IconInfo Icon { get; }
            bool PieSizeInColumn { get; set; }
            MemberSelectedOutputTypes OutputType { get; set; }
            Range MapNameOutputCell { get; set; }
            Range ObjectNameOutputCell { get; set; }
            Range OutputGoToCell { get; set; }
            bool HasOutputRange { get; }
            Range ActivateRangeOnSelection { get; set; }
            bool SupportsMultiSelect { get; }
            bool MultiSelect { get; set; }
            bool MinMaxPerMap { get; set; }
        }

        /// <summary>
        /// MarkerInfo reads the creator from a markercreator element through ReadUnknownElement and
        /// writes it back through the creator's own WriteXml.
        /// </summary>
        public interface IMarkerCreator : ISerialisableObject, IXmlSerializable {
            string Type { get; }
            void UpdateFetchCommand(DataEngine de, Report rep, string LevelUniqueName);
        }

        /// <summary>
        /// Column positions for marker rows. SqlGeographyColumn and LatitudeColumn share index 2,
        /// so that position serves for either a geography value or a latitude, with longitude next
        /// at 3.
        /// </summary>
        public class MarkerLayout {
            public const int MapNameColumn = 0;
            public const int PlaceNameColumn = 1;
            public const int SqlGeographyColumn = 2;
            public const int LatitudeColumn = 2;
            public const int LongitudeColumn = 3;
            public const int ColourColumn = 4;
            public const int SizeColumn = 5;
        }

        public class PolygonLayout {
            public const int MapNameColumn = 0;
            public const int PlaceCodeColumn = 1;
            public const int ColourColumn = 2;
        }

        /// <summary>
        /// Line rows keep the polygon layout of map name, place code and colour, and add a size
        /// column at 3.
        /// </summary>
        public class LineLayout {
            public const int MapNameColumn = 0;
            public const int PlaceCodeColumn = 1;
            public const int ColourColumn = 2;
            public const int SizeColumn = 3;
        }


        /// <summary>
        /// Legend settings: hidden by default, placed at the bottom, with the colour and size
        /// sections on the left. They are saved as attributes of a maplegend element, with
        /// Positions values stored as integers.
        /// </summary>
        public class LegendInfo : SerialisableObject {
            #region Constructors
            public LegendInfo() {
                Visible = false;
                Position = Positions.Bottom;
                ColorPosition = Positions.Left;
                SizePosition = Positions.Left;
            }
            #endregion

            public bool Visible { get; set; }

            public Positions Position { get; set; }

            public Positions ColorPosition { get; set; }

            public Positions SizePosition { get; set; }

            public override void WriteXml(XmlWriter writer) {
                writer.WriteStartElement("maplegend");

                writer.WriteAttributeString("visible", BoolToString(Visible));
                writer.WriteAttributeString("position", ((int)Position).ToString());
                writer.WriteAttributeString("colorposition", ((int)ColorPosition).ToString());
                writer.WriteAttributeString("sizeposition", ((int)SizePosition).ToString());

                writer.WriteEndElement();
            }
            public override void ReadXml(XmlReader reader) {
                if (reader.LocalName != "maplegend") {
                    throw new Exception("Unexpected Node");
                }

                bool isEmpty = reader.IsEmptyElement;

                while (reader.MoveToNextAttribute()) {
                    switch (reader.Name) {
                        case "visible":
                            Visible = IsTrue(reader.Value);
                            break;
                        case "position":
                            // Convert.ToInt32 throws on non-numeric text, and a number with no
                            // matching Positions member is still cast and kept.
                            Position = (Positions)Convert.ToInt32(reader.Value);
                            break;
                        case "colorposition":
                            ColorPosition = (Positions)Convert.ToInt32(reader.Value);
                            break;
                        case "sizeposition":
                            SizePosition = (Positions)Convert.ToInt32(reader.Value);
                            break;
                    }
                }

                // No children are expected, so any found are skipped until the maplegend end tag.
                if (isEmpty) {
                    reader.Read();
                } else {
                    reader.Read();
                    while (true) {
                        switch (reader.LocalName) {
                            case "maplegend":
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
    }

}
