/*
 * Holds a floating, printable box on a worksheet that pages through a set of viewports with
 * overlays drawn over it, and saves and loads it as a pagedviewport XML element. Position, size,
 * border and flags are plain properties. The active viewport is stored only as a Guid and looked
 * up in Viewports when requested. Overlays that show a valid image range supply the ranges that
 * drive a refresh. Subclasses can change the viewport collection type and add their own child
 * elements through NewViewportCollection, WriteElements and ReadElement, which the constructor and
 * the read and write methods call.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Xml;
using TalmeVio.Collections;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model
{
    public class PagedViewport : SerialisableObject, IFloatingObject, IRangeDrivenObject, IGuidObject
    {
        /// <summary>
        /// Each new object gets its own Guid, which ReadXml replaces with the stored one when
        /// loading.
        /// </summary>
        public PagedViewport()
        {
            Guid = System.Guid.NewGuid();
            Placement = FloatingObjectPlacement.MoveAndSize;
            PrintObject = true;

            // default XY scale to same as device
            XScale = 1.0f;
            YScale = 1.0f;

            // Made through the virtual factory so a subclass's collection type is in place from
            // the start; ReadXml calls the factory again when it meets a viewports element.
            Viewports = NewViewportCollection();
            Overlays = new PagedViewportOverlayCollection();

        }

        #region SubClasses


        /// <summary>
        /// Overridable factory for the viewport collection, called by the constructor and by
        /// ReadXml.
        /// </summary>
        protected virtual ViewportCollection NewViewportCollection()
        {
            return new ViewportCollection();
        }
        #endregion

        #region Properties

        public string Name { get; set; }

        /// <summary>
        /// Used to keep track of shape container
        /// </summary>
        public System.Guid Guid { get; set; }

        public Color BorderColor { get; set; }

        public int BorderWidth { get; set; }

        public float Left { get; set; }

        public float Top { get; set; }

        public float Width { get; set; }

        public float Height { get; set; }
        public bool Hidden { get; set; }

        /// <summary>
        /// For images - multipurpose - if PageMode is Suppress - will only be rendered if using an image report (also only driven by image reports)
        /// If not suppress - non rountrip catpions will be rendered with associated shape
        /// </summary>
        public string AssociatedShapeName { get; set; }

        public float XScale { get; set; }
        public float YScale { get; set; }
        /// <summary>
        /// Loaded from the associatedrange element through ReadAssociatedRectangle and saved
        /// through WriteAssociatedRectangle.
        /// </summary>
        public Rectangle AssociatedRectangle { get; set; }
        /// <summary>
        /// For sizing and positioning objects on the worksheet
        /// </summary>
        public FloatingObjectPlacement Placement { get; set; }
        public bool PrintObject { get; set; }
        public bool CanGrow { get; set; }
        public Color BackColor { get; set; }

        /// <summary>
        /// Paging viewports
        /// </summary>
        public ViewportCollection Viewports { get; private set; }

        public PagedViewportOverlayCollection Overlays { get; private set; }
        /// <summary>
        /// Only overlays that are images, show an image range, and whose range reports IsValid
        /// contribute; a null ImageRange is dropped by the == true test. The list is rebuilt on
        /// each call.
        /// </summary>
        public List<Range> GetDrivingRanges()
        {
            return this.Overlays
                .Where(o => o.IsImage && o.IsImageRange && o.ImageRange?.IsValid == true)
                .Select(o => o.ImageRange).ToList();
        }
        /// <summary>
        /// Constant, so a change in any driving cell always asks for a refresh.
        /// </summary>
        public bool RefreshOnDrivingCellChange => true;

        public Viewport ActiveViewport
        {
            // Yields null when no viewport in Viewports has the stored Guid, for example when the
            // loaded activeviewportguid matches none of the loaded viewports.
            get { return Viewports.FirstOrDefault(vp => vp.Guid == ActiveViewportGuid); }
            // Stores only the Guid, so the getter returns whichever viewport carries that Guid at
            // the time it is read.
            set { ActiveViewportGuid = value.Guid; }
        }

        /// <summary>
        /// Saved as a Guid string; on load, Guid.Parse throws if the text is not a valid Guid.
        /// </summary>
        public System.Guid ActiveViewportGuid { get; set; }

        public int BorderRadius { get; set; }

        /// <summary>
        /// Range of the output overlay if drawn
        /// </summary>
        public Range OutputOverlayRange { get; set; }

        #endregion

        #region Public Methods

        /// <summary>
        /// Copies the whole object by assigning the source's Xml to this one. The
        /// UnknownElementReader is created with the workbook's ReadCustomXml and disposed when the
        /// assignment ends.
        /// </summary>
        public virtual void CopyFrom(PagedViewport src, Workbook book)
        {
            using (new UnknownElementReader(book.ReadCustomXml))
            {
                Xml = src.Xml;
            }
        }

        #endregion

        #region Serialisation

        public override void ReadXml(XmlReader reader)
        {
            string elName = reader.LocalName;
            if (elName != "pagedviewport")
                throw new System.Exception("Unexpected Node");

            // Captured before moving to the attributes, because IsEmptyElement describes only the
            // element node and not an attribute.
            var empty = reader.IsEmptyElement;

            while (reader.MoveToNextAttribute())
            {
                switch (reader.Name)
                {
                    case "guid":
                        // Uses the Guid string constructor, which throws on malformed text;
                        // attributes not listed here are ignored.
                        Guid = new System.Guid((reader.Value));
                        break;
                    case "name":
                        Name = reader.Value;
                        break;
                    case "bordercolor":
                        // Colours use the HTML form that WriteXml produces with
                        // ColorTranslator.ToHtml.
                        BorderColor = ColorTranslator.FromHtml(reader.Value);
                        break;
                    case "backcolor":
                        BackColor = ColorTranslator.FromHtml(reader.Value);
                        break;
                    case "borderwidth":
                        BorderWidth = int.Parse(reader.Value, CultureInfo.InvariantCulture);
                        break;
                    case "borderradius":
                        BorderRadius = int.Parse(reader.Value, CultureInfo.InvariantCulture);
                        break;
                }
            }

            if (empty)
            {
                // A self-closing element carries attributes only, so child-element properties keep
                // their constructor defaults.
                reader.Read();
                return;
            }

            // Leaves the attributes and moves to the first child node; the loop then runs until it
            // meets the closing pagedviewport tag.
            reader.Read(); // read into the shape element

            while (true)
            {
                switch (reader.LocalName)
                {
                    // This is the end tag. Each viewport gets this box's final Width and Height,
                    // which is only possible once all children are read, and then the reader moves
                    // past the end tag.
                    case "pagedviewport":
                        // position the viewports in the same position as the parent viewport otherwise they snap to the Top, Left position
                        foreach (var vp in Viewports)
                        {
                            vp.Width = Width;
                            vp.Height = Height;
                        }

                        reader.Read();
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
                        // Stored as the enum's integer value, matching the Convert.ToInt32 form
                        // that WriteXml writes.
                        Placement = (FloatingObjectPlacement)reader.ReadElementContentAsInt();
                        break;
                    case "print":
                        PrintObject = IsTrue(reader.ReadElementContentAsString());
                        break;
                    case "hidden":
                        Hidden = IsTrue(reader.ReadElementContentAsString());
                        break;
                    case "cangrow":
                        CanGrow = IsTrue(reader.ReadElementContentAsString());
                        break;
                    case "associatedrange":
                        this.ReadAssociatedRectangle(reader);
                        break;
                    case "viewports":
                        // A fresh collection replaces the one made by the constructor, so
                        // viewports from before the load are dropped.
                        Viewports = NewViewportCollection();
                        Viewports.ReadXml(reader);
                        break;
                    case "overlays":
                        Overlays = new PagedViewportOverlayCollection();
                        Overlays.ReadXml(reader);
                        break;
                    case "activeviewportguid":
                        ActiveViewportGuid = System.Guid.Parse(reader.ReadElementContentAsString());
                        break;

                    case "outputoverlayrange":
                        // Steps into the wrapper, reads the inner range element, then steps past
                        // the wrapper's end tag; an element that is not a Range leaves
                        // OutputOverlayRange null.
                        reader.Read();
                        OutputOverlayRange = ReadUnknownElement(reader) as Range;
                        reader.Read();
                        break;

                    default:
                        // Subclasses get first claim on unrecognised elements; anything they
                        // decline is skipped with its whole subtree, so unknown content is dropped
                        // and the load continues.
                        if (!ReadElement(reader))
                        {
                            reader.Skip();
                        }
                        break;
                }
            }

        }

        /// <summary>
        /// Writes attributes first, then scalar elements, the associated rectangle, any subclass
        /// elements and the collections; ReadXml accepts the child elements in any order.
        /// </summary>
        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("pagedviewport");
            writer.WriteAttributeString("guid", Guid.ToString());
            writer.WriteAttributeString("name", Name);
            writer.WriteAttributeString("bordercolor", ColorTranslator.ToHtml(BorderColor));
            writer.WriteAttributeString("backcolor", ColorTranslator.ToHtml(BackColor));
            writer.WriteAttributeString("borderwidth", BorderWidth.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("borderradius", BorderRadius.ToString(CultureInfo.InvariantCulture));

            writer.WriteElementString("left", Left.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("top", Top.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("width", Width.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("height", Height.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("placement", System.Convert.ToInt32(Placement).ToString());
            writer.WriteElementString("print", BoolToString(PrintObject));

            writer.WriteElementString("hidden", BoolToString(Hidden));

            writer.WriteElementString("cangrow", BoolToString(CanGrow));

            writer.WriteElementString("activeviewportguid", ActiveViewportGuid.ToString());

            this.WriteAssociatedRectangle(writer);

            // Subclass hook; what it writes must be consumed by the matching ReadElement override,
            // or it is skipped on load.
            WriteElements(writer);

            if (Viewports != null)
                Viewports.WriteXml(writer);

            if (Overlays != null)
                Overlays.WriteXml(writer);

            // Omitted when null, so on load the property stays null.
            if (OutputOverlayRange != null)
            {
                writer.WriteStartElement("outputoverlayrange");
                Workbook.WriteRangeElement(writer, OutputOverlayRange, false);
                writer.WriteEndElement();
            }

            writer.WriteEndElement();

        }

        /// <summary>
        /// Empty by default; meant to be overridden together with ReadElement.
        /// </summary>
        protected virtual void WriteElements(XmlWriter writer) { }

        /// <summary>
        /// Return true only after consuming the element at the reader's position; returning false
        /// makes ReadXml skip it.
        /// </summary>
        protected virtual bool ReadElement(XmlReader reader)
        {
            return false;
        }

        #endregion
    }
}
