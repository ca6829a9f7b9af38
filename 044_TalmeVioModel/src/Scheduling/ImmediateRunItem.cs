/*
 * Base for items queued to run immediately. It records which kind an item is, gives each instance
 * a new Guid, and writes the subclass content inside an element whose name the subclass supplies.
 * Each subclass does its own reading.
 */
namespace TalmeVio.Model.Scheduling
{
	using System;
	using System.Xml;
	using TalmeVio.Xml.Serialization;

	public abstract class ImmediateRunItem : SerialisableObject, IGuidObject
	{
		public enum ImmediateRunItemType
		{
			Schedule,
			Email
		}

		protected ImmediateRunItem(ImmediateRunItemType type)
		{
			this.Type = type;
			this.Guid = System.Guid.NewGuid();
		}
		public ImmediateRunItemType Type { get; private set; }
		
		#region IGuidObject Members

		public Guid Guid { get; private set; }
		#endregion

		/// <summary>
		/// Skips the current element with all its descendants, so subclass read loops can ignore
		/// unknown children.
		/// </summary>
		protected void ReadUnknownImmediateRunItemElement(XmlReader reader)
		{
			// Recover by just ignoring.
			reader.Skip();
		}

		protected abstract string GetXmlElementName();
		/// <summary>
		/// Writes this out to XML (Must not call Writer.WriteStartElement or WriteEndElement)
		/// </summary>
		protected abstract void WriteAdditionalXml(XmlWriter writer);

		#region IXmlSerializable Members
		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement(GetXmlElementName());
			WriteAdditionalXml(writer);
			writer.WriteEndElement();
		}
		#endregion
	}
}
