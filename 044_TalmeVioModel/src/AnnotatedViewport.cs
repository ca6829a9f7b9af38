/*
 * Holds a floating object that embeds a PowerPoint-format presentation, with its border and
 * background styling, its placement on the sheet and three worksheet ranges, and round-trips all
 * of it through an annotatedviewport XML element. Reading keeps the presentation as raw PPTX
 * bytes, and they are only parsed into a PresentationDocument when Document is first accessed.
 * Writing goes through Document, so a viewport with no stored bytes gets an empty presentation
 * saved into its XML. Subclasses extend the format through the WriteElements and ReadElement
 * hooks, which run after the base content.
 */
using GemBox.Presentation;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Xml;
using TalmeVio.Xml.Serialization;
using Rectangle = System.Drawing.Rectangle;

namespace TalmeVio.Model
{
    public class AnnotatedViewport : SerialisableObject, IFloatingObject, IRangeDrivenObject, IGuidObject
    {
        /// <summary>
        /// Raw PPTX bytes from the last document element read; parsed lazily by Document and
        /// cleared at the start of every ReadXml.
        /// </summary>
        private byte[] _documentData;
        /// <summary>
        /// Cached parsed presentation; null means the next Document access rebuilds it from
        /// _documentData or creates an empty one.
        /// </summary>
        private PresentationDocument _document;

        /// <summary>
        /// New instances get a fresh Guid, are visible and printed, and move and size with cells;
        /// ReadXml overwrites these only when the matching attribute or element is present.
        /// </summary>
        public AnnotatedViewport()
        {
            Guid = Guid.NewGuid();
            Placement = FloatingObjectPlacement.MoveAndSize;
            PrintObject = true;
            Visible = true;
            InvalidRanges = new List<VisualDrawing>();
        }

        public Guid Guid { get; set; }

        public string Name { get; set; }

        public System.Drawing.Color BorderColor { get; set; }

        public int BorderWidth { get; set; }

        public System.Drawing.Color BackColor { get; set; }

        public Range Range { get; set; }

        public Range SecondRange { get; set; }

        public Range DriverRange { get; set; }

        public string AssociatedShapeName { get; set; }

        /// <summary>
        /// Never returns null: with no stored bytes it creates an empty presentation and caches it,
        /// so later reads and WriteXml use that same instance.
        /// </summary>
        public PresentationDocument Document
        {
            get
            {
                if (_document == null)
                {
                    if (_documentData != null)
                    {
                        using (var ms = new MemoryStream(_documentData))
                        {
                            // Loading is fixed to PPTX, the same format WriteXml saves with.
                            _document = PresentationDocument.Load(ms, LoadOptions.Pptx);
                        }
                    }
                    else
                    {
                        _document = new PresentationDocument();
                    }
                }
                return _document;
            }
        }

        public bool Visible { get; set; }

        /// <summary>
        /// Null when the XML has no manualslideindex element, and written back only when set.
        /// </summary>
        public int? ManualSlideIndex { get; set; }

        #region IFloatingObject Implementation

        public float Left { get; set; }

        public float Top { get; set; }

        public float Width { get; set; }

        public float Height { get; set; }

        public FloatingObjectPlacement Placement { get; set; }

        public bool PrintObject { get; set; }

        public Rectangle AssociatedRectangle { get; set; }

        #endregion

        #region IRangeDrivenObject Implementation
        /// <summary>
        /// Only DriverRange counts, and only when set and valid; Range and SecondRange never drive
        /// a refresh, and an empty list means no cell drives it.
        /// </summary>
        public virtual List<Range> GetDrivingRanges()
        {
            List<Range> rangesList = new List<Range>();

            if (DriverRange?.IsValid == true)
            {
                rangesList.Add(DriverRange);
            }

            return rangesList;
        }

        public bool RefreshOnDrivingCellChange => true;

        /// <summary>
        /// Stored only through Visible, so setting Hidden to true sets Visible to false.
        /// </summary>
        public bool Hidden
        {
            get { return !Visible; }
            set { Visible = !value; }
        }

