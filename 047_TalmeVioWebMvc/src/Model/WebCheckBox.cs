using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Web.Mvc.Model
{
    /// <summary>
    /// Check box exported from the workbook; its state can be written to a linked cell.
    /// </summary>
    public class WebCheckBox : ExportedExcelControl
    {
        public WebCheckBox()
            : base("checkbox")
        {
        }

        public string Text { get; set; }

        public bool Checked { get; set; }

        /// <summary>
        /// Address of the cell that receives the state; empty when the check box is not linked.
        /// </summary>
        public string LinkedCellAddress { get; set; }

        public bool IsLinkedToBook { get { return !string.IsNullOrEmpty(LinkedCellAddress); } }

        protected override void ReadXmlAttribute(XmlReader reader)
        {
            //No attributes on check box
        }

        protected override void ReadXmlElement(XmlReader reader)
        {
            switch (reader.LocalName)
            {
                case "text": Text = reader.ReadElementContentAsString(); break;
                case "checked": Checked = IsTrue(reader.ReadElementContentAsString()); break;
                case "linkedcell": LinkedCellAddress = reader.ReadElementContentAsString(); break;
                default:
                    reader.Skip();
                    break;
            }
        }

        protected override void WriteXmlAttributes(XmlWriter writer)
        {
            //No attributes on check box
        }

        protected override void WriteXmlElements(XmlWriter writer)
        {
            writer.WriteElementString("text", Text);
            writer.WriteElementString("checked", BoolToString(Checked));
            writer.WriteElementString("linkedcell", LinkedCellAddress);
        }
    }

    public class WebCheckBoxCollection : ExportedExcelControlCollection<WebCheckBox>
    {
        public WebCheckBoxCollection()
            : base("checkboxes")
        {
        }
    }
}
