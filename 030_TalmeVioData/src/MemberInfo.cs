/*
 * Describes one member of a result: unique name, caption, level, display flags, optional
 * properties and a kind. Its flag properties test bits of DisplayInfo through
 * MemberDisplay.IsFlagSet, and its kind predicates compare MemberType against fixed sets of enum
 * values. Equality rests on the unique name alone. The struct writes itself as a "memberinfo" XML
 * element and rebuilds itself from one. The Xml property routes through SerialisableObject using a
 * boxed copy, so the read result can be copied back into this value.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using TalmeVio.Data.Access;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data
{
    [DebuggerDisplay("{UniqueName}")]
    public struct MemberInfo : IEquatable<MemberInfo>, ISerialisableObject, IXmlSerializable
    {
        /// <summary>
        /// Kinds are stored in XML as their integer position in the "mt" attribute, so inserting or
        /// reordering values changes how stored XML is read back.
        /// </summary>
        public enum MemberTypes
        {
            Member,             // Drill enabled, can only be Cube members
            ClientCalculation,  // No link, can be full WITH member or client calculated or a member function extracted to the client
            MicroChartMemberWithLink, // Link enabled, has MicroChart query handler
            ClientSubtotal,     // Result of subtotal function executed on the client
            MicroChartMember,     // Drill enbled, has MicroChart query handler
            CubeSubtotal,       // Result of subtotal function executed on the cube, i.e. VISTOTALS
            WithMember,          // Legacy, CUBED-3473. Gets reconstructed into a ClientCalculation
            Null,
            SensitiveCalculatedMember,
            ClientCalculatedMember,
            InCellChart
        }

        /// <summary>
        /// All fields are readonly; a value changes only by whole replacement, which ReadXml and
        /// the Xml setter do by assigning to this.
        /// </summary>
        private readonly string m_UniqueName;
        private readonly string m_Caption;
        private readonly int m_LevelNumber;
        private readonly string m_LevelName;
        private readonly MemberDisplayInfo m_DisplayInfo;
        private readonly PropertyCollection m_Props;
        private readonly MemberTypes m_MemberType;
        
        /// <summary>
        /// Defaults the kind to Member and leaves LevelName null; use the seven-argument
        /// constructor when a level name is known.
        /// </summary>
        public MemberInfo(string UniqueName, string Caption, int LevelNumber, MemberDisplayInfo DisplayInfo, PropertyCollection Props)
        {
            m_UniqueName = UniqueName;
            m_Caption = Caption;
            m_LevelNumber = LevelNumber;
            m_LevelName = null;
            m_DisplayInfo = DisplayInfo;
            m_Props = Props;
            m_MemberType = MemberTypes.Member;
        }

        /// <summary>
        /// Same as the five-argument constructor but with an explicit kind; LevelName is still
        /// null.
        /// </summary>
        public MemberInfo(string UniqueName, string Caption, int LevelNumber, MemberDisplayInfo DisplayInfo, PropertyCollection Props, MemberTypes MemberType)
        {
            m_UniqueName = UniqueName;
            m_Caption = Caption;
            m_LevelNumber = LevelNumber;
            m_LevelName = null;
            m_DisplayInfo = DisplayInfo;
            m_Props = Props;
            m_MemberType = MemberType;
        }

        public MemberInfo(string UniqueName, string Caption, int LevelNumber, string LevelName, MemberDisplayInfo DisplayInfo, PropertyCollection Props, MemberTypes MemberType)
        {
            m_UniqueName = UniqueName;
            m_Caption = Caption;
            m_LevelNumber = LevelNumber;
            m_LevelName = LevelName;
            m_DisplayInfo = DisplayInfo;
            m_Props = Props;
            m_MemberType = MemberType;

        }

        public string UniqueName
        {
            get
            {
                return m_UniqueName;
            }
        }

        public string Caption
        {
            get
            {
                return m_Caption;
            }
        }

        public int LevelNumber
        {
            get
            {
                return m_LevelNumber;
            }
        }

        public string LevelName
        {
            get
            {
                return m_LevelName;
            }
        }

        public MemberDisplayInfo DisplayInfo
        {
            get
            {
                return m_DisplayInfo;
            }
        }

        /// <summary>
        /// Each of the four flag properties reads one bit of DisplayInfo, so they change only when
        /// a new DisplayInfo value is supplied.
        /// </summary>
        public bool HasChildren
        {
            get
            {
                return MemberDisplay.IsFlagSet(DisplayInfo, MemberDisplayInfo.HasChildren);
            }
        }

        public bool IsDrilled
        {
            get
            {
                return MemberDisplay.IsFlagSet(DisplayInfo, MemberDisplayInfo.IsDrilled);
            }
        }

        public bool ParentSameAsPrev
        {
            get
            {
                return MemberDisplay.IsFlagSet(DisplayInfo, MemberDisplayInfo.ParentSameAsPrev);
            }
        }

        public bool IsWriteable
        {
            get
            {
                return MemberDisplay.IsFlagSet(DisplayInfo, MemberDisplayInfo.IsWriteable);
            }
        }

        public PropertyCollection Props
        {
            get
            {
                return m_Props;
            }
        }

        public MemberTypes MemberType
        {
            get
            {
                return m_MemberType;
            }
        }

        /// <summary>
        /// Is this a member, not subtotal, clicking yields information on the member
        /// </summary>
        public bool IsSelectableMember
        {
            get
            {
                // Only the Member and MicroChartMember kinds count; subtotals, client calculations
                // and the remaining kinds return false.
                return MemberType == MemberTypes.Member || MemberType == MemberTypes.MicroChartMember;
            }
        }

        /// <summary>
        /// Is there meaningful lookup data behind this member?
        /// </summary>
        public bool IsLinkedMember
        {
            get
            {
                return MemberType == MemberTypes.ClientCalculation || MemberType == MemberTypes.MicroChartMemberWithLink;
            }
        }

        /// <summary>
        /// Is this member find happened client-side.
        /// </summary>
        public bool IsMicroChartMember
        {
            get
            {
                return MemberType == MemberTypes.MicroChartMember || MemberType == MemberTypes.MicroChartMemberWithLink;
            }
        }

        /// <summary>
        /// Is this subtotal/member data calculated client-side.
        /// </summary>
        public bool IsClientMember
        {
            get
            {
                return MemberType == MemberTypes.MicroChartMember || MemberType == MemberTypes.MicroChartMemberWithLink || MemberType == MemberTypes.ClientSubtotal;
            }
        }

        /// <summary>
        /// Is this subtotal/member data calculated cube-side.
        /// </summary>
        public bool IsCubeMember
        {
            get
            {
                // The kind predicates overlap: MicroChartMember is true for IsSelectableMember,
                // IsMicroChartMember, IsClientMember and IsCubeMember at once. WithMember counts
                // as cube-side here.
                return MemberType == MemberTypes.Member || MemberType == MemberTypes.MicroChartMember || MemberType == MemberTypes.CubeSubtotal || MemberType == MemberTypes.WithMember;
            }
        }

        /// <summary>
        /// Is this a subtotal, not a member, clicking yields information on the aggregated members
        /// </summary>
        public bool IsSubtotal
        {
            get
            {
                return MemberType == MemberTypes.ClientSubtotal || MemberType == MemberTypes.CubeSubtotal;
            }
        }

        #region IEquatable
        /// <summary>
        /// Uses ordinal, case-sensitive string comparison of UniqueName only, so members that
        /// differ in caption, level, flags or kind still compare equal.
        /// </summary>
        public bool Equals(MemberInfo other)
        {
            return UniqueName == other.UniqueName;
        }
        #endregion

        #region Serialisation

        public string Xml
        {
            get
            {
                return SerialisableObject.GetXml(this);
            }
            set
            {
                // SetXml takes an interface, so the struct is boxed and any changes land in that
                // box. Unboxing and assigning back to this carries them into this value; passing
                // this directly would lose them.
                ISerialisableObject boxed = this;
                SerialisableObject.SetXml(boxed, value);
                this = (MemberInfo)boxed;
            }
        }

        public void LoadXml(string Path)
        {
            throw new NotImplementedException();
        }

        public void SaveXml(string Path)
        {
            throw new NotImplementedException();
        }

        public XmlSchema GetSchema()
        {
            return null;
        }


        /// <summary>
        /// Expects the reader on a memberinfo start element; on any other node it returns without
        /// moving the reader or changing this. Values are gathered into locals and this is assigned
        /// once, after the closing tag has been consumed.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "memberinfo")
            {
                return;
            }

            // These defaults stand for absent attributes: null strings, level 0, DisplayInfo.None,
            // kind Member and no property collection.
            string uniqueName = null;
            string caption = null;
            string levelName = null;
            int levelNumber = 0;
            MemberDisplayInfo displayInfo = MemberDisplayInfo.None;
            MemberTypes memberType = MemberInfo.MemberTypes.Member;
            PropertyCollection props = null;

            // IsEmptyElement must be captured before moving onto the attributes, because on an
            // attribute node it reports false.
            bool isEmpty = reader.IsEmptyElement;

            //// Read the attributes
            while (reader.MoveToNextAttribute())
            {
                // Unknown attribute names are ignored. "ln", "di" and "mt" go through int.Parse
                // with the invariant culture, so a non-numeric value throws FormatException. The
                // enum casts accept any integer, including ones with no named value.
                switch (reader.LocalName)
                {
                    case "un":
                        uniqueName = reader.Value;
                        break;

                    case "cap":
                        caption = reader.Value;
                        break;

                    case "lun":
                        levelName = reader.Value;
                        break;

                    case "ln":
                        levelNumber = int.Parse(reader.Value, CultureInfo.InvariantCulture);
                        break;
                    
                    case "di":
                        displayInfo = (MemberDisplayInfo)int.Parse(reader.Value, CultureInfo.InvariantCulture);
                        break;

                    case "mt":
                        memberType = (MemberInfo.MemberTypes)int.Parse(reader.Value, CultureInfo.InvariantCulture);
                        break;
                }
            }

            if (isEmpty)
            {
                // For a self-closing memberinfo, a single Read from the attribute position moves
                // past the whole element.
                reader.Read();
                this = new MemberInfo(uniqueName, caption, levelNumber, levelName, displayInfo, props, memberType);
                return;
            }

            //// Read the child elements
            reader.Read();
            // The Read above moved from the attributes to the first child. The loop then
            // dispatches on each node's name until it meets the closing memberinfo tag.
            while (true)
            {
                switch (reader.LocalName)
                {
                    // Reached on the end tag, whose LocalName is also "memberinfo"; Read moves
                    // past it before the value is built.
                    case "memberinfo":
                        reader.Read();
                        this = new MemberInfo(uniqueName, caption, levelNumber, levelName, displayInfo, props, memberType);
                        return;

                    case "props":
                        // Any props element yields a non-null collection, so an empty props
                        // element reads back as an empty collection, while a missing one leaves
                        // Props null.
                        props = new PropertyCollection();

                        if (reader.IsEmptyElement)
                        {
                            reader.Read();
                            continue;
                        }

                        reader.Read();
                        // Each p is expected to be a self-closing element carrying k, v, ot and os
                        // attributes. One Read per p reaches the next sibling. The loop ends on
                        // the first node not named p, normally the closing props tag consumed by
                        // the Read below.
                        while (reader.LocalName == "p")
                        {
                            //// Attributes
                            string key = reader.GetAttribute("k");
                            string value = reader.GetAttribute("v");
                            string objectType = reader.GetAttribute("ot");
                            string objectString = reader.GetAttribute("os");

                            // GetObject rebuilds the property's object from the type and string
                            // pair that WriteXml produced with GetObjectString.
                            object properyValue = objectString.GetObject(objectType);
                            props.Add(key, value, properyValue);
                            reader.Read();
                        }

                        //// Close property collection
                        reader.Read();
                        continue;

                    default:
                        // Skip moves past an unrecognised node together with its children.
                        reader.Skip();
                        break;
                }
            }
        }

        public void WriteXml(XmlWriter writer)
        {
            // All six attributes are written every time; numbers and enum values are written as
            // invariant-culture integers, e.g. kind CubeSubtotal becomes mt="5".
            writer.WriteStartElement("memberinfo");

            //// Attributes
            writer.WriteAttributeString("un", UniqueName);
            writer.WriteAttributeString("cap", Caption);
            writer.WriteAttributeString("lun", LevelName);
            writer.WriteAttributeString("ln", LevelNumber.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("di", ((int)DisplayInfo).ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("mt", ((int)MemberType).ToString(CultureInfo.InvariantCulture));

            // A null or empty Props writes no props element, so either case reads back with Props
            // null.
            if (Props != null)
            {
                if (Props.Count > 0)
                {
                    writer.WriteStartElement("props");

                    foreach (var kvp in Props)
                    {
                        string key = kvp.Key, value = kvp.Value;
                        string objectType;
                        // Each property's object is fetched again by key through GetValue and
                        // turned into a type name plus string, which ReadXml passes to GetObject.
                        string objectString = Props.GetValue(key).GetObjectString(out objectType);

                        writer.WriteStartElement("p");
                        writer.WriteAttributeString("k", key);
                        writer.WriteAttributeString("v", value);
                        writer.WriteAttributeString("ot", objectType);
                        writer.WriteAttributeString("os", objectString);
                        writer.WriteEndElement();
                    }

                    writer.WriteEndElement();
                }
            }

            writer.WriteEndElement();
        }
        #endregion
    }
}
