using System.Diagnostics;
using TalmeVio.Xml.Serialization;
using System;
using System.Xml;

namespace TalmeVio.Data.PivotDefinition
{
    /// <summary>
    /// Collection of Measure objects
    /// </summary>
    public class MeasureCollection : SerialisableObjectCollection<Measure>
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public MeasureCollection() : base("measures") { }
    }

    /// <summary>
    /// A Measure for the Cube.
    /// </summary>
    [DebuggerDisplay("{UniqueName} - {Caption}")]
    public class Measure : SerialisableObject
    {
        #region Properties

        /// <summary>
        /// Field that this Measure represents.
        /// </summary>
        public string Field { get; set; }

        /// <summary>
        /// Aggregation type of this measure.
        /// </summary>
        public AggregateTypes Aggregate { get; set; }

        /// <summary>
        /// Format string for this measure.
        /// </summary>
        public string FormatString { get; set; }

        /// <summary>
        /// Unique name of the measure.
        /// </summary>
        public string UniqueName { get; set; }

        /// <summary>
        /// Caption of the measure.
        /// </summary>
        public string Caption { get; set; }

        /// <summary>
        /// Display folder for the measure.
        /// </summary>
        public string DisplayFolder { get; set; }

        /// <summary>
        /// Description of the measure.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Visible property of the measure, true if visible.
        /// </summary>
        public bool Visible { get; set; }

        /// <summary>
        /// Null Processing option, defaults to <see cref="NullProcessing.Automatic"/>
        /// </summary>
        public NullProcessing NullProcessing { get; set; }

        #endregion Properties

        #region Ctors

        /// <summary>
        /// Constructor
        /// </summary>
        public Measure()
        {
            // Visible and NullProcessing default here; they keep these values when the XML lacks
            // "vis" or "nullproc".
            Visible = true; // Default to visible.
            NullProcessing = NullProcessing.Automatic;
        }

        #endregion Ctors

        /// <summary>
        /// Overriden ToString method.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return Caption;
        }

        /// <summary>
        /// Write xml to the writer.
        /// </summary>
        /// <param name="writer"></param>
        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("measure");  // start measure
            writer.WriteAttributeString("field", Field);
            writer.WriteAttributeString("agg", ((int)Aggregate).ToString());
            writer.WriteAttributeString("un", UniqueName);
            writer.WriteAttributeString("cap", Caption);
            // FormatString and DisplayFolder are always written; a null value comes back as an
            // empty string.
            writer.WriteAttributeString("fmt", FormatString);
            writer.WriteAttributeString("df", DisplayFolder);
            writer.WriteAttributeString("vis", BoolToString(Visible));
            writer.WriteAttributeString("nullproc", ((int)NullProcessing).ToString());
            // The writer stores the description as an attribute; the reader accepts it as an
            // attribute or as a "desc" child element.
            if (string.IsNullOrEmpty(Description) == false)
            {
                writer.WriteAttributeString("desc", Description);
            }
            writer.WriteEndElement();   // measure
        }
        /// <summary>
        /// Read xml from reader.
        /// </summary>
        /// <param name="reader"></param>
        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "measure") throw new Exception("Unexpected Node");
            bool isEmpty = reader.IsEmptyElement;

            while (reader.MoveToNextAttribute())
            {
                switch (reader.Name)
                {
                    case "field":
                        Field = reader.Value;
                        break;

                    case "agg":
                        // Aggregate is read as the raw enum integer; Validate checks only Sum,
                        // Min, Max and Avg for type.
                        Aggregate = (AggregateTypes)int.Parse(reader.Value);
                        break;

                    case "un":
                        UniqueName = reader.Value;
                        break;

                    case "cap":
                        Caption = reader.Value;
                        break;

                    case "fmt":
                        FormatString = reader.Value;
                        break;

                    case "df":
                        DisplayFolder = reader.Value;
                        break;

                    case "vis":
                        Visible = IsTrue(reader.Value);
                        break;

                    case "nullproc":
                        NullProcessing = (NullProcessing)int.Parse(reader.Value);
                        break;

                    case "desc":
                        Description = reader.Value;
                        break;
                }
            }

            if (isEmpty == true)
            {   // move off Empty Measure
                reader.Read();
            }
            else
            {
                reader.Read();	// move off measure

                // keep going until we hit the end of the measure element
                while (true)
                {
                    switch (reader.LocalName)
                    {
                        case "measure":
                            // move off the end
                            reader.Read();	
                            return;

                        case "desc":
                            // ReadElementContentAsString moves past the desc element itself, so no
                            // further Read is needed.
                            Description = reader.ReadElementContentAsString();
                            break;

                        default:
                            reader.Skip();
                            break;
                    }
                }
            }
        }
    }
}
