using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Xml;
using TalmeVio.Model.Shapes;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model
{
    /// <summary>
    /// A window floating over the sheet that shows a range of cells, or a floating object (chart,
    /// shape group, small multiple…) named by its ID and sheet.
    /// </summary>
    public class Viewport : SerialisableObject, IFloatingObject, IRangeDrivenObject, IGuidObject
    {
        /// <summary>
        /// How the viewport shows its content.
        /// </summary>
        public enum Types
        {
            Range = 0,
            Scrollable,
            Stretched,
            AspectLocked,
            Legacy,
            FloatingObject,
            Floating,
            Cameo,
            Camera,
            Table,
            Chart,
            Headers,
            ConditionalFilterSelector,
            CurrentFilterSelector,
            Report,
            Query,
            Diagnostics,
            Column,
            Row,
            Matrix,
            Body,
            ViewportGrid,
            ScrollableValues,
            WebOnly,
            Dynamic,
            Linked
        }

        /// <summary>
        /// The workbook the spreadsheet objects were attached from; null until AttachSpreadsheetObjects.
        /// </summary>
        protected Workbook _workbook;

        public Viewport()
        {
            Guid = Guid.NewGuid();
            Placement = FloatingObjectPlacement.MoveAndSize;
        }

        #region Properties

        public Guid Guid { get; set; }
        public string Name { get; set; }
        public Types Type { get; set; }

        /// <summary>
        /// The cells shown; unused for floating-object viewports.
        /// </summary>
        public Range Range { get; set; }

        /// <summary>
        /// The address of Range when the range could not be made while loading; the workbook makes
        /// it once all sheets are loaded.
        /// </summary>
        public string RangeAddress { get; set; }

        public Color BackColor { get; set; }
        public Color BorderColor { get; set; }
        public int BorderWidth { get; set; }
        /// <summary>The line of the border drawn with BorderColor and BorderWidth; None draws none.</summary>
        public Borders.BorderStyles BorderStyle { get; set; } = Borders.BorderStyles.Solid;
        public CellFormat.HorizontalAlignments HorizontalAlignment { get; set; }
        public CellFormat.VerticalAlignments VerticalAlignment { get; set; }

        /// <summary>
        /// The name (or GUID) of the floating object shown when Type is FloatingObject.
        /// </summary>
        public virtual string FloatingObjectID { get; set; }
        public virtual string FloatingObjectSheetName { get; set; }
        public FloatingObjectTypes FloatingObjectType { get; set; }

        /// <summary>
        /// True when there is something to show: a valid range, or a floating object.
        /// </summary>
        public bool IsValid => Type == Types.FloatingObject ? !string.IsNullOrEmpty(FloatingObjectID) : Range?.IsValid == true;

        /// <summary>
        /// True when the viewport shows a range of cells rather than a floating object.
        /// </summary>
        public bool IsBasedOnRange => Type != Types.FloatingObject;

        public float Left { get; set; }
        public float Top { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }
        public FloatingObjectPlacement Placement { get; set; }
        public bool PrintObject { get; set; }
        public Rectangle AssociatedRectangle { get; set; }
        public bool Hidden { get; set; }
        public string AssociatedShapeName { get; set; }

        #endregion

        #region Functions

        /// <summary>
        /// Copies by round-tripping through Xml, so only what is serialised is copied.
        /// </summary>
        public virtual void CopyFrom(Viewport src, Workbook book)
        {
            using (new UnknownElementReader(book.ReadCustomXml))
            {
                Xml = src.Xml;
            }
        }

        /// <summary>
        /// Copies the live spreadsheet references that are not serialised; the model keeps none.
        /// </summary>
        public virtual void CopySpreadsheetProperies(Viewport src)
        {
            _workbook = src._workbook;
        }

        /// <summary>
        /// Ties the viewport to the workbook whose sheets and objects it shows.
        /// </summary>
        public virtual void AttachSpreadsheetObjects(Workbook book)
        {
            _workbook = book;
        }

        /// <summary>
        /// A range viewport is driven by its range when valid; otherwise nothing drives it.
        /// </summary>
        public virtual List<Range> GetDrivingRanges()
        {
            var res = new List<Range>();
            if (Type != Types.FloatingObject && Range?.IsValid == true)
                res.Add(Range);
            return res;
        }

        public bool RefreshOnDrivingCellChange => true;

        /// <summary>
        /// Adds the ranges named by each series formula (=SERIES(name,categories,values,order)) of the
        /// chart, evaluated on the sheet; arguments that are no range are skipped.
        /// </summary>
        protected void AddRanges(Worksheet ws, IChart chart, SpreadsheetCommon spreadsheetCommon, List<Range> res)
        {
            foreach (var series in chart.SeriesCollection)
            {
                var args = spreadsheetCommon.ParseFormulaArguments(series.Formula ?? "", "SERIES");
                if (args == null)
                    continue;
                foreach (var arg in args.Take(3).Where(a => !string.IsNullOrWhiteSpace(a)))
                {
                    Range r = null;
                    try { r = ws.EvaluateRange(arg); } catch { }
                    if (r != null && r.IsValid)
                        res.Add(r);
                }
            }
        }

        #endregion

        #region Serialisation

        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "viewport")
                throw new Exception("Unexpected Node");

            var empty = reader.IsEmptyElement;
            while (reader.MoveToNextAttribute())
            {
                switch (reader.Name)
                {
                    case "guid": Guid = new Guid(reader.Value); break;
                    case "name": Name = reader.Value; break;
                    case "type": Type = (Types)System.Enum.Parse(typeof(Types), reader.Value); break;
                    case "bordercolor": BorderColor = ColorTranslator.FromHtml(reader.Value); break;
                    case "borderwidth": BorderWidth = int.Parse(reader.Value, CultureInfo.InvariantCulture); break;
                    case "borderstyle": BorderStyle = (Borders.BorderStyles)System.Enum.Parse(typeof(Borders.BorderStyles), reader.Value); break;
                    case "backcolor": BackColor = ColorTranslator.FromHtml(reader.Value); break;
                }
            }

            if (empty)
            {
                reader.Read();
                return;
            }

            reader.Read();
            while (true)
            {
                switch (reader.LocalName)
                {
                    case "viewport":
                        reader.Read();
                        return;
                    case "left": Left = reader.ReadElementContentAsFloat(); break;
                    case "top": Top = reader.ReadElementContentAsFloat(); break;
                    case "width": Width = reader.ReadElementContentAsFloat(); break;
                    case "height": Height = reader.ReadElementContentAsFloat(); break;
                    case "placement": Placement = (FloatingObjectPlacement)reader.ReadElementContentAsInt(); break;
                    case "print": PrintObject = IsTrue(reader.ReadElementContentAsString()); break;
                    case "hidden": Hidden = IsTrue(reader.ReadElementContentAsString()); break;
                    case "halign": HorizontalAlignment = (CellFormat.HorizontalAlignments)reader.ReadElementContentAsInt(); break;
                    case "valign": VerticalAlignment = (CellFormat.VerticalAlignments)reader.ReadElementContentAsInt(); break;
                    case "associatedrange": this.ReadAssociatedRectangle(reader); break;
                    case "viewrange": Range = Workbook.ReadRangeElementWithName(reader, "viewrange", ReadUnknownElement); break;
                    case "floatingobjectid": FloatingObjectID = reader.ReadElementContentAsString(); break;
                    case "floatingobjectsheet": FloatingObjectSheetName = reader.ReadElementContentAsString(); break;
                    case "floatingobjecttype": FloatingObjectType = (FloatingObjectTypes)reader.ReadElementContentAsInt(); break;
                    default:
                        // Subclasses get unknown elements first; otherwise they are skipped.
                        if (!ReadElement(reader))
                            reader.Skip();
                        break;
                }
            }
        }

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("viewport");
            writer.WriteAttributeString("guid", Guid.ToString());
            writer.WriteAttributeString("name", Name);
            writer.WriteAttributeString("type", Type.ToString());
            writer.WriteAttributeString("bordercolor", ColorTranslator.ToHtml(BorderColor));
            writer.WriteAttributeString("borderwidth", BorderWidth.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("borderstyle", BorderStyle.ToString());
            writer.WriteAttributeString("backcolor", ColorTranslator.ToHtml(BackColor));

            writer.WriteElementString("left", Left.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("top", Top.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("width", Width.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("height", Height.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("placement", Convert.ToInt32(Placement).ToString());
            writer.WriteElementString("print", BoolToString(PrintObject));
            writer.WriteElementString("hidden", BoolToString(Hidden));
            writer.WriteElementString("halign", Convert.ToInt32(HorizontalAlignment).ToString());
            writer.WriteElementString("valign", Convert.ToInt32(VerticalAlignment).ToString());
            this.WriteAssociatedRectangle(writer);

            if (Range != null && Range.IsValid)
                Workbook.WriteRangeElementWithName(writer, Range, "viewrange");

            if (FloatingObjectID != null)
                writer.WriteElementString("floatingobjectid", FloatingObjectID);
            if (FloatingObjectSheetName != null)
                writer.WriteElementString("floatingobjectsheet", FloatingObjectSheetName);
            writer.WriteElementString("floatingobjecttype", Convert.ToInt32(FloatingObjectType).ToString());

            WriteElements(writer);
            writer.WriteEndElement();
        }

        protected virtual void WriteElements(XmlWriter writer) { }

        protected virtual bool ReadElement(XmlReader reader)
        {
            return false;
        }

        #endregion
    }
}
