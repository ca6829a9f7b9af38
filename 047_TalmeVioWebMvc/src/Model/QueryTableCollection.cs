/*
 * Stores query tables in a private list behind the abstract QueryTableCollection API and loads
 * them from a "Querytables" XML element. ReadXml clears the list first, then appends one table per
 * child element through QueryTable.ReadXML until it reaches the closing tag. The name indexer and
 * AsWebQueryTables expect every stored item to be this assembly's QueryTable type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Model;
using System.Xml;
using TalmeVio.Xml.Serialization;
using System.Globalization;

namespace TalmeVio.Web.Mvc.Model
{
    public class QueryTableCollection : TalmeVio.Model.QueryTableCollection
    {
        private List<TalmeVio.Model.QueryTable> _list = new List<TalmeVio.Model.QueryTable>();

        public virtual void ReadXml(XmlReader reader)
        {
            // Ensure we have a fresh start
            Clear();

            if (reader.LocalName != "Querytables")
                throw new Exception("Unexpected Node");

            // An empty <Querytables/> leaves the collection empty and moves the reader past the
            // element.
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }

            reader.Read();

            while (true)
            {
                if (reader.LocalName == "Querytables")
                {
                    reader.Read();
                    break;
                }
                // The loop relies on QueryTable.ReadXML moving the reader past each child element;
                // otherwise it would never reach the closing tag.
                this.Add(QueryTable.ReadXML(reader));
            }
        }

        /// <summary>
        /// This is a case-insensitive match using the invariant culture; for example, "sales" finds
        /// "Sales". It returns the first match or null. The foreach cast throws
        /// InvalidCastException if an item of another QueryTable type was added.
        /// </summary>
        public new QueryTable this[string Name]
        {
            get
            {
                foreach (QueryTable qt in this)
                {
                    if (string.Compare(qt.Name, Name, true, CultureInfo.InvariantCulture) == 0)
                        return qt;
                }
                return null;
            }
        }

        public override void Add(TalmeVio.Model.QueryTable item)
        {
            this._list.Add(item);
        }

        public override void Clear()
        {
            this._list.Clear();
        }

        public override void CopyTo(TalmeVio.Model.QueryTable[] array, int arrayIndex)
        {
            this._list.CopyTo(array, arrayIndex);
        }

        public override int Count
        {
            get { return this._list.Count; }
        }

        public override IEnumerator<TalmeVio.Model.QueryTable> GetEnumerator()
        {
            return this._list.GetEnumerator();
        }

        /// <summary>
        /// Return a list of the query tables, cast to our Web.Mvc Query Table type.
        /// </summary>
        public IEnumerable<TalmeVio.Web.Mvc.Model.QueryTable> AsWebQueryTables()
        {
            // The cast is deferred, so an item of the wrong type throws only when the result is
            // enumerated.
            return this._list.Cast<TalmeVio.Web.Mvc.Model.QueryTable>();
        }

        public override void Insert(int index, TalmeVio.Model.QueryTable item)
        {
            this._list.Insert(index, item);
        }

        public override void RemoveAt(int index)
        {
            this._list.RemoveAt(index);
        }

        protected override TalmeVio.Model.QueryTable GetItemAtIndex(int index)
        {
            return this._list[index];
        }
    }
}