        #endregion

        /// <summary>
        /// Not part of WriteXml or ReadXml, so it is not kept across a save and load.
        /// </summary>
        public int ActiveSlide { get; set; }

        /// <summary>
        /// Copies by assigning the source's Xml to this object's Xml while an UnknownElementReader
        /// scope built from book.ReadCustomXml is open; the using block disposes it right after.
        /// </summary>
        public virtual void CopyFrom(Viewport src, Workbook book)
        {
            using (new UnknownElementReader(book.ReadCustomXml))
            {
                Xml = src.Xml;
            }
        }

        /// <summary>
        /// Expects the reader on the start element; attributes carry identity and styling, and
        /// child elements carry geometry, ranges and the document in any order. Returns with the
        /// reader past the end tag.
        /// </summary>
        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "annotatedviewport")
            {
                throw new Exception("Unexpected Node");
            }

            // Reset first so a reused instance does not keep ranges, a slide index or a document
            // from earlier XML when those elements are absent.
            ManualSlideIndex = null;
            Range = null;
            SecondRange = null;
            DriverRange = null;
            _documentData = null;
            _document = null;

            // Captured before moving through attributes, since the flag belongs to the element
            // node and not to an attribute.
            var empty = reader.IsEmptyElement;

            // Unknown attributes are ignored.
            while (reader.MoveToNextAttribute())
            {
                switch (reader.Name)
                {
                    case "guid":
                        Guid = new Guid(reader.Value);
                        break;

                    case "name":
                        Name = reader.Value;
                        break;

                    case "bordercolor":
                        BorderColor = ColorTranslator.FromHtml(reader.Value);
                        break;

                    case "borderwidth":
                        BorderWidth = int.Parse(reader.Value, CultureInfo.InvariantCulture);
                        break;

                    case "backcolor":
                        BackColor = ColorTranslator.FromHtml(reader.Value);
                        break;

                    case "visible":
                        Visible = IsTrue(reader.Value);
                        break;
                }
            }

            // A self-closing element has no children, so geometry and placement keep their current
            // values.
            if (empty)
            {
                reader.Read();
                return;
            }

            reader.Read();

            // -1 marks a row or column not seen; the rectangle is built only when both appear,
            // e.g. column 2 and row 4 give a 1x1 rectangle at (2, 4).
            var associatedColumn = -1;
            var associatedRow = -1;

