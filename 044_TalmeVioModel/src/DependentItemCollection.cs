using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model
{
    /// <summary>
    /// Represents a series of DependentItem.
    /// </summary>
    public class DependentItemCollection :
        List<DependentItem>, ISerialisableObject
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public DependentItemCollection()
        {
            IsManual = false;
            // Defaults of 50 arrows per cell and a depth of 10; ReadXml overwrites them only when
            // the attributes are present.
            MaxArrowsPerCell = 50;
            MaxArrowsDepth = 10;
        }

        #region Fields

        /// <summary>
        /// True of the dependents show among the specific ancestors.
        /// </summary>
        public bool IsManual { get; set; }

        /// <summary>
        /// True if the ancestors have been loaded in already.
        /// </summary>
        public bool HasLoadedAncestors { get; set; }

        /// <summary>
        /// True if the descendants have been loaded in alreadly. 
        /// </summary>
        public bool HasLoadedDescendants { get; set; }

        /// <summary>
        /// The current maximum number of arrows that are allowed per cell.
        /// </summary>
        public int MaxArrowsPerCell { get; set; }

        /// <summary>
        /// The current maximum depth of arrows chained together that is allowed.
        /// </summary>
        public int MaxArrowsDepth { get; set; }

        #endregion

        #region Implementation of ISerialisableObject

        /// <summary>
        /// Writes the collection to Xml.
        /// </summary>
        /// <param name="writer"> The System.Xml.XmlWriter to use to write the XML for this node. The writer must be open and positioned at the start of the element that this node represents.It is the callers responsibility to close the writer that is passed in.</param>
        public void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("dependencies");
            writer.WriteAttributeString("ismanual", SerialisableObject.BoolToString(IsManual));
            writer.WriteAttributeString("hasAncestors", SerialisableObject.BoolToString(HasLoadedAncestors));
            writer.WriteAttributeString("hasDescendants", SerialisableObject.BoolToString(HasLoadedDescendants));
            // Invariant culture keeps the numbers readable on any machine, though ReadXml parses
            // them with the current culture.
            writer.WriteAttributeString("maxarrowspercell", MaxArrowsPerCell.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("maxarrowsdepth", MaxArrowsDepth.ToString(CultureInfo.InvariantCulture));
            foreach (DependentItem obj in this)
            {
                obj.WriteXml(writer);
            }
            writer.WriteEndElement();
        }

        /// <summary>
        /// Reads the properties of the object from Xml.
        /// </summary>
        /// <param name="reader"> A System.Xml.XmlReader positioned on the dependencies element. </param>
        /// <exception cref="!:System.Exception" >The reader is not positioned on a dependencies element. </exception>
        public void ReadXml(XmlReader reader)
        {
            // Load flags are reset first so a document without these attributes does not keep the
            // state of an earlier load.
            HasLoadedAncestors = false;
            HasLoadedDescendants = false;
            // Items are cleared but IsManual and the arrow limits are not, so absent attributes
            // keep their current values.
            Clear();
            // The collection is already cleared before this check, so a wrong node throws with the
            // list left empty.
            if (reader.LocalName != "dependencies")
            {
                throw new Exception("Unexpected Node");
            }
            bool isEmpty = reader.IsEmptyElement;
            while (reader.MoveToNextAttribute())
            {
                switch (reader.Name)
                {
                    case "ismanual":
                        IsManual = SerialisableObject.IsTrue(reader.Value);
                        break;
                    case "hasAncestors":
                        HasLoadedAncestors = SerialisableObject.IsTrue(reader.Value);
                        break;
                    case "hasDescendants":
                        HasLoadedDescendants = SerialisableObject.IsTrue(reader.Value);
                        break;
                    case "maxarrowspercell":
                        // A non-integer value throws FormatException and stops the load part way,
                        // with earlier attributes already applied.
                        MaxArrowsPerCell = int.Parse(reader.Value);
                        break;
                    case "maxarrowsdepth":
                        MaxArrowsDepth = int.Parse(reader.Value);
                        break;
                }
            }
            if (isEmpty)
            {
                reader.Read();
                return;
            }
            reader.Read();
            // Ends only on the closing dependencies tag; every branch advances the reader.
            for (; ; )
            {
                switch (reader.LocalName)
                {
                    // Only the end tag can reach here with this name, as the start tag was
                    // consumed before the loop.
                    case "dependencies":
                        reader.Read();
                        return;
                    case "item":
                        DependentItem di = new DependentItem();
                        di.ReadXml(reader);
                        Add(di);
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }
        }

        /// <summary>
        /// Gets or sets the collection as a string of XML.
        /// </summary>
        public string Xml
        {
            get { return SerialisableObject.GetXml(this); }
            set { SerialisableObject.SetXml(this, value); }
        }

        /// <summary>
        /// Load the object xml from a file with the specified file path.
        /// </summary>
        /// <param name="Path">The file full path.</param>
        public void LoadXml(string Path)
        {
            SerialisableObject.LoadXml(this, Path);
        }

        /// <summary>
        /// Save the object xml to a file with the specified file path.
        /// </summary>
        /// <param name="Path">The file full path.</param>
        public void SaveXml(string Path)
        {
            SerialisableObject.SaveXml(this, Path);
        }

        /// <summary>
        /// Must return Null.
        /// </summary>
        /// <returns>Null</returns>
        public System.Xml.Schema.XmlSchema GetSchema()
        {
            // XmlSerializer-style interfaces expect null here; the format is defined by ReadXml
            // and WriteXml.
            return null;
        }

        #endregion
    }
}
