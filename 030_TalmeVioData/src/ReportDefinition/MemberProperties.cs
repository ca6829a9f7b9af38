using System;
using System.Collections.Generic;
using TalmeVio.Xml.Serialization;
using System.Xml;

namespace TalmeVio.Data.ReportDefinition
{

	/// <summary>
	/// A member property belongs to a level.  The property types available depend on the provider being used.
	/// All providers return a common set of properties which can be depended upon being available (these accociate with the functions GetMemberAs...)
	/// Others can be added on to that, and they are distinguishable by IsSystemProperty property, or by comparing the name to those in SystemProperties.
	/// </summary>
	[System.Diagnostics.DebuggerDisplay("{Name} ({LevelUniqueName})")]
	public class MemberProperty : ReportObject
	{
		/// <summary>
		/// Constructor called from serialisation process.
		/// </summary>
		public MemberProperty()
		{
		}

		/// <summary>
		/// Create from a property metadata dictionary
		/// </summary>
		/// <param name="propMeta"></param>
		public MemberProperty(Dictionary<string, string> propMeta)
		{
			// Throws KeyNotFoundException if either key is missing from the metadata.
			LevelUniqueName = propMeta["LEVEL_UNIQUE_NAME"];
			Name = propMeta["PROPERTY_NAME"];
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="LevelUniqueName"></param>
		/// <param name="Name"></param>
		public MemberProperty(string LevelUniqueName, string Name)
		{
			this.LevelUniqueName = LevelUniqueName;
			this.Name = Name;
		}

		/// <summary>
		/// Gets a reference to the Selection if this property is a child of one. Returns nothing otherwise.
		/// </summary>
		/// <returns></returns>
		public MemberPropertyCollection MemberProperties
		{
			get
			{
				return (this.Parent as MemberPropertyCollection);
			}
		}

		/// <summary>
		/// Indicates whether the property is a core or system property (suitable for request)
		/// Or a normal POST_ suffixed property indicating by TalmeVio usage convention name.
		/// </summary>
		public MemberPropertyTypes MemberPropertyType { get; private set; }

		/// <summary>
		/// The Level unique name of the level this property belongs to.
		/// So like [Dimension].[Hierarchy].[Level]
		/// </summary>
		public string LevelUniqueName { get; set; }

		/// <summary>
		/// The name of the property.
		/// </summary>
		/// <remarks>
		/// Certain ones considered petty built in ( as above ).  All others will be assumed to be TalmeVio POST_ syntax properties
		/// </remarks>
		public string Name
		{
			// Setting Name also sets MemberPropertyType, so the type always matches the current
			// name.
			get
			{
				return m_Name;
			}
			set
			{
				m_Name = value;
				this.MemberPropertyType = IsSystemProperty(m_Name) ? MemberPropertyTypes.System : MemberPropertyTypes.Custom;
			}
		}
		private string m_Name;

		/// <summary>
		/// Write this instance to an XML writer.
		/// </summary>
		/// <param name="writer">XmlWriter.</param>
		public override void WriteXml(XmlWriter writer)
		{
			// Single properties are not serialised by themselves; the collection writes them as
			// "prop" elements.
			throw new NotImplementedException("WriteXml");
		}

		/// <summary>
		/// Read XML from an XMLReader into this instance.
		/// </summary>
		/// <param name="reader">XmlReader to use.</param>
		public override void ReadXml(XmlReader reader)
		{
			throw new NotImplementedException("ReadXml");
		}

		private static List<string> m_SystemProperties;

		static MemberProperty()
		{
			m_SystemProperties = new List<string>();

			m_SystemProperties.Add("CATALOG_NAME");
			m_SystemProperties.Add("CHILDREN_CARDINALITY");
			m_SystemProperties.Add("CUBE_NAME");
			m_SystemProperties.Add("DIMENSION_UNIQUE_NAME");
			m_SystemProperties.Add("HIERARCHY_UNIQUE_NAME");
			m_SystemProperties.Add("IS_DATAMEMBER");
			m_SystemProperties.Add("LEVEL_NUMBER");
			m_SystemProperties.Add("LEVEL_UNIQUE_NAME");
			m_SystemProperties.Add("MEMBER_CAPTION");
			m_SystemProperties.Add("MEMBER_KEY");
			m_SystemProperties.Add("MEMBER_NAME");
			m_SystemProperties.Add("MEMBER_TYPE");
			m_SystemProperties.Add("MEMBER_UNIQUE_NAME");
			m_SystemProperties.Add("PARENT_COUNT");
			m_SystemProperties.Add("PARENT_LEVEL");
			m_SystemProperties.Add("PARENT_UNIQUE_NAME");
		}

		/// <summary>
		/// A shared, changeable list; adding to it changes which names IsSystemProperty treats as
		/// system properties.
		/// </summary>
		public static List<string> SystemProperties
		{
			get
			{
				return m_SystemProperties;
			}
		}

		public static bool IsSystemProperty(string PropName)
		{
			// Case-sensitive, exact match against the names listed in the static constructor.
			return SystemProperties.Contains(PropName);
		}

		/// <summary>
		/// Only the level number and children cardinality are numeric; every other name, including
		/// custom ones, gives Other.
		/// </summary>
		public static DataTypes GetSystemPropertyDataType(string PropName)
		{
			DataTypes RetVal;

			switch (PropName)
			{
				case "LEVEL_NUMBER":
				case "CHILDREN_CARDINALITY":
					RetVal = DataTypes.Numeric;
					break;
				default:
					RetVal = DataTypes.Other;
					break;
			}

			return RetVal;
		}
	}

