/*
 * Orders the members of its set by direction, or reverses them, and saves itself as a "sorting"
 * element. Defaults are ascending direction, type None, no property, property-typed true and an
 * empty slice collection. WriteXml writes the plain settings as attributes, then the direction
 * variable, the property variables only for Property-type sorts, the slice, and finally the base
 * "setfunc" element nested inside. ReadXml reads the attributes, then walks child elements until
 * the closing "sorting" tag.
 */
namespace TalmeVio.Data.ReportDefinition
{
    using System;
    using System.Xml;
    using TalmeVio.Xml.Serialization;
    
    public class Sorting : SetFunction
    {
        public Sorting()
        {
            // The slice collection is created once and only exposed through a private setter, so
            // its parent link set here stays valid for the object's lifetime.
            this.Slice = new DimensionCollection("slice");

            this.Slice.Parent = this;

            // Direction is held as a variable rather than a plain enum so that ReadXml can swap in
            // whatever "dir" variable element it finds.
            this.Direction = new SortingDirectionVariable(SortingDirection.Ascending);
            this.Type = SortingType.None;
            // WriteXml dereferences Property only when Type is Property, so a caller choosing that
            // type must also assign Property before saving.
            this.Property = null;

            this.IsPropertyTyped = new BoolVariable(true);
        }

        public bool PreserveHierarchy
        {
            get;
            set;
        }

        public IVariable<SortingDirection> Direction
        {
            get;
            set;
        }

        /// <summary>
        /// The measure an old (V5) book sorted by.
        /// </summary>
        public Element Measure { get; set; }

        public SortingType Type
        {
            get;
            set;
        }

        public IVariable<string> Property
        {
            get;
            set;
        }

        public IVariable<bool> IsPropertyTyped
        {
            get;
            set;
        }

        public DimensionCollection Slice
        {
            get;
            private set;
        }

        /// <summary>
        /// Reverse wins over direction; otherwise the text follows Direction, e.g. type None with
        /// Descending gives "Sort Desc".
        /// </summary>
        public override string ToString()
        {
            if (this.Type == SortingType.Reverse)
                return "Reverse";

            return "Sort " + (this.Direction.Value == SortingDirection.Ascending? "Asc" : "Desc");
        }


        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("sorting");

            writer.WriteAttributeString("preserve", SerialisableObject.BoolToString(this.PreserveHierarchy));
            // The type is written as its enum name, which ReadXml parses back with ParseEnum.
            writer.WriteAttributeString("type", this.Type.ToString());


            // The direction variable writes its own element named "dir"; ReadXml picks that up in
            // its default branch, after any "dir" attribute, so the element value replaces the
            // attribute value.
            this.Direction.WriteXml(writer, "dir");

            if (this.Type == SortingType.Property)
            {
                this.Property.WriteXml(writer, "prop");
                this.IsPropertyTyped.WriteXml(writer, "proptyped");
            }

            this.Slice.WriteXml(writer);
            // The base element goes inside "sorting", so ReadXml meets it as a "setfunc" child and
            // hands it to the base reader.
            base.WriteXml(writer);

            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "sorting")
                throw new Exception("Unexpected Node");

            // Captured before the attribute loop, because MoveToNextAttribute leaves the reader on
            // an attribute node.
            bool isEmpty = reader.IsEmptyElement;

            while (reader.MoveToNextAttribute())
            {
                switch (reader.Name)
                {
                    case "preserve":
                        this.PreserveHierarchy = SerialisableObject.IsTrue(reader.Value);
                        break;
                    case "dir":
                        this.Direction = new SortingDirectionVariable(TalmeVio.Enum.ParseEnum<SortingDirection>(reader.Value));
                        break;
                    case "type":
                        this.Type = TalmeVio.Enum.ParseEnum<SortingType>(reader.Value);
                        break;
                }

            }

            // A self-closing element has no children; one Read moves past it and the constructor
            // defaults stay for anything not given as an attribute.
            if (isEmpty)
            {
                reader.Read(); // Move to the Attribute up a level
                return;
            }

            // Read past the current element
            reader.Read();
            // The loop ends only at the closing "sorting" tag, so each branch must advance the
            // reader.
            while (true)
            {
                switch (reader.LocalName)
                {
                    case "sorting":
                        {
                            reader.Read(); // Move to the Attribute up a level
                            return;
                        }
                    case "slice":
                        this.Slice.ReadXml(reader);
                        break;
                    case "setfunc":
                        base.ReadXml(reader);
                        break;
                    default:
                        var variable = this.ReadUnknownElement(reader) as IVariable;

                        if (variable == null)
                            continue;

                        // Only the three known variable names are kept; any other variable read
                        // here is dropped.
                        switch (variable.Name)
                        {
                            case "dir":
                                this.Direction = variable as IVariable<SortingDirection>;
                                break;
                            case "prop":
                                this.Property = variable as IVariable<string>;
                                break;
                            case "proptyped":
                                this.IsPropertyTyped = variable as IVariable<bool>;
                                break;
                        }
                        break;
                }
            }
        }
    }
}
