/*
 * Models a shape group as XML-serialisable data: the group's name, alternative text and bounding
 * rectangle, plus a list of sub-shape records. Position and size live in four float properties.
 * ShapeExtensions packs them into a RectangleF and unpacks them again, so each object stores them
 * as one rectangle attribute. Reading mirrors writing: attributes first, then child elements up to
 * the object's own closing tag. GroupedShapeCollection wraps groups under a groupedshapes element.
 */
using System;
using System.Linq;
using System.Xml;
using System.Drawing;
using TalmeVio.Xml.Serialization;
using TalmeVio.Collections;

namespace TalmeVio.Model.Shapes
{
    /// <summary>
    /// Represents a spreadhsheet shape that bundles a series of sub-shapes into one object. 
    /// </summary>
    public class GroupedShape : SerialisableObject, IShape
    {
        public GroupedShape()
            : base()
        {
            // The items collection is created here and never replaced, so ReadXml fills this same
            // instance. Shapes start visible.
            this.GroupedItems = new GroupShapeItemCollection();
            this.Visible = true;
        }

        #region IShape members
        public string Name { get; set; }
        public string AlternativeText { get; set; }
        /// <summary>
        /// A group's type is fixed and has no setter, so it is neither written nor read.
        /// </summary>
        public Types Type { get { return Types.Group; } }
        public float Left { get; set; }
        public float Top { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }
        public bool Visible { get; set; }
        public Range TopLeftCell
        {
            get { throw new NotImplementedException(); }
        }
        public Range BottomRightCell
        {
            get { throw new NotImplementedException(); }
        }
        public Range AssociatedRange
        {
            get { throw new NotImplementedException(); }
        }

        public void Delete()
        {
            throw new NotImplementedException();
        }

        #endregion

        /// <summary>
        /// Sub-shapes contained within this group. 
        /// </summary>
        public GroupShapeItemCollection GroupedItems { get; private set; }

        #region Reading and writing

        /// <summary>See <see cref="SerialisableObject"/>.</summary>
        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("groupedshape");
            writer.WriteAttributeString("name", this.Name);
            writer.WriteAttributeString("alttext", this.AlternativeText);
            // Left, Top, Width and Height are combined into one rectangle string. Visible is not
            // written, so a shape that is read back keeps the default of true.
            writer.WriteAttributeString("rectangle", this.GetRectangle().ToXmlString());

            this.GroupedItems.WriteXml(writer);
            writer.WriteEndElement();
        }

        /// <summary>See <see cref="SerialisableObject"/>.</summary>
        public override void ReadXml(XmlReader reader)
        {
            // The reader must be on the groupedshape start element; otherwise an exception is
            // thrown.
            if (reader.LocalName != "groupedshape")
                throw new Exception("Unexpected Node");

            // Captured before moving onto attributes, since the reader then sits on an attribute
            // node.
            bool isEmpty = reader.IsEmptyElement;

            while (reader.MoveToNextAttribute())
            {
                switch (reader.Name)
                {
                    case "name":
                        this.Name = reader.Value;
                        break;
                    case "alttext":
                        this.AlternativeText = reader.Value;
                        break;
                    case "rectangle":
                        // The rectangle text is parsed back and spread over the four position and
                        // size properties.
                        this.SetRectangle(DrawingExtensions.RectangleFFromXmlString(reader.Value));
                        break;
                }
            }

            if (isEmpty)
                reader.Read(); // Skip to next node
            else
            {
                // The loop below ends at the closing groupedshape tag. Child elements it does not
                // know are skipped whole.
                reader.Read(); // Move to child element 

                bool finished = false;
                while (!finished)
                {
                    switch (reader.LocalName)
                    {
                        case "groupedshape":
                            finished = true;
                            reader.Read();
                            break;
                        case "groupeditems":
                            // Matches the element name passed to the base constructor of
                            // GroupShapeItemCollection.
                            this.GroupedItems.ReadXml(reader);
                            break;

                        default:
                            reader.Skip();
                            break;
                    }

                }
            }
        }
        #endregion

        /// <summary>
        /// Collection of <see cref="GroupShapeItem"/>.  This is a collection wrapped with a serialiser.
        /// </summary>
        public class GroupShapeItemCollection : SerialisableObjectCollection<GroupShapeItem>
        {
            /// <summary>
            /// The name given to the base is the wrapper element name that GroupedShape.ReadXml
            /// looks for.
            /// </summary>
            public GroupShapeItemCollection()
                : base("groupeditems")
            {
                // Empty
            }
        }

