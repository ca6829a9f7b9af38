/*
 * Holds an ordered, in-memory list of Connection objects that can be looked up by Id or by name,
 * sorted by last-connected time, and written to or read from a "connections" XML element. ReadXml
 * hands each child element to Connection.ReadXml and then numbers any connection read with Id -1.
 * The same file adds a wrapper that stores dictionary values as IVariable objects while still
 * offering a plain IDictionary view, and a string version of that wrapper for connection
 * properties. It also defines a settings object giving the default protocol per server kind, taken
 * from the service provider when one is registered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

using TalmeVio.Collections;
using System.Xml.Schema;
using TalmeVio.Xml.Serialization;
using System.Collections;
using TalmeVio.Extensions;
using System.Data;
using TalmeVio.Data.Access;
using System.Diagnostics;

namespace TalmeVio.Data
{
    [DebuggerDisplay("Count = {Count}")]
    public class ConnectionCollection : ISerialisableObject, IEnumerable<Connection>, IConnectionCollection
    {
        /// <summary>
        /// Backing list. Insertion order is kept until SortByLastConnected reorders it, and the
        /// explicit IConnectionCollection indexer reads it by position rather than by Id.
        /// </summary>
        private List<Connection> m_List;
        /// <summary>
        /// When true, Add copies SessionID onto each connection it adds; the constructor starts it
        /// as false.
        /// </summary>
        public bool AutoUpdateSessionID { get; set; }

        public string SessionID { get; set; }

        public ConnectionCollection()
        {
            m_List = new List<Connection>();
            AutoUpdateSessionID = false;
        }

        /// <summary>
        /// Linear scan by Id returning the first match or null; the parameter is an Id, not a list
        /// position.
        /// </summary>
        public Connection this[int ID]
        {
            get
            {
                foreach (Connection c in this)
                {
                    if (c.Id == ID) return c;
                }

                return null;
            }
        }

        /// <summary>
        /// Matches names case-insensitively with the invariant culture, so "Sales" finds "SALES";
        /// the first match wins and null is returned when none matches.
        /// </summary>
        public Connection this[ string Name ]
        {
            get
            {
                foreach (Connection c in this)
                {
                    if (string.Equals( c.Name, Name, StringComparison.InvariantCultureIgnoreCase ) ) return c;
                }

                return null;
            }
        }

        public void Add(Connection item)
        {
            // ReadXml and AddConnection both go through Add, so this rule applies to loaded and
            // created connections alike.
            if (AutoUpdateSessionID) item.SessionID = SessionID;

            m_List.Add(item);
        }

        public void Remove(Connection item)
        {
            // Walks backwards so RemoveAt does not shift entries still to be checked. An entry is
            // removed only when its Id matches and item == entry also holds.
            for (int x = m_List.Count - 1; x >= 0; x--)
            {
                if (item.Id == m_List[x].Id && item == m_List[x])
                {
                    m_List.RemoveAt(x);
                }
            }
        }

        public void Clear()
        {
            m_List.Clear();
        }

        public int Count
        {
            get
            {
                return m_List.Count;
            }
        }

        public bool IsEmpty
        {
            get
            {
                return m_List.Count == 0;
            }
        }

        public Connection Find( Predicate<Connection> match )
        {
            return m_List.Find( match );
        }

        public void WriteXml(XmlWriter writer)
        {
            // Each connection writes its own child element inside the wrapper.
            writer.WriteStartElement("connections");

            foreach (Connection cons in this)
            {
                cons.WriteXml(writer);
            }

            writer.WriteEndElement();
        }

        public void ReadXml(XmlReader reader)
        {
            // Clears first so the collection holds only what this element contains, even when the
            // element turns out to be empty.
            Clear();

            // Expects the reader to be positioned already on the "connections" start element;
            // anything else throws.
            if (reader.LocalName != "connections") throw new Exception("Unexpected Node");

            if (reader.IsEmptyElement)
            {
                // return if there are no connections
                reader.Read();
                return;
            }

            // Steps onto the first child. The loop below runs until the reader reaches the closing
            // "connections" element, so each Connection.ReadXml call has to move the reader past
            // the element it consumed.
            reader.Read();

            int connID = 0;
            List<Connection> tempconns = new List<Connection>();

            while (reader.LocalName != "connections")
            {
                Connection temp = new Connection();
                temp.ReadXml(reader);
                Add(temp);

                // Connections without a stored Id carry -1 and are set aside; all others raise
                // connID to the highest Id seen.
                if (temp.Id == -1)
                {
                    tempconns.Add(temp);
                }
                else if (temp.Id > connID)
                {
                    connID = temp.Id;
                }
            }

            // Numbers the set-aside connections after the highest stored Id, in document order, so
            // Ids 3, -1, 5, -1 become 3, 6, 5, 7. They are already in the list, so only their Id
            // changes.
            foreach (Connection conn in tempconns)
            {
                connID++;
                conn.Id = connID;
            }

            // Moves past the closing element so the caller continues with the next node.
            reader.Read();
        }

        public void SortByLastConnected()
        {
            m_List.Sort(CompareConnsByDate);
        }

        private static int CompareConnsByDate(Connection oConn1, Connection oConn2)
        {
            // The arguments are swapped, so the sort is descending and the most recently connected
            // comes first.
            return oConn2.LastConnected.CompareTo(oConn1.LastConnected);
        }

        #region IEnumerable<Connection> Members

        public IEnumerator<Connection> GetEnumerator()
        {
            return (IEnumerator<Connection>)m_List.GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        IEnumerator IEnumerable.GetEnumerator()
        {
            return (IEnumerator)m_List.GetEnumerator();
        }

        #endregion

        /// <summary>
        /// Returns one more than the largest Id present, e.g. Ids 2 and 7 give 8, and 1 for an
        /// empty collection; gaps below the maximum are not reused.
        /// </summary>
        public int GetAvailableID()
        {
            if (Count == 0) return 1;

            return this.Max( c => c.Id ) + 1;
        }

        int IConnectionCollection.Count => Count;

        /// <summary>
        /// Unlike the public int indexer, this reads by list position.
        /// </summary>
        TalmeVio.Extensions.IConnection IConnectionCollection.this[int Index] => m_List[Index];

        /// <summary>
        /// Builds an AnalysisServices connection, replaces its properties with the given ones,
        /// gives it the next free Id and adds it through Add so the session rule applies.
        /// </summary>
        public TalmeVio.Extensions.IConnection AddConnection(string Server, string Database, string Cube, Dictionary<string, string> Properties)
        {
            Connection c = new Connection(ConnectionType.AnalysisServices, Server, Database, Cube);

            c.Properties.Clear();
            // Each pair goes through the IDictionary<string, string> view, so the plain string is
            // passed to that interface's Add rather than stored as a variable object directly.
            foreach( var prop in Properties)
                ((IDictionary<string, string>)c.Properties).Add(prop.Key, prop.Value);

            c.Id = GetAvailableID();
            Add(c);
            return c;
        }

        /// <summary>
        /// Reads and writes the whole collection as an XML string through the GetXml and SetXml
        /// extension methods.
        /// </summary>
        public string Xml { get => this.GetXml(); set => this.SetXml(value); }

        public void LoadXml(string Path)
        {
            SerialisableObject.LoadXml(this, Path);
        }

        public void SaveXml(string Path)
        {
            SerialisableObject.SaveXml(this, Path);
        }

        public XmlSchema GetSchema()
        {
            return null;
        }

    }

    /// <summary>
    /// Stores each value as an IVariable&lt;TValue&gt; in the base dictionary but implements
    /// IDictionary&lt;TKey, TValue&gt; explicitly. It converts with MakeVariable on the way in and
    /// reads Value on the way out, so callers holding the plain interface see raw values.
    /// </summary>
    public abstract class SerialisableDictionaryVariableWrapper<TKey, TValue> : SerialisableDictionary<TKey, IVariable<TValue>>, ISerialisableDictionary<TKey, TValue>, IDictionary<TKey, TValue>
    {
        protected abstract IVariable<TValue> MakeVariable( TValue value );

        public SerialisableDictionaryVariableWrapper( string tag ) : base( tag ) { }
        public SerialisableDictionaryVariableWrapper( IEqualityComparer<TKey> comparer, string tag ) : base( comparer, tag ) { }

        public ICollection<TKey> NonPersistedKeys { get => ThisSerialisableDictionary.NonPersistedKeys; }

        ICollection<KeyValuePair<TKey, IVariable<TValue>>> ThisCollection { get => this; }
        ISerialisableDictionary<TKey, IVariable<TValue>> ThisSerialisableDictionary { get => this; }

        /// <summary>
        /// Converters between the two pair shapes; the first creates a new variable on every call.
        /// </summary>
        KeyValuePair<TKey, IVariable<TValue>> MakeItem( KeyValuePair<TKey, TValue> item ) { return new KeyValuePair<TKey, IVariable<TValue>>( item.Key, MakeVariable( item.Value ) ); }
        KeyValuePair<TKey, TValue> MakeItem( KeyValuePair<TKey, IVariable<TValue>> item ) { return new KeyValuePair<TKey, TValue>( item.Key, item.Value.Value ); }

        // IDictionary<,>
        TValue IDictionary<TKey, TValue>.this[ TKey key ] { get => this[ key ].Value; set => this[ key ] = MakeVariable( value ); }

        // ICollection<,>
        bool ICollection<KeyValuePair<TKey, TValue>>.IsReadOnly => ThisCollection.IsReadOnly;
        ICollection<TKey> IDictionary<TKey, TValue>.Keys => Keys;
        /// <summary>
        /// Projects into a new array, so the returned collection is a snapshot and edits to it do
        /// not reach the dictionary.
        /// </summary>
        ICollection<TValue> IDictionary<TKey, TValue>.Values => Values.Select( v => v.Value ).ToArray();

        void ICollection<KeyValuePair<TKey, TValue>>.Add( KeyValuePair<TKey, TValue> item ) { ThisCollection.Add( MakeItem( item ) ); }
        void IDictionary<TKey, TValue>.Add( TKey key, TValue value ) { Add( key, MakeVariable( value ) ); }

        /// <summary>
        /// Contains and Remove build a fresh variable from the given value, so whether a pair
        /// matches depends on how the base collection compares that new variable with the stored
        /// one.
        /// </summary>
        bool ICollection<KeyValuePair<TKey, TValue>>.Contains( KeyValuePair<TKey, TValue> item ) { return ThisCollection.Contains( MakeItem( item ) ); }
        void ICollection<KeyValuePair<TKey, TValue>>.CopyTo( KeyValuePair<TKey, TValue>[] array, int arrayIndex ) { ThisCollection.Select( item => MakeItem( item ) ).ToArray().CopyTo( array, arrayIndex ); }

        /// <summary>
        /// Enumerates the stored pairs and converts each one lazily as the caller advances.
        /// </summary>
        IEnumerator<KeyValuePair<TKey, TValue>> IEnumerable<KeyValuePair<TKey, TValue>>.GetEnumerator() { foreach( var item in this ) yield return MakeItem( item ); }

        bool ICollection<KeyValuePair<TKey, TValue>>.Remove( KeyValuePair<TKey, TValue> item ) { return ThisCollection.Remove( MakeItem( item ) ); }

        // IDictionary<,>
        bool IDictionary<TKey, TValue>.TryGetValue( TKey key, out TValue value )
        {
            // A missing key yields default(TValue) and false, mirroring Dictionary.TryGetValue.
            if (TryGetValue(key, out IVariable<TValue> variable))
            {
                value = variable.Value;
                return true;
            }

            value = default(TValue);
            return false;
        }
   }

    public class ConnectionProperties : SerialisableDictionaryVariableWrapper<string, string>
    {
        public ConnectionProperties( string tag ) : base( tag ) { }
        public ConnectionProperties( IEqualityComparer<string> comparer, string tag ) : base( comparer, tag ) { }

        /// <summary>
        /// Wraps each string in a StringVariable so connection properties can be held by the
        /// variable-based dictionary.
        /// </summary>
        protected override IVariable<string> MakeVariable( string value ) { return new StringVariable( value ); }
    }

    public class ConnectionProtocolSettings
    {
        /// <summary>
        /// These defaults apply to any newly made instance. Teradata has no initialiser and so
        /// takes the enum's default value.
        /// </summary>
        public ConnectionProtocols SapHana { get; set; } = ConnectionProtocols.AdoNet;
        public ConnectionProtocols SapBW { get; set; } = ConnectionProtocols.Xmla;
        public ConnectionProtocols PowerBiCloud { get; set; } = ConnectionProtocols.Odbo;
        public ConnectionProtocols Ixnelia { get; set; } = ConnectionProtocols.Odbo;
        public ConnectionProtocols AtScale { get; set; } = ConnectionProtocols.Xmla;
        public ConnectionProtocols Teradata { get; set; }

        public static ConnectionProtocolSettings Current
        {
            get
            {
                // Falls back to a new instance with the defaults above when the service provider
                // has none, so changes made to that fallback are not kept between calls.
                return ServiceProvider.Current.TryGetInstance<ConnectionProtocolSettings>( out var instance ) ? instance : new ConnectionProtocolSettings();
            }
        }
    }
}
