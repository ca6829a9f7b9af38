using System;
using System.Net.Http;
using System.Xml;

namespace TalmeVio.Data.AnalysisServices.Xmla
{
	/// <summary>
	/// A SOAP fault returned by an XMLA server; the fault text is the inner exception's message.
	/// </summary>
	public class XmlaException : Exception
	{
		public XmlaException(Exception innerException)
			: base(innerException.Message, innerException)
		{
		}
	}

	/// <summary>
	/// An XMLA fault with an Error detail, carrying the server's error code.
	/// </summary>
	public class XmlaErrorResponseException : XmlaException
	{
		public XmlaErrorResponseException(Exception innerException, int errorCode)
			: base(innerException)
		{
			ErrorCode = errorCode;
		}

		public int ErrorCode { get; }
	}

	/// <summary>
	/// Reads the result of an Execute and disposes the HTTP response with the reader.
	/// </summary>
	internal class XmlResponseReaderWrapper : XmlReader
	{
		private readonly XmlReader _r;
		private readonly HttpResponseMessage _resp;

		internal XmlResponseReaderWrapper(XmlReader reader, HttpResponseMessage resp)
		{
			_r = reader;
			_resp = resp;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				_r.Dispose();
				_resp.Dispose();
			}
			base.Dispose(disposing);
		}

		public override XmlNodeType NodeType => _r.NodeType;
		public override string LocalName => _r.LocalName;
		public override string NamespaceURI => _r.NamespaceURI;
		public override string Prefix => _r.Prefix;
		public override string Value => _r.Value;
		public override int Depth => _r.Depth;
		public override string BaseURI => _r.BaseURI;
		public override bool IsEmptyElement => _r.IsEmptyElement;
		public override int AttributeCount => _r.AttributeCount;
		public override bool EOF => _r.EOF;
		public override ReadState ReadState => _r.ReadState;
		public override XmlNameTable NameTable => _r.NameTable;
		public override string GetAttribute(string name) => _r.GetAttribute(name);
		public override string GetAttribute(string name, string namespaceURI) => _r.GetAttribute(name, namespaceURI);
		public override string GetAttribute(int i) => _r.GetAttribute(i);
		public override string LookupNamespace(string prefix) => _r.LookupNamespace(prefix);
		public override bool MoveToAttribute(string name) => _r.MoveToAttribute(name);
		public override bool MoveToAttribute(string name, string ns) => _r.MoveToAttribute(name, ns);
		public override bool MoveToElement() => _r.MoveToElement();
		public override bool MoveToFirstAttribute() => _r.MoveToFirstAttribute();
		public override bool MoveToNextAttribute() => _r.MoveToNextAttribute();
		public override bool Read() => _r.Read();
		public override bool ReadAttributeValue() => _r.ReadAttributeValue();
		public override void ResolveEntity() => _r.ResolveEntity();
	}
}
