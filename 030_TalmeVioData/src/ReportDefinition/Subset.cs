/*
 * A set function that keeps a run of members taken from the head, the middle or the tail of its
 * set. Defaults are Head with start 0 and count 10. Start and Count are variables: WriteXml lets
 * each write its own named element, and ReadXml recovers them through ReadUnknownElement, matching
 * on the variable name. ToString builds a localised description from the chosen place and the
 * current values.
 */
namespace TalmeVio.Data.ReportDefinition
{
    using System;
    using System.Xml;

    using TalmeVio.Xml.Serialization;
    
    public class Subset : SetFunction
    {
        /// <summary>
        /// Saved as integers (Head 0, Middle 1, Tail 2), so reordering these values would change
        /// the meaning of saved XML.
        /// </summary>
        public enum TakeFromPlaces
        { 
            Head,
            Middle,
            Tail
        }

        public TakeFromPlaces TakeFrom
        {
            get;
            set;
        }

        public IVariable<int> Start
        {
            get;
            set;
        }

        public IVariable<int> Count
        {
            get;
            set;
        }

        public Subset()
        {
            this.TakeFrom = TakeFromPlaces.Head;
            this.Start = new IntVariable(0);
            this.Count = new IntVariable(10); 
        }

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("subset");

            // Stored as the enum's integer, which ReadXml reads back with ReadElementContentAsInt
            // and casts.
            writer.WriteElementString("takefrom", ((int)this.TakeFrom).ToString());
            this.Start.WriteXml(writer, "start");
            this.Count.WriteXml(writer, "count");
            
            // The base element is written after this subset's own fields, nested inside "subset",
            // so ReadXml meets it as a "setfunc" child.
            base.WriteXml(writer);

            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "subset")
                throw new Exception("Unexpected Node");

            // A self-closing element leaves the constructor defaults in place.
            if (reader.IsEmptyElement)
            {
                reader.Read(); // Move to the Attribute up a level
                return;
            }

            // Read past the current element
            reader.Read();
            // The loop ends only at the closing "subset" tag, so each branch must advance the
            // reader.
            while (true)
            {
                switch (reader.LocalName)
                {
                    case "subset":
                    {
                        reader.Read(); // Move to the Attribute up a level
                        return;
                    }
                    case "takefrom":
                        this.TakeFrom = (TakeFromPlaces)reader.ReadElementContentAsInt();
                        break;
                    case "setfunc":
                        base.ReadXml(reader);
                        break;
                    default:
                        // Read Dynamic Variables
                        var variable = this.ReadUnknownElement(reader) as IVariable;

                        if (variable == null)
                            continue;

                        switch (variable.Name)
                        {
                            case "start":
                                this.Start = variable as IVariable<int>;
                                break;

                            case "count":
                                this.Count = variable as IVariable<int>;
                                break;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Start is shown only for Middle; e.g. Middle with start 5 and count 3 gives the
        /// Middle_Start text, "5, ", the Middle_Count text and "3". A null variable yields an empty
        /// number in the text.
        /// </summary>
        public override string ToString()
        {
            string start = this.Start?.Value.ToString();
            string count = this.Count?.Value.ToString();

            switch (TakeFrom)
            {
                case TakeFromPlaces.Head:
                    return Resources.TextResources.GetString("TakeFromPlaces_Head") + " " + count;
                case TakeFromPlaces.Middle:
                    return Resources.TextResources.GetString("TakeFromPlaces_Middle_Start") + " " + start + ", " + Resources.TextResources.GetString("TakeFromPlaces_Middle_Count") + " " + count;
                case TakeFromPlaces.Tail:
                    return Resources.TextResources.GetString("TakeFromPlaces_Tail") + " " + count;
                // Reached only for a TakeFrom value outside the three defined places, giving the
                // bare count.
                default:
                    return count;
            }
        }
    }
}