	/// <summary>
	/// Collection of member properties.
	/// </summary>
	public class MemberPropertyCollection : ReportObjectCollection<MemberProperty>
	{
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="XmlNodeName">XML node name for XML serialisation.</param>
		public MemberPropertyCollection(string XmlNodeName) : base(XmlNodeName)
		{ }

		/// <summary>
		/// Load properties from a string
		/// </summary>
		/// <param name="Props"></param>
		/// <remarks>TalmeVio syntax is that MemberProps in the default cube are of the form @@XL3LEVEL=@@[LevelUniqueName]@@XL3PROPERTY=@@[MembeProperty]@@XL3END@@</remarks>
		private void LoadXL3ReportPropsString(string Props)
		{
			if (string.IsNullOrEmpty(Props))
			{
				return;
			}

			// Parses repeated blocks of L, level unique name, P, property name, E. For
			// "@@XL3LEVEL=@@[A]@@XL3PROPERTY=@@K@@XL3END@@" this gives level "[A]" and property
			// "K".
			string L = "@@XL3LEVEL=@@";
			string P = "@@XL3PROPERTY=@@";
			string E = "@@XL3END@@";

			int x, y, z, y1;
			int j = Props.IndexOf(L, 0);
			while (j > -1)
			{
				x = j + L.Length;
				// If P or E is missing after a level marker, the lengths come out negative and
				// Substring throws.
				z = Props.IndexOf(P, x) + P.Length;

				y = z - P.Length - x;  // How long is the level unique name.
				y1 = Props.IndexOf(E, z) - z; // How long is the property name.

				string LUN = Props.Substring(x, y);
				string Prop = Props.Substring(z, y1);

				MemberProperty NewProp = new MemberProperty();
				NewProp.Name = Prop;
				NewProp.LevelUniqueName = LUN;
				this.Add(NewProp);

				// The search continues after the property name, so the next block is found past
				// the current end marker.
				j = Props.IndexOf(L, z + y1);
			}
		}

		/// <summary>
		/// Write this instance to an XML writer.
		/// </summary>
		/// <param name="writer">XmlWriter to use.</param>
		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement(this.m_XmlNodeName);
			// The "noatat" attribute marks the newer syntax of "prop" child elements; ReadXml
			// treats its absence as the older single string.
			writer.WriteAttributeString("noatat", "1");
			foreach (MemberProperty P in this)
			{
				writer.WriteStartElement("prop");
				writer.WriteAttributeString("level", P.LevelUniqueName);
				writer.WriteAttributeString("name", P.Name);
				writer.WriteEndElement();
			}
			writer.WriteEndElement();
		}

		/// <summary>
		/// Read XML into this instance.
		/// </summary>
		/// <param name="reader">XmlReader to use.</param>
		public override void ReadXml(XmlReader reader)
		{
			// Existing entries are discarded, so reading replaces the collection rather than
			// adding to it.
			Clear();

			if (reader.LocalName != this.m_XmlNodeName) throw new Exception("Unexpected Node");

			bool isEmpty = reader.IsEmptyElement;
			bool oldSyntax = true;
			
			while (reader.MoveToNextAttribute())
			{
				if (reader.Name == "noatat") oldSyntax = false;
			}

			if (isEmpty)
			{
				reader.Read();
				return;
			}

			// In the newer syntax the reader steps into the children. In the older one it stays on
			// the start element, so the whole content is read as one encoded string.
			if (!oldSyntax)
			{
				reader.Read();
			}

			while (true)
			{
				if (reader.LocalName == this.m_XmlNodeName)
				{
					if (reader.IsStartElement())
					{
						// The older syntax loads everything from the text content, and
						// ReadElementContentAsString also moves past the element.
						this.LoadXL3ReportPropsString(reader.ReadElementContentAsString());
						return;
					}
					else
					{
						reader.Read();
						return;
					}

				}
				else if (reader.LocalName == "prop")
				{
					string Name = null;
					string LUN = null;
					while (reader.MoveToNextAttribute())
					{
						if (reader.Name == "level")
						{
							LUN = reader.Value;
						}
						else if (reader.Name == "name")
						{
							Name = reader.Value;
						}
					}
					// An entry is skipped only when both name and level are empty; a property with
					// only one of them is still added.
					if (!string.IsNullOrEmpty(Name) || !string.IsNullOrEmpty(LUN))
					{
						Add(new MemberProperty(LUN, Name));
					}
					// reader.Read moves from the last attribute to the next node, which assumes
					// "prop" elements have no content.
					reader.Read();
				}
				else
				{
					// Any other element ends the read. Skip moves past that element, but the
					// collection's own end element is not consumed here.
					reader.Skip();
					return;
				}
			}
		}
	}
}
