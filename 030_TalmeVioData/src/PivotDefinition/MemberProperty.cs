using System;
using System.Globalization;
using System.Linq;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data.PivotDefinition
{
    /// <summary>
    /// Collection of <see cref="MemberProperty"/> objects.
    /// </summary>
    public class MemberPropertyCollection : SerialisableObjectCollection<MemberProperty>
    {
        /// <summary>
        /// Create a new collection of MemberProperty's.
        /// </summary>
        public MemberPropertyCollection() : base("memprops")
        { }

        /// <summary>
        /// Get a member property from the collection.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public MemberProperty this[string name]
        {
            // Returns the first property with that name, or null; the match is case-sensitive.
            get { return this.FirstOrDefault(mp => mp.Name == name); }
        }
    }

    /// <summary>
    /// A Member Property applied to a hierarchy Level.
    /// </summary>
    public class MemberProperty : SerialisableObject
    {
        /// <summary>
        /// Types of property value.
        /// </summary>
        public enum Types
        {
            /// <summary>
            /// Text value.
            /// </summary>
            Text = 0,
            /// <summary>
            /// Numeric value.
            /// </summary>
            Numeric = 1,
            /// <summary>
            /// Date/Time value.
            /// </summary>
            DateTime = 2,
            /// <summary>
            /// Alias.
            /// </summary>
            Alias = 3
        }

        #region Properties

        /// <summary>
        /// Name of the member property.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Type of the member property.
        /// </summary>
        public Types Type { get; set; }

        #endregion

        #region Ctor

        /// <summary>
        /// Constructor
        /// </summary>
        public MemberProperty()
        { }
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="name"></param>
        /// <param name="type"></param>
        public MemberProperty(string name, Types type)
        {
            this.Name = name;
            this.Type = type;
        }

        #endregion
        /// <summary>
        /// Write xml to the writer.
        /// </summary>
        /// <param name="writer"></param>
        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("memprop");	// start memberproperty
            writer.WriteAttributeString("name", Name);
            // The type is written as its integer value, so the numbers assigned in Types must stay
            // fixed for saved files.
            writer.WriteAttributeString("type", ((int)Type).ToString(CultureInfo.InvariantCulture));
            writer.WriteEndElement();   //memberproperty
        }
        /// <summary>
        /// Read xml from reader.
        /// </summary>
        /// <param name="reader"></param>
        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "memprop") throw new Exception("Unexpected Node");
            bool isEmpty = reader.IsEmptyElement;

            while (reader.MoveToNextAttribute())
            {
                switch (reader.Name)
                {
                    case "name":
                        Name = reader.Value;
                        break;

                    case "type":
                        // Parsed with the invariant culture to match the writer.
                        Type = (Types)int.Parse(reader.Value, System.Globalization.CultureInfo.InvariantCulture);
                        break;
                }
            }

            if (isEmpty == true)
            {
                reader.Read();
            }
            else
            {
                reader.Read();	// move off memprop

                // keep going until we hit the end of the memprop element
                while (true)
                {
                    switch (reader.LocalName)
                    {
                        // There are no known child elements; anything inside memprop is skipped
                        // until the end tag.
                        case "memprop":
                            reader.Read();	// move off the end</memprop>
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
