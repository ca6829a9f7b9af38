using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.Analytics
{
    /// <summary>
    /// A sheet (tab) of an analytics book: a name, the layout of its controls and the slicers
    /// that filter them. The controls themselves live in the book's workbook; the sheet saves
    /// their Guids and finds them again in AttachReadObjects.
    /// </summary>
    public abstract class Sheet : SerialisableObject
    {
        private List<Guid> _readSlicerGuids = new List<Guid>();

        public string Name { get; set; }

        public Layout Layout { get; set; }

        public DimensionSlicerCollection Slicers { get; protected set; }

        public override string ToString() => Name;

        /// <summary>
        /// Binds the layout's panels and the slicers read from XML to the workbook's controls.
        /// </summary>
        public void AttachReadObjects(Workbook workbook)
        {
            Layout?.AttachReadObjects(workbook);
            foreach (var guid in _readSlicerGuids)
            {
                var slicer = workbook.FindDimensionSlicer(guid);
                if (slicer != null && Slicers[guid] == null)
                    Slicers.Add(slicer);
            }
            _readSlicerGuids.Clear();
        }

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("sheet");
            writer.WriteAttributeString("name", Name);
            Layout?.WriteXml(writer);
            writer.WriteStartElement("slicers");
            foreach (var slicer in Slicers)
                writer.WriteElementString("slicer", slicer.Guid.ToString());
            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "sheet") throw new Exception("Unexpected Node");
            bool isEmpty = reader.IsEmptyElement;
            while (reader.MoveToNextAttribute())
                if (reader.Name == "name")
                    Name = reader.Value;
            reader.Read();
            if (isEmpty) return;
            while (reader.NodeType != XmlNodeType.EndElement)
            {
                if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "slicers")
                {
                    _readSlicerGuids.Clear();
                    var guids = new List<string>();
                    guids.ReadXml(reader, "slicers", "slicer");
                    _readSlicerGuids.AddRange(guids.Select(g => new Guid(g)));
                    continue;
                }
                var layout = reader.NodeType == XmlNodeType.Element ? Layout.Create(reader.LocalName) : null;
                if (layout != null)
                {
                    layout.ReadXml(reader);
                    Layout = layout;
                }
                else
                {
                    reader.Skip();
                }
            }
            reader.Read();
        }
    }

    /// <summary>
    /// The sheets of an analytics book, saved as a "sheets" element.
    /// </summary>
    public abstract class SheetCollection : SerialisableAbstractObjectCollection<Sheet>
    {
        protected SheetCollection() : base("sheets") { }

        /// <summary>
        /// The sheet with the given name, or null.
        /// </summary>
        public Sheet this[string name] => this.FirstOrDefault(s => s.Name == name);
    }
}
