using System.Collections.Generic;
using System.Linq;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Web.Mvc.Model
{
    /// <summary>
    /// Radio button exported from the workbook. Buttons with the same group name form one group;
    /// the checked button's position in its group can be written to a linked cell.
    /// </summary>
    public class WebRadioButton : ExportedExcelControl
    {
        public WebRadioButton()
            : base("radiobutton")
        {
        }

        public string Text { get; set; }

        public string GroupName { get; set; }

        /// <summary>
        /// Zero-based position of this button within its group, in sheet order.
        /// </summary>
        public int GroupIndex { get; set; }

        public bool Checked { get; set; }

        /// <summary>
        /// Address of the cell that receives the state; empty when the button is not linked.
        /// </summary>
        public string LinkedCellAddress { get; set; }

        /// <summary>
        /// How the state is written to the linked cell: "indexbase1" or "boolean".
        /// </summary>
        public string OutputType { get; set; }

        public bool IsLinkedToBook { get { return !string.IsNullOrEmpty(LinkedCellAddress); } }

        protected override void ReadXmlAttribute(XmlReader reader)
        {
            //No attributes on radio button
        }

        protected override void ReadXmlElement(XmlReader reader)
        {
            switch (reader.LocalName)
            {
                case "text": Text = reader.ReadElementContentAsString(); break;
                case "groupname": GroupName = reader.ReadElementContentAsString(); break;
                case "checked": Checked = IsTrue(reader.ReadElementContentAsString()); break;
                case "linkedcell": LinkedCellAddress = reader.ReadElementContentAsString(); break;
                case "outputtype": OutputType = reader.ReadElementContentAsString(); break;
                default:
                    reader.Skip();
                    break;
            }
        }

        protected override void WriteXmlAttributes(XmlWriter writer)
        {
            //No attributes on radio button
        }

        protected override void WriteXmlElements(XmlWriter writer)
        {
            writer.WriteElementString("text", Text);
            writer.WriteElementString("groupname", GroupName);
            writer.WriteElementString("checked", BoolToString(Checked));
            writer.WriteElementString("linkedcell", LinkedCellAddress);
            writer.WriteElementString("outputtype", OutputType);
        }
    }

    public class WebRadioButtonCollection : ExportedExcelControlCollection<WebRadioButton>
    {
        public WebRadioButtonCollection()
            : base("radiobuttons")
        {
        }

        /// <summary>
        /// Each added button takes the next position in its group.
        /// </summary>
        public override void Add(WebRadioButton item)
        {
            item.GroupIndex = GetByGroup(item.GroupName).Count();
            base.Add(item);
        }

        public IEnumerable<WebRadioButton> GetByGroup(string groupName)
        {
            return this.Where(rb => rb.GroupName == groupName);
        }
    }
}
