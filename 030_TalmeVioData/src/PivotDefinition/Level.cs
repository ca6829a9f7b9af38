using TalmeVio.Data.Relational;
using System.Linq;
using System.Diagnostics;
using TalmeVio.Xml.Serialization;
using System.Xml;
using System;

namespace TalmeVio.Data.PivotDefinition
{
    /// <summary>
    /// A Level in a Hierarchy
    /// </summary>
    public class LevelCollection : SerialisableObjectCollection<Level>
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public LevelCollection() : base("levels") { }
        /// <summary>
        /// Get a Level by Unique name
        /// </summary>
        /// <param name="un"></param>
        /// <returns></returns>
        public Level this[string un]
        {
            get { return this.FirstOrDefault(l => l.UniqueName == un); }
        }
    }

    /// <summary>
    /// A Level of a Hierarchy.
    /// </summary>
    [DebuggerDisplay("{UniqueName} - {Caption}")]
    public class Level : SerialisableObject
    {
        #region Properties

        /// <summary>
        /// Field that this level represents.
        /// </summary>
        public string Field { get; set; }

        /// <summary>
        /// Calculation type to aply to the field.
        /// </summary>
        public CalculationTypes Calculation { get; set; }

        /// <summary>
        /// Unique name of the level.
        /// </summary>
        public string UniqueName { get; set; }

        /// <summary>
        /// Caption of the level.
        /// </summary>
        public string Caption { get; set; }

        /// <summary>
        /// Allows any key to be specified by the user.
        /// </summary>
        public bool AllowAnyKey { get; set; }

        /// <summary>
        /// Member Properties in this level.
        /// </summary>
        public MemberPropertyCollection MemberProperties { get; private set; }

        #endregion Properties

        #region Ctors

        /// <summary>
        /// Constructor
        /// </summary>
        public Level()
        {
            MemberProperties = new MemberPropertyCollection();
        }

        #endregion Ctors

        /// <summary>
        /// Override the ToString method.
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
            writer.WriteStartElement("level");    // start level
            writer.WriteAttributeString("field", Field);
            writer.WriteAttributeString("calc", ((int)Calculation).ToString());
            writer.WriteAttributeString("un", UniqueName);
            writer.WriteAttributeString("cap", Caption);
            // AllowAnyKey is stored as "anykey" using BoolToString; IsTrue reads it back.
            writer.WriteAttributeString("anykey", BoolToString(AllowAnyKey));
            MemberProperties.WriteXml(writer);
            writer.WriteEndElement();   // level
        }
        /// <summary>
        /// Read xml from reader.
        /// </summary>
        /// <param name="reader"></param>
        public override void ReadXml(XmlReader reader)
        {
            // The caller must place the reader on the level start element.
            if (reader.LocalName != "level") throw new Exception("Unexpected Node");
            bool isEmpty = reader.IsEmptyElement;

            while (reader.MoveToNextAttribute())
            {
                switch (reader.Name)
                {

                    case "field":
                        Field = reader.Value;
                        break;

                    case "calc":
                        // This is an integer cast of the enum with no range check, so a number
                        // that is not defined is kept as is.
                        Calculation = (CalculationTypes)int.Parse(reader.Value);
                        break;

                    case "un":
                        UniqueName = reader.Value;
                        break;

                    case "cap":
                        Caption = reader.Value;
                        break;

                    case "anykey":
                        AllowAnyKey = IsTrue(reader.Value);
                        break;
                }
            }

            if (isEmpty == true)
            {
                reader.Read();
            }
            else
            {
                reader.Read();	// move off level

                // keep going until we hit the end of the level element
                while (true)
                {
                    switch (reader.LocalName)
                    {
                        // Reaching the level end tag means all children have been read; Read moves
                        // past it for the parent collection.
                        case "level":
                            // move off the end</level>
                            reader.Read();	
                            return;

                        case "memprops":
                            MemberProperties.ReadXml(reader);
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
