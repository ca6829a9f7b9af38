/*
 * Describes query parts that are written to XML. Axis specs hold dimension set specs, and
 * dimension queries and set specs carry dates, merging settings and attribute lists, while
 * Element, Exclude and Filter write their own elements through WriteXml overrides. Nullable dates
 * and enums reach the serializer through string proxy properties paired with ShouldSerialize
 * methods, so an unset value leaves its attribute out. The serializer ignores the raw attribute
 * list and writes the cleaned copy from Attribute.GetAttributesForQuery instead.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace TalmeVio.Data.Lordanor.Queries
{
    /// <summary>
    /// A named attribute with a separate MDX name. Only Name reaches the XML, and the serializer
    /// creates instances through the parameterless constructor.
    /// </summary>
    [Serializable]
    [DebuggerDisplay("{Name}")]
    public class Attribute
    {
        public Attribute()
        {

        }

        public Attribute(string name, string mdxName)
        {
            Name = name;
            MdxName = mdxName;
        }

        [XmlAttribute]
        public string Name { get; set; }

        [XmlIgnore]
        public string MdxName { get; set; }

        /// <summary>
        /// Drops attributes with a null name, maps BaseName and BaseCaption to BaseKey, then keeps
        /// the first attribute for each name. For example, [BaseName, BaseKey, Code] becomes
        /// [BaseKey carrying BaseName's MdxName, Code], because the later BaseKey is dropped as a
        /// duplicate.
        /// </summary>
        internal static List<Attribute> GetAttributesForQuery(IEnumerable<Attribute> attrs)
        {
            //Change from XL3 - eg "BaseName" Sql server version converted to an MdxName with Deref - use the generated name as the BaseKey.
            //This is because the Active Query column navigation does not support Deref
            //ordering by the deref version of the name can give a different order to ordering done on BaseKey - so members and completion would not be in the same order
            return attrs.Where(x => x.Name != null)
                .Select(ConvertCalculatedAttribute)
                .Distinct(new AttributeNameEqualityComparer())
                .ToList();
        }

        /// <summary>
        /// Returns a new Attribute for the mapped names instead of changing the one passed in, so
        /// the caller's Attributes list keeps BaseName and BaseCaption as they were; other
        /// attributes pass through as the same instance.
        /// </summary>
        private static Attribute ConvertCalculatedAttribute(Attribute attr)
        {
            switch (attr.Name)
            {
                case "BaseName":
                case "BaseCaption":
                    //replace the name with BaseKey - we could use MdxName of the same 
                    return new Attribute("BaseKey", attr.MdxName);

                default:
                    return attr;
            }
        }

        /// <summary>
        /// Compares names case-sensitively, so BaseKey and baseKey count as different attributes; a
        /// null name hashes to zero.
        /// </summary>
        private class AttributeNameEqualityComparer : IEqualityComparer<Attribute>
        {
            public bool Equals(Attribute x, Attribute y)
            {
                return string.Equals(x.Name, y.Name, StringComparison.Ordinal);
            }

            public int GetHashCode(Attribute obj)
            {
                return obj.Name?.GetHashCode() ?? 0;
            }
        }
    }

    /// <summary>
    /// Base for axis specifications; each entry of Dimensions is written as a Dimension element,
    /// while XL3AddedDimension stays out of the XML.
    /// </summary>
    [Serializable]
    public class AxisSpec
    {
        [XmlIgnore]
        public bool XL3AddedDimension { get; set; }

        [XmlElement("Dimension")]
        public List<DimensionSetSpec> Dimensions { get; set; } = new List<DimensionSetSpec>();
    }

    [Serializable]
    public class QueryAxisSpec : AxisSpec
    {
        [XmlIgnore]
        public bool NonEmpty { get; set; }

        /// <summary>
        /// Serialized inverse of NonEmpty: reading the XML sets NonEmpty to the opposite value, so
        /// an axis written with IncludeEmpty false comes back with NonEmpty true.
        /// </summary>
        [XmlAttribute]
        public bool IncludeEmpty
        {
            get => !NonEmpty;
            set => NonEmpty = !value;
        }

        /// <summary>
        /// Minus one marks an unset index; ShouldSerializeIndex leaves the attribute out for any
        /// value below zero.
        /// </summary>
        [XmlAttribute] public int Index { get; set; } = -1;

        [XmlAttribute] public JoinTypes JoinType { get; set; }

        public bool ShouldSerializeIndex()
        {
            return Index > -1;
        }
    }

    [Serializable]
    public class DimensionQuery : IQueryPartWithEffectiveDate
    {
        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public string Dimension { get; set; }

        [XmlAttribute]
        public string Hierarchy { get; set; }

        [XmlIgnore]
        public DateTime? EffectiveDate { get; set; }

        /// <summary>
        /// The EffectiveDateString getter reads EffectiveDate.Value, so it is only valid when a
        /// date is set; returning false here keeps the serializer from reading it when
        /// EffectiveDate is null.
        /// </summary>
        public bool ShouldSerializeEffectiveDateString()
        {
            return EffectiveDate != null;
        }

        /// <summary>
        /// Dates are written as eight digits in yyyyMMdd form with the invariant culture, so any
        /// time of day is dropped on write and reading accepts only that exact format.
        /// </summary>
        [XmlAttribute(AttributeName = "EffectiveDate")]
        public string EffectiveDateString
        {
            get => EffectiveDate.Value.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            set => EffectiveDate = DateTime.ParseExact(value, "yyyyMMdd", CultureInfo.InvariantCulture);
        }

        [XmlIgnore]
        public List<Attribute> Attributes { get; set; } = new List<Attribute>();

        /// <summary>
        /// Rebuilt from Attributes on every read, so the XML shows the mapped and de-duplicated
        /// list while Attributes itself is left unchanged.
        /// </summary>
        [XmlArray("Attributes")]
        [XmlArrayItem("Attribute")]
        public List<Attribute> AttributesForQuery => Attribute.GetAttributesForQuery(Attributes);

        /// <summary>
        /// Builds the filtered list again just to count it; a list whose entries all have null
        /// names also produces no element.
        /// </summary>
        public bool ShouldSerializeAttributesForQuery()
        {
            return AttributesForQuery.Count > 0;
        }

        [XmlAttribute]
        public string Source { get; set; } = "AppDb";

        public HierarchicalSpec QuerySpec { get; set; } = new HierarchicalSpec();
    }

    [Serializable]
    [DebuggerDisplay("{Dimension} - {Hierarchy}")]
    public class DimensionSetSpec : IQueryPartWithEffectiveDate
    {
        [XmlAttribute]
        public string Dimension { get; set; }

        [XmlAttribute]
        public string Hierarchy { get; set; }

        [XmlIgnore]
        public DateTime? EffectiveDate { get; set; }

        public bool ShouldSerializeEffectiveDateString()
        {
            return EffectiveDate != null;
        }

        [XmlAttribute(AttributeName = "EffectiveDate")]
        public string EffectiveDateString
        {
            get => EffectiveDate.Value.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            set => EffectiveDate = DateTime.ParseExact(value, "yyyyMMdd", CultureInfo.InvariantCulture);
        }

        [XmlIgnore]
        public MemberMergingModes? MemberMergingMode { get; set; }

        public bool ShouldSerializeMemberMergingModeString()
        {
            return MemberMergingMode.HasValue;
        }

        [XmlAttribute(AttributeName = "MemberMergingMode")]
        public string MemberMergingModeString
        {
            get { return MemberMergingMode?.ToString(); }
            // A null or empty string clears the mode, so an empty attribute reads back as unset
            // instead of being parsed.
            set => MemberMergingMode = value.IsNullOrEmpty() ? (MemberMergingModes?)null : value.ParseEnum<MemberMergingModes>();
        }

        [XmlIgnore]
        public DateTime? MemberMergingEffectiveDate { get; set; }

        public bool ShouldSerializeMemberMergingEffectiveDateString()
        {
            return MemberMergingEffectiveDate != null;
        }

        [XmlAttribute(AttributeName = "MemberMergingEffectiveDate")]
        public string MemberMergingEffectiveDateString
        {
            get => MemberMergingEffectiveDate.Value.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            set => MemberMergingEffectiveDate = DateTime.ParseExact(value, "yyyyMMdd", CultureInfo.InvariantCulture);
        }

        [XmlIgnore]
        public List<Attribute> Attributes { get; set; } = new List<Attribute>();

        [XmlArray("Attributes")]
        [XmlArrayItem("Attribute")]
        public List<Attribute> AttributesForQuery => Attribute.GetAttributesForQuery(Attributes);

        public bool ShouldSerializeAttributesForQuery()
        {
            return AttributesForQuery.Count > 0;
        }

        public HierarchicalSpec QuerySpec { get; set; } = new HierarchicalSpec();
    }

    /// <summary>
    /// Hierarchy is omitted when null or empty and DrillType when it is None, so a plain member
    /// writes only Dimension and Name.
    /// </summary>
    [DebuggerDisplay("{Dimension} - {Hierarchy} - {Name}")]
    public class DrillMember
    {
        [XmlAttribute]
        public string Dimension { get; set; }

        public bool ShouldSerializeHierarchy()
        {
            return !Hierarchy.IsNullOrEmpty();
        }

        [XmlAttribute]
        public string Hierarchy { get; set; }

        [XmlAttribute]
        public string Name { get; set; }

        public bool ShouldSerializeDrillType()
        {
            return DrillType != DrillTypes.None;
        }

        [XmlAttribute]
        public DrillTypes DrillType { get; set; }
    }

    [Serializable]
    [DebuggerDisplay("{Name} - {Relationship}")]
    public class Element : HierarchicalSpecObject
    {
        public int? Key { get; set; }

        public string Name { get; set; }

        public string Tag { get; set; }


        public RelationshipTypes Relationship { get; set; }

        public int? Count { get; set; }

        public int? FromLevel { get; set; }

        public int? ToLevel { get; set; }


        /// <summary>
        /// Writes one identifying attribute, picked in the order Key, Name, Tag; with Key 5 and
        /// Name both set, only Key="5" appears. Relationship is always written, and the optional
        /// numbers use the invariant culture.
        /// </summary>
        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("Element");
            if (Key != null)
                writer.WriteAttributeString("Key", Key.Value.ToString(CultureInfo.InvariantCulture));
            else if (Name != null)
                writer.WriteAttributeString("Name", Name);
            else if (Tag != null)
                writer.WriteAttributeString("Tag", Tag);
            writer.WriteAttributeString("Relationship", Relationship.ToString());
            if (Count != null)
                writer.WriteAttributeString("Count", Count.Value.ToString(CultureInfo.InvariantCulture));
            if (FromLevel != null)
                writer.WriteAttributeString("FromLevel", FromLevel.Value.ToString(CultureInfo.InvariantCulture));
            if (ToLevel != null)
                writer.WriteAttributeString("ToLevel", ToLevel.Value.ToString(CultureInfo.InvariantCulture));

            writer.WriteEndElement();
        }
    }

    [Serializable]
    public class Exclude : HierarchicalSpec
    {
        /// <summary>
        /// Wraps each child spec's own output in an Exclude element, keeping the children in
        /// enumeration order.
        /// </summary>
        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("Exclude");
            foreach (var spec in this)
                spec.WriteXml(writer);
            writer.WriteEndElement();
        }
    }

    [Serializable]
    [DebuggerDisplay("{Property} - {Relationship} - {Value}")]
    public class Filter : HierarchicalSpec
    {
        public string Property { get; set; }

        public string Relationship { get; set; }

        public string Value { get; set; }

        /// <summary>
        /// Property, Relationship and Value are written before any child specs, because XmlWriter
        /// needs an element's attributes ahead of its content.
        /// </summary>
        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("Filter");

            writer.WriteAttributeString("Property", Property);
            writer.WriteAttributeString("Relationship", Relationship);
            writer.WriteAttributeString("Value", Value);

            foreach (var spec in this)
                spec.WriteXml(writer);

            writer.WriteEndElement();
        }
    }
}