            // Ends only at the closing annotatedviewport tag, so every case must advance the
            // reader.
            while (true)
            {

                switch (reader.LocalName)
                {
                    case "annotatedviewport":
                        reader.Read();

                        // Assigned after the loop, so it replaces any AssociatedRectangle value
                        // set earlier by the associatedrange case.
                        if (associatedColumn != -1 && associatedRow != -1)
                        {
                            AssociatedRectangle = new Rectangle(associatedColumn, associatedRow, 1, 1);
                        }

                        return;

                    case "left":
                        Left = reader.ReadElementContentAsFloat();
                        break;

                    case "top":
                        Top = reader.ReadElementContentAsFloat();
                        break;

                    case "width":
                        Width = reader.ReadElementContentAsFloat();
                        break;

                    case "height":
                        Height = reader.ReadElementContentAsFloat();
                        break;

                    case "placement":
                        Placement = (FloatingObjectPlacement)reader.ReadElementContentAsInt();
                        break;

                    case "print":
                        PrintObject = IsTrue(reader.ReadElementContentAsString());
                        break;

                    case "associatedrange":
                        this.ReadAssociatedRectangle(reader);
                        break;

                    case "manualslideindex":
                        ManualSlideIndex = reader.ReadElementContentAsInt();
                        break;

                    case "row":
                        associatedRow = reader.ReadElementContentAsInt();
                        break;

                    case "column":
                        associatedColumn = reader.ReadElementContentAsInt();
                        break;

                    case "driverrange":
                        // Range elements go through the workbook helper, which gets
                        // ReadUnknownElement to read their nested content.
                        DriverRange = Workbook.ReadRangeElementWithName(reader, "driverrange", ReadUnknownElement);
                        break;

                    case "viewrange":
                        Range = Workbook.ReadRangeElementWithName(reader, "viewrange", ReadUnknownElement);
                        break;

                    case "secondviewrange":
                        SecondRange = Workbook.ReadRangeElementWithName(reader, "secondviewrange", ReadUnknownElement);
                        break;

                    case "document":
                        // Drops any cached document so the next Document access parses these
                        // bytes.
                        _documentData = Convert.FromBase64String(reader.ReadElementContentAsString());
                        _document = null;
                        break;

                    default:
                        // The subclass hook sees unknown elements first; if it returns false, Skip
                        // moves past the whole element including its children.
                        if (!ReadElement(reader))
                        {
                            reader.Skip();
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Drawings reported through InvalidateRange, held without duplicates; not serialised.
        /// </summary>
        public List<VisualDrawing> InvalidRanges { get; private set; }

        public void InvalidateRange(VisualDrawing shp)
        {
            // Duplicates are found with List.Contains, so a drawing already present, by Equals, is
            // not added again.
            if (!InvalidRanges.Contains(shp))
                InvalidRanges.Add(shp);
        }

        /// <summary>
        /// Writes the attributes first, then geometry, optional slide index and ranges, the
        /// document, the associated rectangle and finally subclass elements.
        /// </summary>
        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("annotatedviewport");
            writer.WriteAttributeString("guid", Guid.ToString());
            writer.WriteAttributeString("name", Name);
            writer.WriteAttributeString("bordercolor", ColorTranslator.ToHtml(BorderColor));
            // Invariant culture keeps the number readable by ReadXml on any machine locale, e.g.
            // 1.5 rather than 1,5 for the float elements.
            writer.WriteAttributeString("borderwidth", BorderWidth.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("backcolor", ColorTranslator.ToHtml(BackColor));
            writer.WriteAttributeString("visible", BoolToString(Visible));

            writer.WriteElementString("left", Left.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("top", Top.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("width", Width.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("height", Height.ToString(CultureInfo.InvariantCulture));
            // Written as the enum's integer value, which ReadXml casts back.
            writer.WriteElementString("placement", Convert.ToInt32(Placement).ToString());
            writer.WriteElementString("print", BoolToString(PrintObject));

            if (ManualSlideIndex != null)
            {
                writer.WriteElementString("manualslideindex", ManualSlideIndex.Value.ToString(CultureInfo.InvariantCulture));
            }

            // Missing or invalid ranges are left out, and ReadXml then leaves them null.
            if (Range != null && Range.IsValid)
            {
                Workbook.WriteRangeElementWithName(writer, Range, "viewrange");
            }

            if (SecondRange != null && SecondRange.IsValid)
            {
                Workbook.WriteRangeElementWithName(writer, SecondRange, "secondviewrange");
            }

            if (DriverRange != null && DriverRange.IsValid)
            {
                Workbook.WriteRangeElementWithName(writer, DriverRange, "driverrange");
            }

            // Reading Document here creates and caches an empty presentation if none was loaded,
            // so the output always has a document element.
            if (Document != null)
            {
                using (var ms = new MemoryStream())
                {
                    Document.Save(ms, SaveOptions.Pptx);
                    writer.WriteElementString("document", Convert.ToBase64String(ms.ToArray()));
                }
            }

            this.WriteAssociatedRectangle(writer);

            WriteElements(writer);

            writer.WriteEndElement(); // annotatedviewport
        }

        /// <summary>
        /// Called after all base content and before the closing tag.
        /// </summary>
        protected virtual void WriteElements(XmlWriter writer)
        {
            // Place to override to write more data
        }

        /// <summary>
        /// Returning true means the element was consumed; returning false makes ReadXml skip it.
        /// </summary>
        protected virtual bool ReadElement(XmlReader reader)
        {
            // Place to override to read more data
            // Must always call reader.Read or reader.skip
            return false;
        }

    }
}
