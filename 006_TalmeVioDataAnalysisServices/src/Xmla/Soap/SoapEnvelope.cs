using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

using TalmeVio.Xml.Serialization;
using TalmeVio.Xml.Soap;

namespace TalmeVio.Data.AnalysisServices.Xmla.Soap
{
	/// <summary>
	/// A SOAP 1.1 request envelope: its headers, then its body elements. Only written; responses
	/// are read by XmlaConnection as they stream in.
	/// </summary>
	public class SoapEnvelope : SerialisableObject
	{
		internal const string SoapNamespace = "http://schemas.xmlsoap.org/soap/envelope/";
		internal const string XmlaNamespace = "urn:schemas-microsoft-com:xml-analysis";

		public List<SoapHeader> Headers { get; } = new List<SoapHeader>();

		public List<SoapBody> Body { get; } = new List<SoapBody>();

		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement("soap", "Envelope", SoapNamespace);
			if (Headers.Count > 0)
			{
				writer.WriteStartElement("Header", SoapNamespace);
				foreach (var h in Headers)
					h.WriteXml(writer);
				writer.WriteEndElement();
			}
			writer.WriteStartElement("Body", SoapNamespace);
			foreach (var b in Body)
				b.WriteXml(writer);
			writer.WriteEndElement();
			writer.WriteEndElement();
		}

		public override void ReadXml(XmlReader reader)
		{
			throw new NotSupportedException();
		}

		internal static string ToXmlaString(object value)
		{
			if (value is bool b)
				return b ? "true" : "false";
			return Convert.ToString(value, CultureInfo.InvariantCulture);
		}
	}

	/// <summary>
	/// The XMLA session headers: BeginSession, Session (with its id) and EndSession.
	/// </summary>
	public abstract class XmlaSessionHeaderBase : SoapHeader
	{
		protected abstract string ElementName { get; }

		public string SessionId { get; set; }

		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement(ElementName, SoapEnvelope.XmlaNamespace);
			if (SessionId != null)
				writer.WriteAttributeString("SessionId", SessionId);
			writer.WriteAttributeString("mustUnderstand", SoapEnvelope.SoapNamespace, (MustUnderstand ?? true) ? "1" : "0");
			writer.WriteEndElement();
		}

		public override void ReadXml(XmlReader reader)
		{
			SessionId = reader.GetAttribute("SessionId");
			reader.Skip();
		}
	}

	public class BeginSessionHeader : XmlaSessionHeaderBase
	{
		protected override string ElementName => "BeginSession";
	}

	public class SessionHeader : XmlaSessionHeaderBase
	{
		protected override string ElementName => "Session";
	}

	public class EndSessionHeader : XmlaSessionHeaderBase
	{
		protected override string ElementName => "EndSession";
	}

	/// <summary>
	/// Base of the two XMLA methods, Execute and Discover: both end with a PropertyList.
	/// </summary>
	public abstract class XmlaCommandBase : SoapBody
	{
		public Dictionary<string, object> Properties { get; } = new Dictionary<string, object>();

		protected void WriteProperties(XmlWriter writer)
		{
			writer.WriteStartElement("Properties", SoapEnvelope.XmlaNamespace);
			writer.WriteStartElement("PropertyList", SoapEnvelope.XmlaNamespace);
			foreach (var p in Properties)
				writer.WriteElementString(p.Key, SoapEnvelope.XmlaNamespace, SoapEnvelope.ToXmlaString(p.Value));
			writer.WriteEndElement();
			writer.WriteEndElement();
		}

		public override void ReadXml(XmlReader reader)
		{
			throw new NotSupportedException();
		}
	}

	/// <summary>
	/// The Execute method; with no Command it only carries the session headers (begin or end a
	/// session).
	/// </summary>
	public class ExecuteCommand : XmlaCommandBase
	{
		public XmlaExecuteStatement Command { get; set; }

		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement("Execute", SoapEnvelope.XmlaNamespace);
			writer.WriteStartElement("Command", SoapEnvelope.XmlaNamespace);
			Command?.WriteXml(writer);
			writer.WriteEndElement();
			WriteProperties(writer);
			writer.WriteEndElement();
		}
	}

	/// <summary>
	/// The Discover method: a schema rowset and its restrictions.
	/// </summary>
	public class DiscoverCommand : XmlaCommandBase
	{
		public string RequestType { get; set; }

		public Dictionary<string, object> Restrictions { get; } = new Dictionary<string, object>();

		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement("Discover", SoapEnvelope.XmlaNamespace);
			writer.WriteElementString("RequestType", SoapEnvelope.XmlaNamespace, RequestType);
			writer.WriteStartElement("Restrictions", SoapEnvelope.XmlaNamespace);
			writer.WriteStartElement("RestrictionList", SoapEnvelope.XmlaNamespace);
			foreach (var r in Restrictions)
			{
				if (r.Value == null) continue;
				writer.WriteElementString(r.Key, SoapEnvelope.XmlaNamespace, SoapEnvelope.ToXmlaString(r.Value));
			}
			writer.WriteEndElement();
			writer.WriteEndElement();
			WriteProperties(writer);
			writer.WriteEndElement();
		}
	}

	/// <summary>
	/// What an Execute runs: a statement (MDX, DAX, DMX or SQL text) or an engine command.
	/// </summary>
	public abstract class XmlaExecuteStatement
	{
		public abstract void WriteXml(XmlWriter writer);
	}

	public class StatementCommand : XmlaExecuteStatement
	{
		public StatementCommand(string statement)
		{
			Statement = statement;
		}

		public string Statement { get; }

		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteElementString("Statement", SoapEnvelope.XmlaNamespace, Statement);
		}
	}

	public class CancelCommand : XmlaExecuteStatement
	{
		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement("Cancel", "http://schemas.microsoft.com/analysisservices/2003/engine");
			writer.WriteEndElement();
		}
	}

	/// <summary>
	/// A SOAP fault whose detail holds XMLA Error elements (ErrorCode, Description).
	/// </summary>
	public class XmlaSoapFault : SoapFault
	{
		protected override void ReadDetail(XmlReader reader)
		{
			if (reader.LocalName == "Error")
			{
				var err = new XmlaSoapError();
				err.ReadXml(reader);
				Detail.Add(err);
			}
			else if (reader.IsStartElement() && !reader.IsEmptyElement && reader.LocalName == "Messages")
				reader.Read();
			else
				reader.Skip();
		}
	}

	public class XmlaSoapError : SoapFaultDetail
	{
		public int ErrorCode { get; set; }

		public string Description { get; set; }

		public string Source { get; set; }

		public override void ReadXml(XmlReader reader)
		{
			// XMLA writes the code unsigned (e.g. 3238658121); the accessors compare it as an int.
			if (long.TryParse(reader.GetAttribute("ErrorCode"), NumberStyles.Integer, CultureInfo.InvariantCulture, out long code))
				ErrorCode = unchecked((int)code);
			Description = reader.GetAttribute("Description");
			Source = reader.GetAttribute("Source");
			reader.Skip();
		}
	}
}
