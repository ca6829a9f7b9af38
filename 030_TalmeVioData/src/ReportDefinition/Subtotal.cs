namespace TalmeVio.Data.ReportDefinition
{
    using System;
    using System.Collections.Generic;
    using System.Xml;
    using TalmeVio.Xml.Serialization;
   
    /// <summary>
    /// A subtotal is formula on an axis applied to the set of members within
    /// the calling dimension.
    /// </summary>
    public class Subtotal : SerialisableObject, IExternalMember
    {
        public enum ChangeTriggers
        {
            Dimension,
            DimensionAndPrecedents
        }

        public enum CalculationLocations
        {
            Client,
            Cube,
            Left,
            Right,
        }

        public Subtotal()
        {
            // Every new subtotal gets its own Guid; ReadXml and CopyFrom replace it with the saved
            // or copied one.
            this.Guid = System.Guid.NewGuid();
            this.FoundAtPositions = new List<int>();
            this.InsertBefore = false;
        }

        public Guid Guid { get; private set; }

        /// <summary>
        /// What function the formula should perform (e.g. Sum)
        /// </summary>
        public AggregateTypes AggregateFunction
        {
            get;
            set;
        }

        /// <summary>
        /// Lets the system know whether this function could have been affected
        /// if the data changed within other dimensions, or the target member and
        /// others precedents * were * on the same axis in the report.
        /// </summary>
        public ChangeTriggers ChangeTrigger
        {
            get;
            set;
        }

        public CalculationLocations CalculationLocation
        {
            get;
            set;
        }

        public bool InsertBefore
        {
            get;
            set;
        }

        /// <summary>
        /// ChangeTrigger and Guid are left as they are; the position list is replaced rather than
        /// emptied.
        /// </summary>
        public void Clear()
        {
            this.AggregateFunction = AggregateTypes.None;
            this.CalculationLocation = CalculationLocations.Client;
            this.FoundAtPositions = new List<int>();
            this.InsertBefore = false;
        }

        /// <summary>
        /// Copies the Guid as well, so the copy is treated as the same subtotal; positions, axis
        /// and parent are not copied.
        /// </summary>
        public void CopyFrom(Subtotal other)
        {
            this.Guid = other.Guid;
            this.AggregateFunction = other.AggregateFunction;
            this.ChangeTrigger = other.ChangeTrigger;
            this.CalculationLocation = other.CalculationLocation;
            this.InsertBefore = other.InsertBefore;
        }

        #region IExternalMember

        /// <summary>
        /// The dimension which the calculation is valid for (i.e. the DIMENSION() part)
        /// Example: [Dim].SUBTOTAL
        /// </summary>
        public Dimension Dimension
        {
            get
            {
                // Null unless the parent is a Dimension.
                return this.Parent as Dimension;
            }
        }

        public IReportObject Parent
        {
            get;
            set;
        }

        public Axes FoundOnAxis
        {
            get;
            set;
        }

        public int FoundAtIndex
        {
            get;
            set;
        }

        public List<int> FoundAtPositions
        {
            get;
            private set;
        }

        public override void WriteXml(XmlWriter writer)
        {
            // A subtotal with no function writes nothing, so on reload it is simply absent.
            if (this.AggregateFunction == AggregateTypes.None)
                return;

            writer.WriteStartElement("subtotal");
            writer.WriteAttributeString("guid", this.Guid.ToString());
            writer.WriteAttributeString("agg", ((int)this.AggregateFunction).ToString());
            writer.WriteAttributeString("calcloc", ((int)this.CalculationLocation).ToString());
            writer.WriteAttributeString("change", ((int)this.ChangeTrigger).ToString());
            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "subtotal")
                throw new Exception("Unexpected Node");

            bool isEmpty = reader.IsEmptyElement;

            while (reader.MoveToNextAttribute())
            {
                switch (reader.Name)
                {
                    case "guid":
                        // Throws FormatException when the guid attribute is not a valid Guid.
                        this.Guid = new Guid(reader.Value);
                        break;
                    case "agg":
                        this.AggregateFunction = (AggregateTypes)Convert.ToInt32(reader.Value);
                        break;
                    case "calcloc":
                        this.CalculationLocation = (CalculationLocations)Convert.ToInt32(reader.Value);
                        break;
                    case "change":
                        this.ChangeTrigger = (ChangeTriggers)Convert.ToInt32(reader.Value);
                        break;
                }
            }

            if (isEmpty)
            {
                reader.Read(); // End Element, read past it
                return;
            }

            reader.Read();
            while (true)
            {
                switch (reader.LocalName)
                {
                    case "subtotal":
                        reader.Read(); // End Element, read past it
                        return;
                    default:
                        reader.Skip(); // Ignore unknown child elements
                        break;
                }
            }
        }

        #endregion IExternalMember
    }
}
