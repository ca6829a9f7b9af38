/*
 * Models a chart floating on a web sheet and round-trips it through XML. WriteXml emits a "Chart"
 * element whose attributes hold name, geometry, flags and type, followed by child elements for the
 * associated rectangle, the series, optional waterfall settings and optional histogram settings,
 * and ReadXml reads the same layout back. The nested Series, Point and DataLabel classes share one
 * reading pattern. Each checks its element name, reads its attributes and returns at once for an
 * empty element. Otherwise it steps inside, dispatches on child names until the node carrying its
 * own name and skips unknown children. WebChartCollection holds a sheet's charts and looks one up
 * by name.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Xml;
using System.Web.UI.DataVisualization.Charting;

using TalmeVio.Collections;
using TalmeVio.Model;
using TalmeVio.Model.Charting;
using TalmeVio.Model.DataModel;
using TalmeVio.Xml.Serialization;
using TalmeVio.Extensions;
using TalmeVio.Model.Shapes;
using TalmeVio.Resources;
using SeriesChartType = System.Web.UI.DataVisualization.Charting.SeriesChartType;

namespace TalmeVio.Web.Mvc.Model
{
    public class WebChart : SerialisableObject, IFloatingWebObject, IFloatingObject, IShape
    {
        // Hold the chart type here rather than as an overridden property so that we can tell if it has been set to a different value rather than the default.
        private bool? m_ShowLabelAsValue = null;
        /// <summary>
        /// While null, no chart type was chosen. WriteXml writes "charttype" only when it is
        /// non-null, and ReadXml sets it only when that attribute is present, so an unset type
        /// stays null across a round trip.
        /// </summary>
        private SeriesChartType? m_CustomChartType = null;
        /// <summary>
        /// Starts true and is a public field. WriteXml and ReadXml neither write nor read it.
        /// </summary>
        public bool CanDrill = true;

        private Origins m_Origin;

        /// <summary>
        /// Saved as its integer value (Published 0, AdhocGridChart 1, Bottom_Right 2) and read back
        /// by a cast, so reordering members changes how saved charts are read.
        /// </summary>
        public enum Origins
        {
            Published,
            AdhocGridChart,
            Bottom_Right
        }

        /// <summary>
        /// Reads false while unset. Assigning any value, even false, makes WriteXml emit
        /// "labelvalue".
        /// </summary>
        public bool ShowLabelAsValue
        {
            get
            {
                if (m_ShowLabelAsValue.HasValue)
                {
                    return m_ShowLabelAsValue.Value;
                }
                else
                {
                    return false;
                }
            }
            set
            {
                m_ShowLabelAsValue = value;
            }
        }

        public SeriesChartType? CustomChartType
        {
            get
            {
                return m_CustomChartType;
            }
            set
            {
                m_CustomChartType = value;
            }
        }

        #region legends

        /// <summary>
        /// Written by name through ToString and parsed by name on read, so renaming a member breaks
        /// saved charts. New charts start as Unset.
        /// </summary>
        public enum LegendTypes
        {
            Right,
            Bottom,
            None,
            Unset,
        }

        private LegendTypes m_LegendType = LegendTypes.Unset;
        public LegendTypes LegendType
        {
            get { return m_LegendType; }
            set { m_LegendType = value; }
        }

        #endregion

        /// <summary>
        /// This enum and the two that follow are saved by member name in Series attributes. A name
        /// that fails to parse falls back to a default when read.
        /// </summary>
        public enum ArrowheadSize
        {
            msoArrowheadNarrow = 0,
            msoArrowheadWide = 1,
            msoArrowheadWidthMedium = 2,
            msoArrowheadWidthMixed = 3
        }

        public enum ArrowheadStyle
        {
            msoArrowheadDiamond = 0,
            msoArrowheadNone = 1,
            msoArrowheadOpen = 2,
            msoArrowheadOval = 3,
            msoArrowheadStealth = 4,
            msoArrowheadStyleMixed = 5,
            msoArrowheadTriangle = 6
        }

        public enum DashStyle
        {
            msoLineDash = 0,
            msoLineDashDot = 1,
            msoLineDashDotDot = 2,
            msoLineDashStyleMixed = 3,
            msoLineLongDash = 4,
            msoLineLongDashDot = 5,
            msoLineLongDashDotDot = 6,
            msoLineRoundDot = 7,
            msoLineSolid = 8,
            msoLineSquareDot = 9,
            msoLineSysDash = 10,
            msoLineSysDashDot = 11,
            msoLineSysDot = 12
        }

        /// <summary>
        /// One chart series, with leader-line styling, an optional data label and per-point
        /// overrides, saved as a "series" element.
        /// </summary>
        public class Series : SerialisableObject
        {
            public int Index { get; set; }
            public string Pattern { get; set; }
            public bool HasLeaderLines { get; set; }
            public Color LeaderLineColor { get; set; }
            public float LeaderLineWidth { get; set; }
            public DataLabel DataLabel { get; set; }

            public ArrowheadStyle LeaderLineEndType { get; set; }
            public ArrowheadSize LeaderLineStartSize { get; set; }
            public ArrowheadStyle LeaderLineStartType { get; set; }
            public ArrowheadSize LeaderLineEndSize { get; set; }
            public DashStyle LeaderLineStyle { get; set; }

            /// <summary>
            /// Created in the constructor and never reassigned from outside, so ReadXml reads
            /// "points" into this same list.
            /// </summary>
            public List<Point> Points { get; private set; }

            public Series()
            {
                Points = new List<Point>();
            }

            /// <summary>
            /// Attributes come before the data label and points children. The width uses the
            /// invariant culture, so 1.5 is always written as "1.5", and the colour is written in
            /// HTML form.
            /// </summary>
            public override void WriteXml(System.Xml.XmlWriter writer)
            {
                writer.WriteStartElement("series");

                writer.WriteAttributeString("idx", Index.ToString());
                writer.WriteAttributeString("pattern", Pattern);
                writer.WriteAttributeString("hasleaderlines", HasLeaderLines.ToString());
                writer.WriteAttributeString("leaderlinecolor", ColorTranslator.ToHtml(LeaderLineColor));
                writer.WriteAttributeString("leaderlinewidth", LeaderLineWidth.ToString(System.Globalization.CultureInfo.InvariantCulture));
                writer.WriteAttributeString("leaderstarttype", LeaderLineStartType.ToString());
                writer.WriteAttributeString("leaderstartwidth", LeaderLineStartSize.ToString());
                writer.WriteAttributeString("leaderendtype", LeaderLineEndType.ToString());
                writer.WriteAttributeString("leaderendwidth", LeaderLineEndSize.ToString());
                writer.WriteAttributeString("leaderlinedash", LeaderLineStyle.ToString());

                if (DataLabel != null)
                {
                    DataLabel.WriteXml(writer);
                }

                if (Points != null)
                {
                    Points.WriteXml(writer, "points", false);
                }

                writer.WriteEndElement();
            }

            /// <summary>
            /// Throws unless the reader is on a "series" node.
            /// </summary>
            public override void ReadXml(System.Xml.XmlReader reader)
            {
                if (reader.LocalName != "series")
                {
                    throw new Exception("Unexpected Node");
                }

                // IsEmptyElement must be captured before MoveToNextAttribute, because once the
                // reader sits on an attribute node it reports false.
                bool bEmptyElement = reader.IsEmptyElement;

                while (reader.MoveToNextAttribute())
                {
                    switch (reader.Name)
                    {
                        case "idx":
                            // A non-numeric index is not caught and throws from Convert.ToInt32,
                            // unlike the arrowhead and dash attributes below.
                            Index = Convert.ToInt32(reader.Value);
                            break;

                        case "pattern":
                            Pattern = reader.Value;
                            break;

                        case "hasleaderlines":
                            HasLeaderLines = IsTrue(reader.Value);
                            break;

                        case "leaderlinecolor":
                            LeaderLineColor = ColorTranslator.FromHtml(reader.Value);
                            break;

                        case "leaderlinewidth":
                            LeaderLineWidth = Convert.ToSingle(reader.Value, System.Globalization.CultureInfo.InvariantCulture);
                            break;

                        case "leaderstarttype":
                            // If parsing throws, the start type falls back to msoArrowheadNone.
                            // Widths fall back to msoArrowheadWidthMedium and the dash to
                            // msoLineSolid.
                            try
                            {
                                LeaderLineStartType = TalmeVio.Enum.ParseEnum<ArrowheadStyle>(reader.Value);
                            }
                            catch
                            {
                                LeaderLineStartType = ArrowheadStyle.msoArrowheadNone;
                            }
                            break;

                        case "leaderstartwidth":
                            try
                            {
                                LeaderLineStartSize = TalmeVio.Enum.ParseEnum<ArrowheadSize>(reader.Value);
                            }
                            catch
                            {
                                LeaderLineStartSize = ArrowheadSize.msoArrowheadWidthMedium;
                            }
                            break;

                        case "leaderendtype":
                            try
                            {
                                LeaderLineEndType = TalmeVio.Enum.ParseEnum<ArrowheadStyle>(reader.Value);
                            }
                            catch
                            {
                                LeaderLineEndType = ArrowheadStyle.msoArrowheadNone;
                            }
                            break;

                        case "leaderendwidth":
                            try
                            {
                                LeaderLineEndSize = TalmeVio.Enum.ParseEnum<ArrowheadSize>(reader.Value);
                            }
                            catch
                            {
                                LeaderLineEndSize = ArrowheadSize.msoArrowheadWidthMedium;
                            }
                            break;

                        case "leaderlinedash":
                            try
                            {
                                LeaderLineStyle = TalmeVio.Enum.ParseEnum<DashStyle>(reader.Value);
                            }
                            catch
                            {
                                LeaderLineStyle = DashStyle.msoLineSolid;
                            }
                            break;
                    }
                }

                // For an empty element, a single Read moves past it and nothing else is read.
                if (bEmptyElement)
                {
                    reader.Read();
                    return;
                }

                // Moves from the start element to its first child.
                reader.Read();

                // Ends only on a node named "series", which is the closing tag. It relies on every
                // branch moving the reader forward.
                while (true)
                {
                    switch (reader.LocalName)
                    {
                        case "series":
                            // Consumes the closing tag, leaving the reader on the next sibling for
                            // the caller.
                            reader.Read();
                            return;

                        case "datalabel":
                            // A repeated "datalabel" replaces the earlier label.
                            DataLabel = new DataLabel();
                            DataLabel.ReadXml(reader);
                            break;



                        case "points":
                            Points.ReadXml(reader, "points", "point");
                            break;
                        default:
                            reader.Skip();
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Per-point override of one series point's pattern and data label, saved as a "point"
        /// element.
        /// </summary>
        public class Point : SerialisableObject
        {
            public int Index { get; set; }
            public string Pattern { get; set; }
            public DataLabel DataLabel { get; set; }

            public override void WriteXml(System.Xml.XmlWriter writer)
            {
                writer.WriteStartElement("point");

                writer.WriteAttributeString("idx", Index.ToString());
                writer.WriteAttributeString("pattern", Pattern);

                if (DataLabel != null)
                {
                    DataLabel.WriteXml(writer);
                }

                writer.WriteEndElement();
            }

            /// <summary>
            /// Follows the Series reading pattern. Only "idx" and "pattern" attributes and a
            /// "datalabel" child are read, and a non-numeric idx throws.
            /// </summary>
            public override void ReadXml(System.Xml.XmlReader reader)
            {
                if (reader.LocalName != "point")
                {
                    throw new Exception("Unexpected Node");
                }

                bool bEmptyElement = reader.IsEmptyElement;

                while (reader.MoveToNextAttribute())
                {
                    switch (reader.Name)
                    {
                        case "idx":
                            Index = Convert.ToInt32(reader.Value);
                            break;

                        case "pattern":
                            Pattern = reader.Value;
                            break;
                    }
                }

                if (bEmptyElement)
                {
                    reader.Read();
                    return;
                }

                reader.Read();

                while (true)
                {
                    switch (reader.LocalName)
                    {
                        case "point":
                            reader.Read();
                            return;

                        case "datalabel":
                            DataLabel = new DataLabel();
                            DataLabel.ReadXml(reader);
                            break;

                        default:
                            reader.Skip();
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Label settings saved as attributes of an empty "datalabel" element. On read, any
        /// children are skipped up to its end tag.
        /// </summary>
        public class DataLabel : SerialisableObject
        {
            public int Position { get; set; }
            public bool ShowSeriesName { get; set; }

            public override void WriteXml(System.Xml.XmlWriter writer)
            {
                writer.WriteStartElement("datalabel");

                writer.WriteAttributeString("position", Position.ToString());
                writer.WriteAttributeString("seriesname", SerialisableObject.BoolToString(ShowSeriesName));

                writer.WriteEndElement();
            }

            public override void ReadXml(System.Xml.XmlReader reader)
            {
                if (reader.LocalName != "datalabel")
                {
                    throw new Exception("Unexpected Node");
                }

                bool bEmptyElement = reader.IsEmptyElement;

                while (reader.MoveToNextAttribute())
                {
                    switch (reader.Name)
                    {
                        case "position":
                            // Int32.Parse throws on a non-integer position, and nothing here
                            // catches it.
                            Position = Int32.Parse(reader.Value);
                            break;
                        case "seriesname":
                            ShowSeriesName = IsTrue(reader.Value);
                            break;

                    }
                }

                if (bEmptyElement)
                {
                    reader.Read();
                    return;
                }

                reader.Read();

                while (true)
                {
                    switch (reader.LocalName)
                    {
                        case "datalabel":
                            reader.Read();
                            return;
                        default:
                            reader.Skip();
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Sets the defaults: Published origin, printable, visible and empty series and waterfall
        /// lists. LegendType stays Unset and DoughnutHoleSize stays 0.
        /// </summary>
        public WebChart()
        {
            Origin = Origins.Published;
            PrintObject = true;

            SeriesCollection = new List<Series>();
            Visible = true;
            WaterFallTotals = new List<int>();
        }

        public Origins Origin
        {
            get { return m_Origin; }
            set { m_Origin = value; }
        }

        public string Name { get; set; }
        public string OriginalName { get; set; }
        public string AssociatedShapeName { get; set; }

        /// <summary>
        /// Used only for the "BackgroundColor" attribute on read. Any other string goes to
        /// ColorTranslator.FromHtml, so "#FF0000" gives red.
        /// </summary>
        private Color ColorFromVbXml(string s)
        {
            //VB XML used "TRANSPARENT" rather than "Transparent"
            if (s == "TRANSPARENT")
            {
                return Color.Transparent;
            }
            else
            {
                return ColorTranslator.FromHtml(s);
            }
        }

        /// <summary>
        /// Writes every attribute before any child element, as XmlWriter cannot add attributes
        /// after content. Geometry and DoughnutHoleSize use the invariant culture, while placement
        /// and origin are written as integers.
        /// </summary>
        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("Chart");

            writer.WriteAttributeString("name", Name);
            writer.WriteAttributeString("Width", Width.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteAttributeString("Height", Height.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteAttributeString("Left", Left.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteAttributeString("Top", Top.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteAttributeString("visible", SerialisableObject.BoolToString(Visible));
            writer.WriteAttributeString("legendtype", this.LegendType.ToString());
            writer.WriteAttributeString("ischart3d", SerialisableObject.BoolToString(IsChart3D));
            writer.WriteAttributeString("DoughnutHoleSize", DoughnutHoleSize.ToString(System.Globalization.CultureInfo.InvariantCulture));


            // Written only when set, so the reader can tell "never chosen" from an explicit value.
            if(CustomChartType != null)
            {
                writer.WriteAttributeString("charttype", CustomChartType.ToString());
            }

            if(m_ShowLabelAsValue != null)
            {
                writer.WriteAttributeString("labelvalue", SerialisableObject.BoolToString(m_ShowLabelAsValue.Value));
            }

            writer.WriteAttributeString("zindex", ZIndex.ToString());
            writer.WriteAttributeString("placement", Convert.ToInt32(this.Placement).ToString());
            writer.WriteAttributeString("print", SerialisableObject.BoolToString(this.PrintObject));
            writer.WriteAttributeString("iswaterfall", SerialisableObject.BoolToString(this.IsWaterfall));
            writer.WriteAttributeString("origin", Convert.ToInt32(this.Origin).ToString());
            writer.WriteAttributeString("originalname", this.OriginalName);
            
            this.WriteAssociatedRectangle(writer);

            if (SeriesCollection != null)
            {
                SeriesCollection.WriteXml(writer, "seriescollection", false);
            }

            // Written only for waterfall charts. Totals are joined with semicolons, so [2, 5]
            // becomes "2;5".
            if (this.IsWaterfall)
            {
                writer.WriteStartElement("waterfall");
                writer.WriteAttributeString("posfill", System.Drawing.ColorTranslator.ToHtml(WaterfallPositiveColor));
                writer.WriteAttributeString("negfill", System.Drawing.ColorTranslator.ToHtml(WaterfallNegativeColor));
                writer.WriteAttributeString("totalfill", System.Drawing.ColorTranslator.ToHtml(WaterfallTotalColor));
                writer.WriteAttributeString("totals", String.Join(";", WaterFallTotals));
                writer.WriteEndElement();
            }

            // Omitted when there are no histogram settings, so a reloaded chart keeps Histogram
            // null.
            if(Histogram != null)
            {
                ((SerialisableObject)Histogram).WriteXml(writer);
            }

            writer.WriteEndElement();
        }

        /// <summary>
        /// Throws unless the reader is on "Chart". Attributes it doesn't recognise are ignored, and
        /// both "display" and "visible" set Visible.
        /// </summary>
        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "Chart")
            {
                throw new Exception("Unexpected Node");
            }

            bool bIsEmptyElement = reader.IsEmptyElement;

            while (reader.MoveToNextAttribute())
            {
                switch (reader.Name)
                {
                    case "name":
                        Name = reader.Value;
                        break;

                    case "Width":
                        Width = Convert.ToSingle(reader.Value, System.Globalization.CultureInfo.InvariantCulture);
                        break;

                    case "Height":
                        Height = Convert.ToSingle(reader.Value, System.Globalization.CultureInfo.InvariantCulture);
                        break;

                    case "Left":
                        Left = Convert.ToSingle(reader.Value, System.Globalization.CultureInfo.InvariantCulture);
                        break;

                    case "Top":
                        Top = Convert.ToSingle(reader.Value, System.Globalization.CultureInfo.InvariantCulture);
                        break;

                    case "display":
                    case "visible":
                        this.Visible = SerialisableObject.IsTrue(reader.Value);
                        break;

                    case "legendtype":
                        // Written directly to the field, with no fallback like the Series enums
                        // have.
                        m_LegendType = TalmeVio.Enum.ParseEnum<LegendTypes>(reader.Value);
                        break;

                    case "ischart3d":
                        this.IsChart3D = SerialisableObject.IsTrue(reader.Value);
                        break;

                    case "charttype":
                        this.CustomChartType = TalmeVio.Enum.ParseEnum<SeriesChartType>(reader.Value);
                        break;

                    case "labelvalue":
                        this.ShowLabelAsValue = SerialisableObject.IsTrue(reader.Value);
                        break;

                    case "zindex":
                        this.ZIndex = Convert.ToInt32(reader.Value);
                        break;

                    case "placement":
                        // Integers are cast straight to the enums, so any number is accepted,
                        // including ones that match no member.
                        this.Placement = (FloatingObjectPlacement)Convert.ToInt32(reader.Value);
                        break;

                    case "print":
                        this.PrintObject = SerialisableObject.IsTrue(reader.Value);
                        break;

                    case "origin":
                        this.m_Origin = (Origins)Convert.ToInt32(reader.Value);
                        break;

                    case "originalname":
                        this.OriginalName = reader.Value;
                        break;

                    case "BackgroundColor":
                        this.BackgroundColor = this.ColorFromVbXml(reader.Value);
                        break;

                    case "DoughnutHoleSize":
                        this.DoughnutHoleSize = float.Parse(reader.Value, System.Globalization.CultureInfo.InvariantCulture);
                        break;

                    case "iswaterfall":
                        this.IsWaterfall = SerialisableObject.IsTrue(reader.Value);
                        break;
                }
            }
            if (bIsEmptyElement)
            {
                reader.Read();
                return;
            }

            reader.Read();

            // Ends on a node named "Chart", the closing tag. Unknown children are skipped whole.
            while (true)
            {
                switch (reader.LocalName)
                {
                    case "Chart":
                        reader.Read();
                        return;

                    case "associatedrange":
                        this.ReadAssociatedRectangle(reader);
                        break;
                    case "seriescollection":
                        // Reads into the list created by the constructor, using "seriescollection"
                        // as the wrapper and "series" as the item name.
                        SeriesCollection.ReadXml(reader, "seriescollection", "series");
                        break;

                    case "waterfall":
                        this.ReadWaterfallXml(reader);
                        break;

                    case "histogramsettings":
                        // A new HistogramSettings instance is created before reading, replacing
                        // any earlier one.
                        this.Histogram = new HistogramSettings();
                        ((SerialisableObject)this.Histogram).ReadXml(reader);
                        break;

                    default:
                        reader.Skip();
                        break;
                }
            }
        }
        /// <summary>
        /// Reads the "waterfall" child, whose settings are all attributes.
        /// </summary>
        private void ReadWaterfallXml(System.Xml.XmlReader reader)
        {
            if (reader.LocalName != "waterfall")
            {
                throw new Exception("Unexpected Node");
            }

            // Clears earlier values first, so attributes missing from the element leave
            // Color.Empty and an empty totals list, not stale data.
            WaterfallNegativeColor = Color.Empty;
            WaterfallPositiveColor = Color.Empty;
            WaterfallTotalColor = Color.Empty;
            WaterFallTotals.Clear();

            bool bEmptyElement = reader.IsEmptyElement;

            while (reader.MoveToNextAttribute())
            {
                switch (reader.Name)
                {
                    case "posfill":
                        this.WaterfallPositiveColor = System.Drawing.ColorTranslator.FromHtml(reader.Value);
                        break;

                    case "negfill":
                        this.WaterfallNegativeColor = System.Drawing.ColorTranslator.FromHtml(reader.Value);
                        break;

                    case "totalfill":
                        this.WaterfallTotalColor = System.Drawing.ColorTranslator.FromHtml(reader.Value);
                        break;

                    case "totals":
                        // Empty pieces are skipped, so "2;5;" gives [2, 5]. A non-numeric piece
                        // throws from Int32.Parse.
                        var waterFallTotals = reader.Value.Split(new[] { ';' });
                        for (int i = 0; i < waterFallTotals.Length; i++)
                        {
                            var el = waterFallTotals[i];
                            if (!string.IsNullOrEmpty(el))
                            {
                                WaterFallTotals.Add(Int32.Parse(el));
                            }
                        }
                        break;
                }
            }

            if (bEmptyElement)
            {
                reader.Read();
                return;
            }

            reader.Read();

            // Moves node by node with Read until it reaches a node named "waterfall", its end tag,
            // which it then consumes.
            while (true)
            {
                switch (reader.LocalName)
                {
                    case "waterfall":
                        reader.Read();
                        return;
                    default:
                        reader.Read();
                        break;
                }
            }
        }

        #region Series

        /// <summary>
        /// Created in the constructor and settable only here, so callers fill it but cannot replace
        /// it.
        /// </summary>
        public List<Series> SeriesCollection { get; private set; }

        #endregion

        /// <summary>
        /// Flag to set the chart to a 3D chart as supported by Excel.
        /// Default is false
        /// </summary>
        public bool IsChart3D { get; set; }

        public float DoughnutHoleSize { get; set; }

        public Color BackgroundColor { get; set; }

        #region IFloatingObject Members

        public int ZIndex { get; set; }

        public bool Hidden { get; set; }

        /// <summary>
        /// Only Hidden is stored, and Visible is its negation. Visible = true sets Hidden to false.
        /// </summary>
        public bool Visible
        {
            get { return !this.Hidden; }
            set { this.Hidden = !value; }
        }

        public RectangleF BoundingRectangle { get; set; }

        #endregion

        #region IShapeCommon Members

        public float Left { get; set; }

        public float Top { get; set; }

        public float Width { get; set; }

        public float Height { get; set; }

        public FloatingObjectPlacement Placement { get; set; }

        public bool PrintObject { get; set; }

        public System.Drawing.Rectangle AssociatedRectangle { get; set; }

        public string AlternativeText { get; set; }

        /// <summary>
        /// The range lookups and Delete below throw NotSupportedException for this chart. Position
        /// is carried by Left, Top, Width and Height.
        /// </summary>
        public TalmeVio.Model.Range TopLeftCell
        {
            get { throw new NotSupportedException(); }
        }

        public TalmeVio.Model.Range BottomRightCell
        {
            get { throw new NotSupportedException(); }
        }

        public TalmeVio.Model.Range AssociatedRange
        {
            get { throw new NotSupportedException(); }
        }

        public void Delete()
        {
            throw new NotSupportedException();
        }

        #endregion

        /// <summary>
        /// Always reports Chart.
        /// </summary>
        public TalmeVio.Model.Shapes.Types Type
        {
            get
            {
                return TalmeVio.Model.Shapes.Types.Chart;
            }
        }

        #region Waterfall
        public bool IsWaterfall { get; set; }

        public Color WaterfallPositiveColor { get; set; }
        public Color WaterfallNegativeColor { get; set; }
        public Color WaterfallTotalColor { get; set; }

        public List<int> WaterFallTotals { get; set; }

        #endregion

        #region Histogram
        /// <summary>
        /// The settings defined for the histogram
        /// </summary>
        public HistogramSettings Histogram { get; set; }

        /// <summary>
        /// The original values before processing by a histogram
        /// </summary>
        public string HistogramOriginalValues { get; set; }

        /// <summary>
        /// The original X values before processing by a histogram
        /// </summary>
        public string HistogramOriginalXValues { get; set; }
        #endregion

        /// <summary>
        /// Held in memory only. WriteXml and ReadXml neither write nor read it.
        /// </summary>
        public RepeaterInformation RepeaterInfo { get; set; }

        /// <summary>
        /// This class is used to hold details about the RowColumnRepeater that owns this chart (if any)
        /// </summary>
        public class RepeaterInformation
        {
            /// <summary>
            /// The Guid of the ListObject linked with the Repeater
            /// </summary>
            public Guid Guid { get; set; }
            /// <summary>
            /// The Offset of the chart from the Repeaters TopLeftCell
            /// </summary>
            public System.Drawing.Point Offset { get; set; }
            /// <summary>
            /// The index of this chart within the Repeater object
            /// </summary>
            public int ChartIndex { get; set; }
        }
    }

    /// <summary>
    /// The charts of a web sheet, saved as one "charts" element.
    /// </summary>
    public class WebChartCollection : SerialisableObjectCollection<WebChart>
    {
        /// <summary>
        /// Stores the culture once. The Culture property has no setter.
        /// </summary>
        public WebChartCollection(System.Globalization.CultureInfo culture)
            : base("charts")
        {
            Culture = culture;
        }

        /// <summary>
        /// Culture of the workbook the charts belong to.
        /// </summary>
        public System.Globalization.CultureInfo Culture { get; }

        /// <summary>
        /// The chart of that name; null when there is none.
        /// </summary>
        public WebChart this[string name] => System.Linq.Enumerable.FirstOrDefault(this, c => c.Name == name);
    }
}
