/*
 * Keeps an ordered list of RelationalConnection objects that is looked up by Id or Name and
 * serialised as a "sqlconnections" element. ReadXml clears the list and adds each child connection
 * in document order. Connections stored with Id -1 receive new Ids above the highest Id read once
 * the closing node is reached. The ISqlConnectionCollection indexer works by list position, not by
 * Id.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Xml;
using System.Linq;
using System.Xml.Schema;
using TalmeVio.Xml.Serialization;

using TalmeVio.Extensions;

namespace TalmeVio.Data
{
	public class RelationalConnectionCollection : ISerialisableObject, IEnumerable<RelationalConnection>, ISqlConnectionCollection
	{
		private List<RelationalConnection> m_List;

		public RelationalConnectionCollection()
		{
			m_List = new List<RelationalConnection>();
		}

		/// <summary>
		/// Does a linear search and returns the first connection with this Id, or null.
		/// </summary>
		public RelationalConnection this[int ID]
		{
			get
			{
				foreach (var oConn in this)
				{
					if (oConn.Id == ID)
						return oConn;
				}
				return null;
			}
		}

		/// <summary>
		/// Names are matched with invariant culture and case ignored; the first match is returned,
		/// or null.
		/// </summary>
		public RelationalConnection this[string Name]
		{
			get
			{
				foreach (var oConn in this)
				{
					if (string.Equals(oConn.Name, Name, StringComparison.InvariantCultureIgnoreCase))
						return oConn;
				}
				return null;
			}
		}

		public void Add(RelationalConnection item)
		{
			m_List.Add(item);
		}

		public void Remove(RelationalConnection item)
		{
			for (int i = m_List.Count - 1; i >= 0; --i)
			{
				// Only the same instance is removed, and every occurrence of it is removed;
				// another object with an equal Id or key stays.
				if (item.Id == m_List[i].Id && ReferenceEquals(item, m_List[i]))
					m_List.RemoveAt(i);
			}
		}

		public void Clear()
		{
			m_List.Clear();
		}

		public int Count => m_List.Count;

		public bool IsEmpty => m_List.Count == 0;

		public RelationalConnection Find(Predicate<RelationalConnection> match) => m_List.Find(match);

		#region IXmlSerializable Members

		public void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement("sqlconnections");
			foreach (RelationalConnection oConn in this)
				oConn.WriteXml(writer);
			writer.WriteEndElement();
		}

		public void ReadXml(XmlReader reader)
		{
			this.Clear();
			if (reader.LocalName != "sqlconnections") throw new Exception("Unexpected Node");

			if (reader.IsEmptyElement)
			{
				reader.Read();
				return;
			}

			reader.Read();
			// nextID tracks the highest Id read. For example, Ids 2, -1, 5 and -1 end with the two
			// -1 connections numbered 6 and 7.
			int nextID = 0;
			var newConnections = new List<RelationalConnection>();
			while (true)
			{
				// Numbering is deferred to the closing node so that it starts above Ids that
				// appear later in the document.
				if (reader.LocalName == "sqlconnections")
				{
					foreach (RelationalConnection oConn in newConnections)
					{
						++nextID;
						oConn.Id = nextID;
					}

					reader.Read();
					break;
				}

				RelationalConnection oNewConn = new RelationalConnection();
				oNewConn.ReadXml(reader);
				Add(oNewConn);

				if (oNewConn.Id == -1)
				{
					// queue this connection to be populated at the end of the de-serialization
					newConnections.Add(oNewConn);
				}
				else if (oNewConn.Id > nextID)
				{
					nextID = oNewConn.Id;
				}
			}
		}

		#endregion IXmlSerializable Members

		public void SortByLastConnected()
		{
			m_List.Sort(new Comparison<RelationalConnection>(CompareConnsByDate));
		}

		static int CompareConnsByDate(RelationalConnection oConn1, RelationalConnection oConn2)
		{
			// The arguments are compared in reverse order, so the most recently connected
			// connection comes first.
			return oConn2.LastConnected.CompareTo(oConn1.LastConnected);
		}

		#region IEnumerable Members

		public IEnumerator<RelationalConnection> GetEnumerator()
		{
			return m_List.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return m_List.GetEnumerator();
		}

		#endregion IEnumerable Members

		/// <summary>
		/// Returns one more than the highest Id, or 1 when the collection is empty; gaps left by
		/// removals are not reused.
		/// </summary>
		public int GetAvailableID()
		{
			return this.Count > 0 ? this.Max(c => c.Id) + 1 : 1;
		}

		#region ISqlConnectionCollection Members

		int ISqlConnectionCollection.Count => Count;
		/// <summary>
		/// This indexes by position in the list, unlike the public indexer, which searches by Id.
		/// </summary>
		ISqlConnection ISqlConnectionCollection.this[int index] => m_List[index];

		#endregion

		public string Xml { get => SerialisableObject.GetXml(this); set => SerialisableObject.SetXml(this, value); }
		public void LoadXml(string Path) { SerialisableObject.LoadXml(this, Path); }
		public void SaveXml(string Path) { SerialisableObject.SaveXml(this, Path); }

		public XmlSchema GetSchema() { return null; }
	}
}
