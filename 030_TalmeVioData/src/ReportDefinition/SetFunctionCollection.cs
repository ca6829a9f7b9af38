namespace TalmeVio.Data.ReportDefinition
{
    using System;
    using System.Collections.Generic;
    using System.Xml;
    using System.Xml.Linq;
    using System.Xml.Serialization;
    using TalmeVio.Xml.Serialization;

    /// <summary>
    /// A List of SetFunctions
    /// </summary>
    public class SetFunctionCollection : List<SetFunction>, ISerialisableObject, IXmlSerializable, IReportObject
    {
        /// <summary>
        /// True when any function at any depth, including nested SetFunctions, matches.
        /// </summary>
        public bool ExistsRecursive(Predicate<SetFunction> match)
        {
            return this.FindRecursive(match) != null;
        }

        /// <summary>
        /// Depth-first: matches at this level win before any child collection is searched, then
        /// children are searched in list order.
        /// </summary>
        public SetFunction FindRecursive(Predicate<SetFunction> match)
        {
            SetFunction retVal = this.Find(match);

            if (retVal == null)
            {
                // Look into children
                foreach (SetFunction child in this)
                {
                    if (child.SetFunctions != null && child.SetFunctions.Count > 0)
                    {
                        retVal = child.SetFunctions.FindRecursive(match);

                        if (retVal != null)
                        {
                            break;
                        }
                    }
                }
            }

            return retVal;
        }

        public IEnumerable<SetFunction> FindAllRecursive(Predicate<SetFunction> match)
        {
            return FindAllRecursive(this, match);
        }

        /// <summary>
        /// Lazy pre-order walk: each match is yielded before the matches inside its own children.
        /// </summary>
        private static IEnumerable<SetFunction> FindAllRecursive(SetFunctionCollection parent, Predicate<SetFunction> match)
        {
            // Look into children
            foreach (SetFunction child in parent)
            {
                // Return this match
                if (match(child))
                {
                    yield return child;
                }

                // Recursively search it's children
                foreach (SetFunction foundInChild in FindAllRecursive(child.SetFunctions, match))
                {
                    yield return foundInChild;
                }
            }
        }

        #region List members
        /// <summary>
        /// List Add method override to also ensure that Parent is set for each item
        /// </summary>
        /// <param name="item">Item to be added to the list</param>
        public new void Add(SetFunction item)
        {
            // Parent is set before the item is stored, so every stored item points back to this
            // collection.
            item.Parent = this;
            base.Add(item);
        }

        /// <summary>
        /// List AddRange method override to also ensure that Parent is set for each item
        /// </summary>
        /// <param name="collection">Items to be added to the list</param>
        public new void AddRange(IEnumerable<SetFunction> collection)
        {
            // The collection is enumerated twice, here and in base.AddRange, so a one-pass
            // sequence would lose its items.
            foreach (SetFunction item in collection)
                item.Parent = this;

            base.AddRange(collection);
        }

        /// <summary>
        /// List Remove method override to also ensure that Parent is reset to null
        /// </summary>
        /// <param name="item">Item to be Removed from the list</param>
        public new bool Remove(SetFunction item)
        {
            item.Parent = null;
            return base.Remove(item);
        }

        /// <summary>
        /// List RemoveAll method override to also ensure that Parent is set to null for each matching iTem
        /// </summary>
        /// <param name="match">Predicate function for matching items</param>
        public new int RemoveAll(Predicate<SetFunction> match)
        {
            // FindAll runs first so the removed items are known and can be detached before
            // RemoveAll drops them.
            foreach (SetFunction item in this.FindAll(match))
                item.Parent = null;

            return base.RemoveAll(match);
        }

        /// <summary>
        /// List RemoveAt method override to also ensure that Parent is reset to null for the specified index
        /// </summary>
        /// <param name="index">Index of the item to be removed</param>
        public new void RemoveAt(int index)
        {
            this[index].Parent = null;
            base.RemoveAt(index);
        }

        /// <summary>
        /// List RemoveRange method override to also ensure that Parent is reset to null for each item removed
        /// </summary>
        /// <param name="index">Starting index of the items to be removed</param>
        /// <param name="count">Number of items to be removed, based from the starting index</param>
        public new void RemoveRange(int index, int count)
        {
            // Parents are cleared before the base call checks the range, so a bad range throws
            // only after some items have lost their Parent.
            for (int i = 0; i < count; i++)
                this[index + i].Parent = null;

            base.RemoveRange(index, count);
        }

        /// <summary>
        /// List Insert method override to also ensure that Parent is set for each item
        /// </summary>
        /// <param name="index">Index of the list to place the item</param>
        /// <param name="item">Item to be added to the list</param>
        public new void Insert(int index, SetFunction item)
        {
            item.Parent = this;
            base.Insert(index, item);
        }

        /// <summary>
        /// List InsertRange method override to also ensure that Parent is set for each item
        /// </summary>
        /// <param name="index">Index of the list to place the first item</param>
        /// <param name="collection">Items to be added to the list</param>
        public new void InsertRange(int index, IEnumerable<SetFunction> collection)
        {
            foreach (SetFunction item in collection)
                item.Parent = this;

            base.InsertRange(index, collection);
        }

        /// <summary>
        /// List Clear method override to also ensure that Parent is reset to null for each item removed
        /// </summary>
        public new void Clear()
        {
            foreach (SetFunction item in this)
                item.Parent = null;

            base.Clear();
        }
        #endregion List members

        #region IXmlSerializable Members

        #region Writing

        /// <summary>
        /// Output an element description for the object to xml
        /// </summary>
        /// <param name="writer">Where to write data</param>
        public void WriteXml(XmlWriter writer)
        {
            // An empty list writes no "sets" element at all; the reader then leaves the collection
            // empty.
            if (this.Count == 0)
                return;

            writer.WriteStartElement("sets");

            foreach (SetFunction setFunction in this)
                setFunction.WriteXml(writer);

            writer.WriteEndElement();
        }

        #endregion Writing

        #region Reading

        /// <summary>
        /// Load in from xml
        /// </summary>
        /// <param name="reader">Where to read data</param>
        public void ReadXml(XmlReader reader)
        {
            // Loading replaces the contents instead of appending, and cleared items lose their
            // Parent.
            this.Clear();

            if (reader.LocalName != "sets")
                throw new Exception("Unexpected Node");

            if (reader.IsEmptyElement)
            {
                reader.Read(); // Read the End Element
                return;
            }

            // Read past the current element
            reader.Read();

            // The element name picks the type to build, and each must match that type's WriteXml
            // start tag; the loop ends on the closing "sets" tag.
            while (true)
            {
                switch (reader.LocalName)
                {
                    case "sets":
                        reader.Read(); // Read the End Element
                        return;
                    case "filter":
                        var filter = new Filter();
                        filter.ReadXml(reader);
                        this.Add(filter);
                        break;
                    case "ranking":
                        var ranking = new Ranking();
                        ranking.ReadXml(reader);
                        this.Add(ranking);
                        break;
                    case "sorting":
                        var sorting = new Sorting();
                        sorting.ReadXml(reader);
                        this.Add(sorting);
                        break;
                    case "subset":
                        var subset = new Subset();
                        subset.ReadXml(reader);
                        this.Add(subset);
                        break;
                    case "search":
                        var search = new Search();
                        search.ReadXml(reader);
                        this.Add(search);
                        break;
                    case "searchmultiplecriteria":
                        var searchMultipleCriteria = new SearchMultipleCriteria();
                        searchMultipleCriteria.ReadXml(reader);
                        this.Add(searchMultipleCriteria);
                        break;
                    case "distinct":
                        var distinct = new Distinct();
                        distinct.ReadXml(reader);
                        this.Add(distinct);
                        break;
                    case "subsetgrouping":
                        var subsetGrouping = new SubsetGrouping();
                        subsetGrouping.ReadXml(reader);
                        this.Add(subsetGrouping);
                        break;
                    case "nonempty":
                        var setNonempty = new NonEmpty();
                        setNonempty.ReadXml(reader);
                        this.Add(setNonempty);
                        break;
                    case "exists":
                        var setExists = new Exists();
                        setExists.ReadXml(reader);
                        this.Add(setExists);
                        break;
                    case "custom":
                        var setCustom = new CustomSetFunction();
                        setCustom.ReadXml(reader);
                        this.Add(setCustom);
                        break;
                    case "aggregatesetmember":
                        var aggSetMember = new AggregateSetMember();
                        aggSetMember.ReadXml(reader);
                        this.Add(aggSetMember);
                        break;
                    default:
                        // Any other element is handed to ReadUnknownElement; results that are not
                        // a SetFunction are dropped.
                        var setFunction = this.ReadUnknownElement(reader) as SetFunction;

                        if (setFunction != null)
                            this.Add(setFunction);
                        break;
                }
            }
        }

        #endregion Reading

        #endregion

        #region IXmlSerialisable

        public IReportObject Parent
        {
            get;
            set;
        }

        public string Xml
        {
            get
            {
                return this.GetXml();
            }

            set
            {
                this.SetXml(value);
            }
        }

        /// <summary>
        /// Loads the object from an XML File
        /// </summary>
        /// <param name="Path">Path of file to load the collection from</param>
        public void LoadXml(string Path)
        {
            SerialisableObject.LoadXml(this, Path);
        }

        /// <summary>
        /// Saves the object to an XML File
        /// </summary>
        /// <param name="Path">Path of file to save the collection to</param>
        public void SaveXml(string Path)
        {
            SerialisableObject.SaveXml(this, Path);
        }

        /// <summary>
        /// Part of the IXmlSerializable implementation
        /// </summary>
        /// <returns>Null, as it is not required by our implementation</returns>
        public System.Xml.Schema.XmlSchema GetSchema()
        {
            // No schema is given; the element layout is fixed by WriteXml and ReadXml.
            return null;
        }

        #endregion
    }
}
