using System.Linq;
using System.Diagnostics;
using TalmeVio.Xml.Serialization;
using System.Xml;
using System;

namespace TalmeVio.Data.PivotDefinition
{
    /// <summary>
    /// Collection of Dimension objects in a Pivot Definition, independent of Cube.Dimensions.
    /// </summary>
    public class DimensionCollection : SerialisableObjectCollection<Dimension>
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public DimensionCollection() : base("dimensions") { }
        /// <summary>
        /// Get the dimension by unique name.
        /// </summary>
        /// <param name="un"></param>
        /// <returns></returns>
        public Dimension this[string un]
        {
            // Lookup is a linear scan that returns the first match or null; duplicate unique names
            // are not rejected.
            get { return this.FirstOrDefault(db => db.UniqueName == un); }
        }
    }

    /// <summary>
    /// A dimension that is part of a Hierarchy.
    /// </summary>
    [DebuggerDisplay("{UniqueName} - {Caption}")]
    public class Dimension : SerialisableObject
    {
        #region Properties

        /// <summary>
        /// Unique name of the dimension.
        /// </summary>
        public string UniqueName { get; set; }

        /// <summary>
        /// Caption of the dimension.
        /// </summary>
        public string Caption { get; set; }

        /// <summary>
        /// A collection of hierachies that are in this Dimension.
        /// </summary>
        public HierarchyCollection Hierarchies { get; private set; }

        /// <summary>
        /// The default hierarchy for this dimension.
        /// </summary>
        public string DefaultHierarchy { get; set; }

        #endregion Properties

        #region Ctors

        /// <summary>
        /// Constructor
        /// </summary>
        public Dimension()
        {
            Hierarchies = new HierarchyCollection();
        }
        #endregion Ctors

        /// <summary>
        /// Write xml to the writer.
        /// </summary>
        /// <param name="writer"></param>
        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("dimension");    // start dimension
            writer.WriteAttributeString("un", UniqueName);
            writer.WriteAttributeString("cap", Caption);
            // The attribute is left out when it is empty, so reading such a file leaves
            // DefaultHierarchy null.
            if (!DefaultHierarchy.IsNullOrEmpty()) writer.WriteAttributeString("defaulthierarchy", DefaultHierarchy);

            Hierarchies.WriteXml(writer);

            writer.WriteEndElement();   // dimension
        }
        /// <summary>
        /// Read xml from reader.
        /// </summary>
        /// <param name="reader"></param>
        public override void ReadXml(XmlReader reader)
        {
            // The caller must place the reader on the dimension start element.
            if (reader.LocalName != "dimension") throw new Exception("Unexpected Node");
            bool isEmpty = reader.IsEmptyElement;

            while (reader.MoveToNextAttribute())
            {
                switch (reader.Name)
                {
                    case "un":
                        UniqueName = reader.Value;
                        break;
                    case "cap":
                        Caption = reader.Value;
                        break;
                    case "defaulthierarchy":
                        DefaultHierarchy = reader.Value;
                        break;
                }
            }

            if (isEmpty == true)
            {
                reader.Read();
            }
            else
            {
                reader.Read();	// move off dimension

                // keep going until we hit the end of the dimension element
                while (true)
                {
                    switch (reader.LocalName)
                    {
                        case "dimension":
                            // move off the end</dimension>
                            reader.Read();
                            return;

                        case "hierarchies":
                            Hierarchies.ReadXml(reader);
                            break;

                        default:
                            // Skip moves past unknown child elements so that the loop can go on.
                            reader.Skip();
                            break;
                    }
                }
            }
        }
    }
}
