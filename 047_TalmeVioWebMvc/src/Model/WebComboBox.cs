using System;
using System.Collections.Generic;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Web.Mvc.Model
{
    /// <summary>
    /// Combo box exported from the workbook. Its list comes either from a fill range in the book or
    /// from its own items, and its selection can be written to a linked cell.
    /// </summary>
    public class WebComboBox : ExportedExcelControl, IGuidObject
    {
        public WebComboBox()
            : base("combobox")
        {
            Guid = Guid.NewGuid();
            Items = new List<string>();
        }

        public Guid Guid { get; set; }

        /// <summary>
        /// Address of the cell that receives the selection; empty when the combo is not linked.
        /// </summary>
        public string LinkedCellAddress { get; set; }

        /// <summary>
        /// Address of the range that fills the list; empty when the list is the combo's own items.
        /// </summary>
        public string ListFillRangeAddress { get; set; }

        /// <summary>
        /// How the selection is written to the linked cell: "indexbase1" or "text".
        /// </summary>
        public string OutputType { get; set; }

        public int SelectedIndex { get; set; }

        public List<string> Items { get; set; }

        public bool IsLinkedToBook { get { return !string.IsNullOrEmpty(LinkedCellAddress); } }

        public bool IsFilledFromBook { get { return !string.IsNullOrEmpty(ListFillRangeAddress); } }

        protected override void ReadXmlAttribute(XmlReader reader)
        {
            if (reader.Name == "guid" && !string.IsNullOrEmpty(reader.Value))
            {
                Guid = new Guid(reader.Value);
            }
        }

        protected override void ReadXmlElement(XmlReader reader)
        {
            switch (reader.LocalName)
            {
                case "linkedcell": LinkedCellAddress = reader.ReadElementContentAsString(); break;
                case "listfillrange": ListFillRangeAddress = reader.ReadElementContentAsString(); break;
                case "listindex": SelectedIndex = reader.ReadElementContentAsInt(); break;
                case "outputtype": OutputType = reader.ReadElementContentAsString(); break;
                case "item": Items.Add(reader.ReadElementContentAsString()); break;
                default:
                    reader.Skip();
                    break;
            }
        }

        protected override void WriteXmlAttributes(XmlWriter writer)
        {
            writer.WriteAttributeString("guid", Guid.ToString());
        }

        protected override void WriteXmlElements(XmlWriter writer)
        {
            writer.WriteElementString("linkedcell", LinkedCellAddress);
            writer.WriteElementString("listfillrange", ListFillRangeAddress);
            writer.WriteElementString("listindex", SelectedIndex.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteElementString("outputtype", OutputType);
            foreach (string item in Items)
            {
                writer.WriteElementString("item", item);
            }
        }
    }

    public class WebComboBoxCollection : ExportedExcelControlCollection<WebComboBox>
    {
        public WebComboBoxCollection()
            : base("comboboxes")
        {
        }

        /// <summary>
        /// The combo box with this Guid, or null if the sheet has none.
        /// </summary>
        public WebComboBox this[Guid guid]
        {
            get { return Find(c => c.Guid == guid); }
        }
    }
}
