using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace TalmeVio.Data.Lordanor.Queries
{
	/// <summary>One node of a query's hierarchical selection (an element, level, subset or a set of them)</summary>
	[Serializable]
	public abstract class HierarchicalSpecObject
	{
		/// <summary>Writes the node as xml</summary>
		public abstract void WriteXml(XmlWriter writer);
	}

	/// <summary>
	/// A set of hierarchical spec nodes. The plain spec writes its nodes one after another inside the
	/// element of the property that holds it (QuerySpec); Union, Intersect, Exclude and Filter wrap them.
	/// </summary>
	[Serializable]
	public class HierarchicalSpec : HierarchicalSpecObject, IEnumerable<HierarchicalSpecObject>, IXmlSerializable
	{
		private readonly List<HierarchicalSpecObject> _items = new List<HierarchicalSpecObject>();

		public int Count => _items.Count;

		public HierarchicalSpecObject this[int index] => _items[index];

		public void Add(HierarchicalSpecObject item) => _items.Add(item);

		public override void WriteXml(XmlWriter writer)
		{
			foreach (var item in _items)
				item.WriteXml(writer);
		}

		public IEnumerator<HierarchicalSpecObject> GetEnumerator() => _items.GetEnumerator();

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

		XmlSchema IXmlSerializable.GetSchema() => null;

		/// <summary>Query specs are only written to the server, never read back.</summary>
		void IXmlSerializable.ReadXml(XmlReader reader) => throw new NotSupportedException();
	}
}
