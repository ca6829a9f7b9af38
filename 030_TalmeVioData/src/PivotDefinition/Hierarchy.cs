using TalmeVio.Data.Relational;
using System.Linq;
using System.Diagnostics;
using TalmeVio.Xml.Serialization;
using System.Xml;
using System;
using System.Xml.Serialization;
using System.Collections.Generic;
using static System.String;
using System.Collections.Concurrent;

namespace TalmeVio.Data.PivotDefinition
{
    /// <summary>
    /// Collection of Hierarchy objects in a Pivot Definition, independent of Dimension.Hierarchies.
    /// </summary>
    public class HierarchyCollection : SerialisableObjectCollection<Hierarchy>
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public HierarchyCollection() : base("hierarchies") { }
        /// <summary>
        /// Get the Hierarchy by unique name
        /// </summary>
        /// <param name="un"></param>
        /// <returns></returns>
        public Hierarchy this[string un]
        {
            get { return this.FirstOrDefault(h => h.UniqueName == un); }
        }
    }


    /// <summary>
    /// A Hierarchy that belongs to the Cube and is a part of a Dimension.Hierarchies.
    /// </summary>
    [DebuggerDisplay("{UniqueName} - {Caption}")]
    public class Hierarchy : SerialisableObject
    {
        #region Properties

        /// <summary>
        /// Unique name of the hierarchy.
        /// </summary>
        public string UniqueName { get; set; }

        /// <summary>
        /// Caption of the hierarchy.
        /// </summary>
        public string Caption { get; set; }

        /// <summary>
        /// Display Folder of the hierarchy.
        /// </summary>
        public string DisplayFolder { get; set; }

        /// <summary>
        /// True if the hierarchy is parent child.
        /// </summary>
        public bool IsParentChild => ParentChildDef != null;


        /// <summary>
        /// Setting this makes IsParentChild true, and Database.Validate then checks the fields it
        /// names.
        /// </summary>
        public ParentChildDef ParentChildDef { get; set; }


        /// <summary>
        /// Collection of Levels that are a part of the Hierarchy.
        /// </summary>
        public LevelCollection Levels { get; private set; }

        /// <summary>
        /// List of members that are added to the Hierarchy in excel.
        /// </summary>
        public List<Member> Members { get; set; }

        #endregion Properties

        #region Ctors

        /// <summary>
        /// Constructor
        /// </summary>
        public Hierarchy()
        {
            Levels = new LevelCollection();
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
            writer.WriteStartElement("hierarchy");    // start hierarchy
            writer.WriteAttributeString("un", UniqueName);
            writer.WriteAttributeString("cap", Caption);
            // DisplayFolder is always written; a null value gives an empty attribute, which reads
            // back as an empty string, not null.
            writer.WriteAttributeString("df", DisplayFolder);

            Levels.WriteXml(writer);

            ParentChildDef?.WriteXml(writer);

            writer.WriteEndElement();   // hierarchy
        }
        /// <summary>
        /// Read xml from reader.
        /// </summary>
        /// <param name="reader"></param>
        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "hierarchy") throw new Exception("Unexpected Node");
            bool isEmpty = reader.IsEmptyElement;
            string field = null;
            CalculationTypes calcType = Relational.CalculationTypes.None;

            // Reset first so that reusing this object for a hierarchy with no parentchilddef
            // element leaves it non-parent-child.
            ParentChildDef = null;

            // Version 2605.24.01 Hierarchy no longer has field and calc 
            while (reader.MoveToNextAttribute())
            {
                switch (reader.Name)
                {

                    // Older files carry field and calc on the hierarchy itself; these are
                    // collected here and turned into a single level below.
                    case "field":
                        field = reader.Value;
                        break;

                    case "calc":
                        // Parsed with the current culture, unlike the invariant parsing in
                        // Database.
                        calcType = (CalculationTypes)int.Parse(reader.Value);
                        break;

                    case "un":
                        UniqueName = reader.Value;
                        break;

                    case "cap":
                        Caption = reader.Value;
                        break;

                    case "df":
                        DisplayFolder = reader.Value;
                        break;
                }
            }
            // Version 2605.24.01 Hierarchy no longer has field and calc, but this is writing 'levels' backwards compatible 
            if (field != null)
            {
                // The synthetic level takes the hierarchy's caption, and its unique name comes
                // from GetMembersLevelUniqueName: "[H]" gives "[H].[Members]".
                Level lvl = new Level
                {
                    Caption = Caption,

                    UniqueName = Metadata.GetMembersLevelUniqueName(UniqueName),
                    Field = field,
                    Calculation = calcType
                };
                // Clearing and then adding keeps exactly one level; a following levels element
                // still goes through Levels.ReadXml.
                Levels.Clear();
                Levels.Add(lvl);
            }

            if (isEmpty == true)
            {
                reader.Read();
            }
            else
            {
                reader.Read();	// move off hierarchy

                // keep going until we hit the end of the hierarchy element
                while (true)
                {
                    switch (reader.LocalName)
                    {
                        case "hierarchy":
                            // move off the end</hierarchy>
                            reader.Read();	
                            return;

                        case "levels":
                            Levels.ReadXml(reader);
                            break;

                        case "parentchilddef":
                            ParentChildDef = new ParentChildDef();
                            ParentChildDef.ReadXml(reader);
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
