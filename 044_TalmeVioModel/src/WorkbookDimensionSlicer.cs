using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model
{
    /// <summary>
    /// A dimension slicer held by the workbook (or a slicer list) rather than by one sheet: it is
    /// shown on every sheet, or only on the sheets named in AvailableSheets. Saved as a
    /// "workbookdimensionslicer" element holding the slicer, its margin and the sheet names.
    /// </summary>
    public class WorkbookDimensionSlicer : SerialisableObject
    {
        public WorkbookDimensionSlicer()
        {
            AvailableOnAllSheets = true;
            AvailableSheets = new List<string>();
            Margin = new Margin();
        }

        /// <summary>
        /// Wraps a slicer; a null sheetNames makes it available on all sheets.
        /// </summary>
        public WorkbookDimensionSlicer(DimensionSlicer slicer, IEnumerable<string> sheetNames = null) : this()
        {
            Slicer = slicer;
            if (sheetNames != null)
            {
                AvailableOnAllSheets = false;
                AvailableSheets.AddRange(sheetNames);
            }
        }

        public DimensionSlicer Slicer { get; set; }

        public bool AvailableOnAllSheets { get; set; }

        public List<string> AvailableSheets { get; private set; }

        public Margin Margin { get; set; }

        /// <summary>
        /// Height used when the slicers flow vertically.
        /// </summary>
        public float HeightWhenVertical { get; set; }

        /// <summary>
        /// Width used when the slicers flow horizontally.
        /// </summary>
        public float WidthWhenHorizontal { get; set; }

        /// <summary>
        /// Creates the slicer read from XML; overridden where a host needs its own slicer type.
        /// </summary>
        public virtual DimensionSlicer NewSlicer()
        {
            return new DimensionSlicer();
        }

        public bool IsVisibleOnSheet(string sheetName)
        {
            return AvailableOnAllSheets || AvailableSheets.Contains(sheetName);
        }

        /// <summary>
        /// Copies the settings (not the slicer) to dest.
        /// </summary>
        public void CopyTo(WorkbookDimensionSlicer dest)
        {
            dest.AvailableOnAllSheets = AvailableOnAllSheets;
            dest.AvailableSheets.Clear();
            dest.AvailableSheets.AddRange(AvailableSheets);
            dest.Margin = new Margin(Margin);
            dest.HeightWhenVertical = HeightWhenVertical;
            dest.WidthWhenHorizontal = WidthWhenHorizontal;
        }

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("workbookdimensionslicer");
            writer.WriteAttributeString("allsheets", BoolToString(AvailableOnAllSheets));
            writer.WriteAttributeString("heightvert", HeightWhenVertical.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteAttributeString("widthhorz", WidthWhenHorizontal.ToString(System.Globalization.CultureInfo.InvariantCulture));
            Margin.WriteXml(writer);
            AvailableSheets.WriteXml(writer, "sheets", "sheet");
            Slicer?.WriteXml(writer);
            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "workbookdimensionslicer") throw new Exception("Unexpected Node");

            bool isEmpty = reader.IsEmptyElement;
            while (reader.MoveToNextAttribute())
                switch (reader.Name)
                {
                    case "allsheets":
                        AvailableOnAllSheets = IsTrue(reader.Value);
                        break;
                    case "heightvert":
                        HeightWhenVertical = float.Parse(reader.Value, System.Globalization.CultureInfo.InvariantCulture);
                        break;
                    case "widthhorz":
                        WidthWhenHorizontal = float.Parse(reader.Value, System.Globalization.CultureInfo.InvariantCulture);
                        break;
                }
            reader.Read();
            if (isEmpty) return;

            while (true)
            {
                switch (reader.LocalName)
                {
                    case "workbookdimensionslicer":
                        reader.Read();
                        return;
                    case "margin":
                        Margin.ReadXml(reader);
                        break;
                    case "sheets":
                        AvailableSheets.ReadXml(reader, "sheets", "sheet");
                        break;
                    case "dimensionslicer":
                        Slicer = NewSlicer();
                        Slicer.ReadXml(reader);
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }
        }
    }
}
