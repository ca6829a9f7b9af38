/*
 * Stores a floating panel of dimension slicers, with its position, size, placement, alignment,
 * colours, border and orientation, plus the slicer collection it owns, and reads and writes it as
 * a dimensionslicerlist XML element. The collection class creates one default list per element
 * while reading and finds lists by Guid. Every value, including position, is written as a child
 * element, and ReadXml accepts them in any order. Two events let the list ask its host for
 * controls of a given type and for permission to delete a slicer, and each is answered through a
 * return value on the event arguments.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Xml;
using TalmeVio.Extensions;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model
{
    public class DimensionSlicerListCollection : SerialisableAbstractObjectCollection<DimensionSlicerList>
    {
        public DimensionSlicerListCollection() : base("dimensionslicerlists")
        {
        }

        /// <summary>
        /// Returns a default list whatever the element holds; the reader is not consulted.
        /// </summary>
        protected override DimensionSlicerList New(XmlReader reader)
        {
            return new DimensionSlicerList();
        }

        /// <summary>
        /// Returns the first list with the given Guid, or null when none matches.
        /// </summary>
        public DimensionSlicerList this[Guid guid]
        {
            get
            {
                return this.FirstOrDefault(slice => slice.Guid == guid);
            }
        }
    }

    public class DimensionSlicerList : SerialisableObject, IGuidObject, IFloatingObject
    {
        /// <summary>
        /// Lists start visible, free-floating and aligned left and top, with a new Guid and an
        /// empty slicer collection; PrintObject starts false.
        /// </summary>
        public DimensionSlicerList()
        {
            Guid = Guid.NewGuid();
            Slicers = CreateSlicers();
            Placement = FloatingObjectPlacement.FreeFloating;
            Visible = true;
            HorizontalAlignment = CellFormat.HorizontalAlignments.Left;
            VerticalAlignment = CellFormat.VerticalAlignments.Top;
        }

        /// <summary>
        /// Called from the constructor, so an override runs before any derived constructor body and
        /// must not rely on state that body sets.
        /// </summary>
        protected virtual WorkbookDimensionSlicerCollection CreateSlicers()
        {
            return new WorkbookDimensionSlicerCollection();
        }

        public float Left
        {
            get;
            set;
        }

        public float Top
        {
            get;
            set;
        }

        public float Width
        {
            get;
            set;
        }

        public float Height
        {
            get;
            set;
        }

        public FloatingObjectPlacement Placement
        {
            get;
            set;
        }

        public CellFormat.HorizontalAlignments HorizontalAlignment
        {
            get;
            set;
        }

        public CellFormat.VerticalAlignments VerticalAlignment
        {
            get;
            set;
        }

        public string AssociatedShapeName
        {
            get;
            set;
        }

        public Boolean PrintObject
        {
            get;
            set;
        }

        public Boolean Visible
        {
            get;
            set;
        }
        /// <summary>
        /// Has no storage of its own and mirrors Visible, so setting Hidden to true sets Visible to
        /// false; only visible is serialised.
        /// </summary>
        public Boolean Hidden
        {
            get
            {
                return !Visible;
            }
            set
            {
                Visible = !value;
            }
        }

		public Rectangle AssociatedRectangle
		{
			get;
			set;
		}

        public Color Backcolour
        {
            get;
            set;
        }

        /// <summary>
        /// Private setter: only the constructor and ReadXml assign it, so a list keeps its
        /// constructor Guid unless the XML supplies one.
        /// </summary>
        public Guid Guid
        {
            get;
            private set;
        }

        public bool IsHorizontal
        {
            get;
            set;
        }

        public bool ShowSlicerPicker
        {
            get;
            set;
        }

        public WorkbookDimensionSlicerCollection Slicers
        {
            get;
            protected set;
        }

        public Color BorderColour
        {
            get;
            set;
        }

        public int BorderThickness
        {
            get;
            set;
        }


        #region XML Methods
        /// <summary>
        /// Expects the reader on a dimensionslicerlist start element and throws otherwise. Elements
        /// are matched by name in any order, unknown ones go to ReadUnknownElement, and the reader
        /// ends on the node after the closing tag. Values absent from the XML keep the
        /// constructor's defaults.
        /// </summary>
        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "dimensionslicerlist")
            {
                throw new Exception("Unexpected Node");
            }

            if (reader.IsEmptyElement) { reader.Read(); return; }  // Nothing here

            reader.Read();

            // Each case consumes its element so the loop advances; it ends only at the closing
            // dimensionslicerlist tag.
            do
            {
                switch (reader.LocalName)
                {
                    case "dimensionslicerlist":
                        reader.Read();
                        return;

                    case "guid":
                        Guid = new Guid(reader.ReadElementContentAsString());
                        break;

                    case "backcolour":
                        // Colours are stored as the signed 32-bit ARGB value, so opaque red (alpha
                        // 255, red 255) is written and read as -65536.
                        Backcolour = Color.FromArgb(reader.ReadElementContentAsInt());
                        break;

                    case "workbookdimensionslicers":
                        // Reads into the existing Slicers instance created by CreateSlicers rather
                        // than replacing it.
                        Slicers.ReadXml(reader);
                        break;

                    case "ishorizontal":
                        IsHorizontal = IsTrue(reader.ReadElementContentAsString());
                        break;

                    case "showslicerpicker":
                        ShowSlicerPicker = IsTrue(reader.ReadElementContentAsString());
                        break;

                    case "left":
                        Left = reader.ReadElementContentAsFloatAnyLocale();
                        break;

                    case "top":
                        Top = reader.ReadElementContentAsFloatAnyLocale();
                        break;

                    case "width":
                        Width = reader.ReadElementContentAsFloatAnyLocale();
                        break;

                    case "height":
                        Height = reader.ReadElementContentAsFloatAnyLocale();
                        break;

                    case "placement":
                        Placement = Enum.ParseEnum<FloatingObjectPlacement>(reader.ReadElementContentAsString());
                        break;

                    case "print":
                        PrintObject = IsTrue(reader.ReadElementContentAsString());
                        break;
                    case "associatedrange":
                        this.ReadAssociatedRectangle(reader);
                        break;
					case "visible":
                        Visible = IsTrue(reader.ReadElementContentAsString());
                        break;
                    case "bordercolour":
                        BorderColour = Color.FromArgb(reader.ReadElementContentAsInt());
                        break;

                    case "borderthickness":
                        BorderThickness = (int.Parse(reader.ReadElementContentAsString(), CultureInfo.InvariantCulture));
                        break;
                    case "halign":
                        // Casting an int to an enum accepts any number, including ones that match
                        // no named member.
                        HorizontalAlignment = (TalmeVio.Model.CellFormat.HorizontalAlignments)int.Parse(reader.ReadElementContentAsString(), CultureInfo.InvariantCulture);
                        break;
                    case "valign":
                        VerticalAlignment = (TalmeVio.Model.CellFormat.VerticalAlignments)int.Parse(reader.ReadElementContentAsString(), CultureInfo.InvariantCulture);
                        break;
                    default:
                        ReadUnknownElement(reader);
                        break;
                }
            }
            while (true);
        }

        #endregion XML Methods

        #region Events
        public event EventHandler<EventArgsWithReturnValue<Type, List<object>>> FindControls;

        /// <summary>
        /// Returns the list the subscribed handler left in the argument's Value, or a new empty
        /// list when no handler is subscribed. Several handlers share one argument object, so the
        /// last value written wins.
        /// </summary>
        public List<object> GetControls(Type type)
        {
            var handler = FindControls;
            if (handler != null)
            {
                var args = new EventArgsWithReturnValue<Type, List<object>>(type);
                handler(this, args);
                return args.Value;
            }
            return new List<object>();
        }

        /// <summary>
        /// Raised when a slicer asks to be deleted; the handler sets the return value to allow it.
        /// </summary>
        public event EventHandler<EventArgsWithReturnValue<DimensionSlicer, bool>> RequestDeleteSlicer;

        /// <summary>
        /// Every subscriber sees the same argument object, so the returned value is the one left by
        /// the last subscriber to set it. With no subscriber the result is whatever Value held
        /// after construction.
        /// </summary>
        public bool TryDeleteSlicer(DimensionSlicer slicer)
        {
            var args = new EventArgsWithReturnValue<DimensionSlicer, bool>(slicer);
            RequestDeleteSlicer?.Invoke(this, args);
            return args.Value;
        }
        #endregion Events

        #region XML Methods
        /// <summary>
        /// Writes the same element names ReadXml reads, with the slicer collection last, colours
        /// and enums as integers, and coordinates in the invariant culture.
        /// </summary>
        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("dimensionslicerlist");

            writer.WriteElementString("guid", this.Guid.ToString());
            writer.WriteElementString("backcolour", this.Backcolour.ToArgb().ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("ishorizontal", BoolToString(IsHorizontal));
            writer.WriteElementString("showslicerpicker", BoolToString(ShowSlicerPicker));
            writer.WriteElementString("left", Left.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("top", Top.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("width", Width.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("height", Height.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("placement", ((int)Placement).ToString());
            writer.WriteElementString("print", BoolToString(PrintObject));
            writer.WriteElementString("visible", BoolToString(Visible));

            writer.WriteElementString("bordercolour", BorderColour.ToArgb().ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("borderthickness", BorderThickness.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("halign", ((int)HorizontalAlignment).ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("valign", ((int)VerticalAlignment).ToString(CultureInfo.InvariantCulture));

            Slicers.WriteXml(writer);

            writer.WriteEndElement();
        }

        #endregion XML Methods

        /// <summary>
        /// Copies only appearance and print settings; the position, size, alignment, Guid and
        /// slicers of dest stay as they were.
        /// </summary>
        public void CopyTo(DimensionSlicerList dest)
        {
            dest.Backcolour = this.Backcolour;
            dest.IsHorizontal = this.IsHorizontal;
            dest.ShowSlicerPicker = this.ShowSlicerPicker;
            dest.Placement = this.Placement;
            dest.PrintObject = this.PrintObject;
            dest.Visible = this.Visible;
            dest.BorderThickness = this.BorderThickness;
            dest.BorderColour = this.BorderColour;
        }
    }
}