        /// <summary>
        /// Used as part of the <see cref="GroupedShape"/> class to represent items within the group.
        /// </summary>
        public class GroupShapeItem : SerialisableObject, IShape
        {
            public GroupShapeItem()
                : base()
            {
                // Items start visible, like the group.
                this.Visible = true;
            }

            #region IShape members
            public string Name { get; set; }
            public string AlternativeText { get; set; }
            /// <summary>
            /// Unlike the group's type, an item's type has a setter and is stored, so each item
            /// records its own shape kind.
            /// </summary>
            public Types Type { get; set; }
            public float Left { get; set; }
            public float Top { get; set; }
            public float Width { get; set; }
            public float Height { get; set; }
            public bool Visible { get; set; }
            public Range TopLeftCell
            {
                get { throw new NotImplementedException(); }
            }
            public Range BottomRightCell
            {
                get { throw new NotImplementedException(); }
            }
            public Range AssociatedRange
            {
                get { throw new NotImplementedException(); }
            }

            public void Delete()
            {
                throw new NotImplementedException();
            }

            #endregion

            #region Reading and writing

            /// <summary>See <see cref="SerialisableObject"/>.</summary>
            public override void WriteXml(XmlWriter writer)
            {
                writer.WriteStartElement("groupeditem");
                writer.WriteAttributeString("name", this.Name);
                writer.WriteAttributeString("alttext", this.AlternativeText);
                // The type is stored as its integer value, and ReadXml casts it back after
                // Int32.Parse.
                writer.WriteAttributeString("type", ((int)this.Type).ToString());
                writer.WriteAttributeString("rectangle", this.GetRectangle().ToXmlString());
                // Items have no children, so the element is closed right after its attributes.
                writer.WriteEndElement();
            }

            /// <summary>See <see cref="SerialisableObject"/>.</summary>
            public override void ReadXml(XmlReader reader)
            {
                // The reader must be on the groupeditem start element; otherwise an exception is
                // thrown.
                if (reader.LocalName != "groupeditem")
                    throw new Exception("Unexpected Node");

                bool isEmpty = reader.IsEmptyElement;

                while (reader.MoveToNextAttribute())
                {
                    switch (reader.Name)
                    {
                        case "name":
                            this.Name = reader.Value;
                            break;
                        case "alttext":
                            this.AlternativeText = reader.Value;
                            break;
                        case "type":
                            // Int32.Parse throws on non-numeric text. A number with no matching
                            // enum member is cast without error.
                            this.Type = (Types)Int32.Parse(reader.Value);
                            break;
                        case "rectangle":
                            this.SetRectangle(DrawingExtensions.RectangleFFromXmlString(reader.Value));
                            break;
                    }
                }

                if (isEmpty)
                    reader.Read(); // Skip to next node
                else
                {
                    // A non-empty item element has no children that get read; everything up to its
                    // closing tag is skipped.
                    reader.Read(); // Move to child element 

                    bool finished = false;
                    while (!finished)
                    {
                        switch (reader.LocalName)
                        {
                            case "groupeditem":
                                finished = true;
                                reader.Read();
                                break;

                            default:
                                reader.Skip();
                                break;
                        }

                    }
                }
            }
            #endregion
        }



    }

    /// <summary>
    /// Collection of <see cref="GroupedShape"/>.  This is a collection wrapped with a serialiser.
    /// </summary>
    public class GroupedShapeCollection : SerialisableObjectCollection<GroupedShape>
    {
        public GroupedShapeCollection()
            : base("groupedshapes")
        {
            // Empty
        }
    }

    /// <summary>
    /// Extension methods that let any IShape be stored as one rectangle instead of four separate
    /// numbers.
    /// </summary>
    public static class ShapeExtensions
    {
        public static RectangleF GetRectangle(this IShape shp)
        {
            // Packs the four position and size values into a rectangle. For Left 10, Top 20, Width
            // 100 and Height 50, the rectangle spans 10 to 110 across and 20 to 70 down.
            return new RectangleF(shp.Left, shp.Top, shp.Width, shp.Height);
        }

        public static void SetRectangle(this IShape shp, RectangleF rect)
        {
            // Copies the four values back. Left and Top of a RectangleF are its X and Y, so a
            // round trip through GetRectangle returns the same numbers.
            shp.Left = rect.Left;
            shp.Top = rect.Top;
            shp.Width = rect.Width;
            shp.Height = rect.Height;
        }
    }
}
