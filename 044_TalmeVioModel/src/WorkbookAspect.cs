/*
 * Records named snapshots of a workbook's cell parameter values, each with its own Guid, and keeps
 * them in a collection that also stores which snapshot is the default. SaveParameters copies the
 * current values from the workbook into the snapshot's ParameterCollection. ReadXml and WriteXml
 * carry the name, Guid and parameters through a workbookaspect element, while the collection
 * stores the default as a defaultaspect attribute.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model
{
    public class WorkbookAspectCollection : SerialisableObjectCollection<WorkbookAspect>
    {
        public WorkbookAspectCollection(string collectionName) : base(collectionName)
        {
            // The empty Guid means no default has been chosen yet.
            DefaultAspect = Guid.Empty;
            XmlWrittenIfEmpty = true;
            XmlAttributesReadIfEmpty = true;
        }

        public Guid DefaultAspect
        {
            get;
            set;
        }

        #region XML Methods

        protected override void WriteAttributes(XmlWriter writer)
        {
            writer.WriteAttributeString("defaultaspect", DefaultAspect.ToString());
        }

        /// <summary>
        /// Other attributes are ignored; Guid.Parse throws FormatException if defaultaspect holds
        /// text that isn't a Guid.
        /// </summary>
        protected override void ReadAttributes(XmlReader reader)
        {
            while (reader.MoveToNextAttribute())
            {
                if (reader.Name == "defaultaspect")
                {
                    DefaultAspect = Guid.Parse(reader.Value);
                }
            }
        }

        #endregion XML Methods
    }

    public class WorkbookAspect : SerialisableObject
    {
        public WorkbookAspect()
        {
            Parameters = new ParameterCollection();
            this.Guid = System.Guid.NewGuid();
        }

        public string Name
        {
            get;
            set;
        }
        
        public Guid Guid
        {
            get;
            set;
        }
    
        public ParameterCollection Parameters
        {
            get;
            private set;
        }

        /// <summary>
        /// Replaces every saved parameter. Only CellParameter entries whose RangeIsOK is true are
        /// kept, each storing the Value of every cell of its range in enumeration order, so a
        /// parameter over three cells gets a three-element Values array; all others are dropped
        /// from the snapshot.
        /// </summary>
        public void SaveParameters(Workbook book)
        {
            Parameters.Clear();
            foreach (CellParameter param in book.Parameters.OfType<CellParameter>())
            {
                Parameter myParam = new Parameter(param.Name);
                if (param.RangeIsOK)
                {
                    List<object> values = new List<object>();
                    foreach (Range r in param.Range)
                    {
                        values.Add(r.Value);
                    }
                    myParam.Values = values.ToArray();
                    Parameters.Add(myParam);
                }
            }
        }

        #region XML Methods

        /// <summary>
        /// Unknown children are skipped with Skip rather than passed on. The loop stops at the
        /// closing workbookaspect tag, leaving the reader on the next node, and a missing guid
        /// keeps the one made in the constructor.
        /// </summary>
        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "workbookaspect")
            {
                throw new Exception("Unexpected Node");
            }

            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;  // Nothing here
            }

            reader.Read();

            do
            {
                switch (reader.LocalName)
                {
                    case "workbookaspect":
                        reader.Read();
                        return;

                    case "name":
                        Name = reader.ReadElementContentAsString();
                        break;

                    case "guid":
                        Guid = Guid.Parse(reader.ReadElementContentAsString());
                        break;

                    case "parameters":
                        Parameters.ReadXml(reader);
                        break;

                    default:
                        reader.Skip();  // Skip any elements that can't be parsed
                            break;
                }
            }
            while (true);
        }

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("workbookaspect");

            writer.WriteElementString("guid", Guid.ToString());
            writer.WriteElementString("name", Name);

            Parameters.WriteXml(writer);

            writer.WriteEndElement();
        }

        #endregion XML Methods
    }
}
