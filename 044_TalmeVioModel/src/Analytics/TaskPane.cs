/*
 * Saves the task pane's two flags as attributes of a "taskpane" element. Both flags default to
 * true, and a missing attribute keeps that default when read.
 */
using System;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.Analytics
{
    /// <summary>
    /// The state of an analytics book's task pane, saved as a "taskpane" element.
    /// </summary>
    public class TaskPane : SerialisableObject
    {
        public TaskPane()
        {
            Enabled = true;
            Expanded = true;
        }

        public bool Enabled { get; set; }

        public bool Expanded { get; set; }

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("taskpane");
            writer.WriteAttributeString("enabled", BoolToString(Enabled));
            writer.WriteAttributeString("expanded", BoolToString(Expanded));
            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "taskpane") throw new Exception("Unexpected Node");
            // Captured before the attribute walk, since IsEmptyElement is false on an attribute.
            bool isEmpty = reader.IsEmptyElement;
            while (reader.MoveToNextAttribute())
                switch (reader.Name)
                {
                    case "enabled": Enabled = IsTrue(reader.Value); break;
                    case "expanded": Expanded = IsTrue(reader.Value); break;
                }
            reader.Read();
            if (isEmpty) return;
            while (reader.NodeType != XmlNodeType.EndElement) reader.Skip();
            reader.Read();
        }
    }

    /// <summary>
    /// What the task pane shows for a sheet's layout.
    /// </summary>
    public enum TaskPaneModes
    {
        Select,
        Grid,
        Hierarchies,
        SmallMultipleChart,
        SMallMultipleChartScatterSelect,
        Treemap
    }
}
