/*
 * Models members chosen for drill-down: a plain drilled member carries a unique name and a level,
 * and the asymmetric form adds the unique names of the outer members it applies under. Only names
 * reach XML and the level is not written, so the readers set it to -1 in place of the level it
 * held. Plain members sort by level and are equal by name; asymmetric ones are equal by name plus
 * outer-member set. Two collections, named by the XML node passed in, hold each kind.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data.ReportDefinition
{
    /// <summary>
    /// Member to be drilled into
    /// </summary>
    public class DrilledMember : SerialisableObject, IComparable<DrilledMember>, IReportObject, IEquatable<DrilledMember>
    {
        public DrilledMember()
        {
        }

        public DrilledMember(int lvl, string un)
        {
            Level = lvl;
            UniqueName = un;
        }

        public string UniqueName { get; set; }

        public int Level { get; set; }

        /// <summary>
        /// Orders by level only, so level 2 sorts before level 3 and members at the same level
        /// compare as equal whatever their names.
        /// </summary>
        public int CompareTo(DrilledMember other)
        {
            return Level.CompareTo(other.Level);
        }

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteElementString("uniquename", UniqueName);
        }

        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "uniquename") throw new Exception("Unexpected Node");
            // An empty uniquename element returns early, leaving both the name and the level as
            // they were.
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }

            UniqueName = reader.ReadElementContentAsString();
            Level = -1;
        }

        public IReportObject Parent { get; set; }

        /// <summary>
        /// Equality ignores level: two drills of the same unique name at levels 1 and -1 are equal.
        /// </summary>
        public bool Equals(DrilledMember other)
        {
            return UniqueName == other.UniqueName;
        }
    }

    public class DrilledMemberAsymmetric : DrilledMember, IEquatable<DrilledMemberAsymmetric>
    {
        public DrilledMemberAsymmetric()
        {
        }

        public DrilledMemberAsymmetric(int lvl, string un, string[] outerMembers)
            : base(lvl, un)
        {
            OuterMembers = outerMembers;
        }

        public string[] OuterMembers { get; set; }

        public bool Equals(DrilledMemberAsymmetric other)
        {
            // Outer members are compared without regard to order, so outers A,B match B,A when the
            // unique names also match.
            return UniqueName == other.UniqueName &&
                   OuterMembers.Length == other.OuterMembers.Length &&
                   OuterMembers.All(s => other.OuterMembers.Contains(s));
        }

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("drillmemasym");
            writer.WriteAttributeString("uniquename", UniqueName);

            // The outermembers wrapper is written only when there is at least one outer member;
            // the reader turns a missing wrapper into an empty array.
            if (OuterMembers.Length != 0)
            {
                writer.WriteStartElement("outermembers");
                foreach (string om in OuterMembers)
                {
                    writer.WriteElementString("uniquename", om);
                }
                writer.WriteEndElement();
            }

            writer.WriteEndElement();
        }


        public override void ReadXml(XmlReader reader)
        {
            Level = -1;

            if (reader.LocalName != "drillmemasym") throw new Exception("Unexpected Node");

            // Check attributes for uniquename
            bool isEmpty = reader.IsEmptyElement;
            while (reader.MoveToNextAttribute())
            {
                if (reader.Name == "uniquename")
                {
                    UniqueName = reader.Value;
                }
            }

            if (isEmpty)
            {
                OuterMembers = new string[0];
                reader.Read();
                return;
            }

            reader.Read();

            // Flips on the outermembers start tag and back on its end tag, so only uniquename
            // elements between them are kept; two inside the wrapper give a two-entry
            // OuterMembers.
            bool outerItem = false;

            List<string> outers = new List<string>();

            while (true)
            {
                switch (reader.LocalName)
                {
                    case "drillmemasym":
                        OuterMembers = outers.ToArray();
                        reader.Read();
                        return;

                    case "outermembers":
                        outerItem = !outerItem;
                        reader.Read();
                        break;

                    case "uniquename":
                        if (outerItem)
                        {
                            outers.Add(reader.ReadElementContentAsString());
                        }
                        else
                        {
                            reader.Skip();
                        }
                        break;

                    default:
                        reader.Skip();
                        break;
                }
            }
        }
    }

    public class DrilledMemberCollection : ReportObjectCollection<DrilledMember>
    {
        public DrilledMemberCollection(string XmlNodeName)
            : base(XmlNodeName)
        {
        }
    }

    public class DrilledMemberAsymmetricCollection : ReportObjectCollection<DrilledMemberAsymmetric>
    {
        public DrilledMemberAsymmetricCollection(string XmlNodeName)
            : base(XmlNodeName)
        {
        }
    }
}
