using System;
using TalmeVio.Model.Charting;

using csTitle = System.Windows.Forms.DataVisualization.Charting.Title;
using csTitleCollection = System.Windows.Forms.DataVisualization.Charting.TitleCollection;
using System.Collections.Generic;

namespace TalmeVio.Excel.Model.Charting
{
    /// <summary>
    /// Title Collection object
    /// </summary>
    public class TitleCollection : TalmeVio.Model.Charting.TitleCollection
    {
        /// <summary>
        /// Title Collection object
        /// </summary>
        internal readonly csTitleCollection _titles;

        /// <summary>
        /// Cache mapping each underlying chart title to its wrapper, so repeated lookups of the
        /// same title return the same wrapper instance.
        /// </summary>
        readonly Dictionary<csTitle, TalmeVio.Model.Charting.Title> _customObjects;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="titles">Title Collection object to contain and access.</param>
        internal TitleCollection(csTitleCollection titles)
        {
            _titles = titles;

            _customObjects = new Dictionary<csTitle, TalmeVio.Model.Charting.Title>();
        }

        #region Implementation of TalmeVio.Model.Charting.TitleCollection

        /// <summary>
        /// Method to add a Title to the Title Collection.
        /// </summary>
        /// <param name="Name">Name of Title.</param>
        /// <returns>Title object once added to the collection.</returns>
        public override TalmeVio.Model.Charting.Title Add(String Name)
        {
            return new Title(_titles.Add(Name));
        }

        /// <summary>
        /// Method to add a Title to the Collection.
        /// </summary>
        /// <param name="title">Title to add.</param>
        public override void Add(TalmeVio.Model.Charting.Title title)
        {
            // The cache entry is added first, so adding a title already cached throws before the
            // underlying collection changes.
            _customObjects.Add(((Title)title)._title, title);
            _titles.Add(((Title)title)._title);
        }


        /// <summary>
        /// Number of Titles in the collection.
        /// </summary>
        public override int Count
        {
            get { return _titles.Count; }
        }

        /// <summary>
        /// Get an item in the collection by index.
        /// </summary>
        /// <param name="index">The index of the item to access.</param>
        /// <returns>The Title object at that index.</returns>
        public override TalmeVio.Model.Charting.Title this[int index]
        {
            // Wrappers are created lazily on the first lookup and cached, so later index lookups
            // return the same object for the same title.
            get
            {
                csTitle t = _titles[index];

                // A title that is in the underlying collection but not cached (for example, one
                // added by name) gets a wrapper here.
                if (!_customObjects.TryGetValue(t, out var titleObj))
                {
                    titleObj = new Title(t);
                    _customObjects.Add(t, titleObj);
                }

                return titleObj;
            }
        }

        /// <summary>
        /// Retrieve a Title object from the collection based on its name.
        /// </summary>
        /// <param name="name">Name of the title to retrieve.</param>
        /// <returns>Title in the collection with the given name.</returns>
        public override TalmeVio.Model.Charting.Title this[string name]
        {
            get
            {
                csTitle t = _titles[name];

                // Uses the same cache as the index lookup, so looking up by index or by name
                // yields the same wrapper for a given title.
                if (!_customObjects.TryGetValue(t, out var titleObj))
                {
                    titleObj = new Title(t);
                    _customObjects.Add(t, titleObj);
                }

                return titleObj;
            }
        }

        /// <summary>
        /// Remove all titles from the collection.
        /// </summary>
        public override void Clear()
        {
            _titles.Clear();
            // Both stores are cleared together so that no wrapper outlives the title it wraps.
            _customObjects.Clear();
        }

        /// <summary>
        /// Check to see if two objects are the same.
        /// </summary>
        /// <param name="obj">Object to make check against.</param>
        /// <returns>True if the objects are the same.</returns>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            TitleCollection temp = obj as TitleCollection;
            if ((System.Object)temp == null)
                return false;

            // Two wrappers are equal when they wrap the same underlying collection object, not
            // when their contents match.
            return _titles == temp._titles;
        }

        /// <summary>
        /// Check to see if two objects are the same.
        /// </summary>
        /// <param name="o">Title Collection to make check against.</param>
        /// <returns>True if the objects are the same.</returns>
        public override bool Equals(TalmeVio.Model.Charting.TitleCollection o)
        {
            if ((object)o == null)
                return false;

            // The cast throws if the argument is a different implementation of the base collection
            // type.
            return _titles == ((TitleCollection)o)._titles;
        }

        /// <summary>
        /// Hash Code used to hash object.
        /// </summary>
        /// <returns>Hash Code.</returns>
        public override int GetHashCode()
        {
            // Hashes the wrapped collection so the hash stays consistent with equality on the
            // wrapped collection.
            return _titles.GetHashCode();
        }

        /// <summary>
        /// Check to see if two objects are the same.
        /// </summary>
        /// <param name="a">First object to make the equality check.</param>
        /// <param name="b">Second object to make the equality check.</param>
        /// <returns>True if the objects are the same.</returns>
        public static bool operator ==(TitleCollection a, TitleCollection b)
        {
            // Covers the case where both arguments are null as well as the same instance.
            if (System.Object.ReferenceEquals(a, b))
            {
                return true;
            }

            if (((object)a == null) || ((object)b == null))

                return false;

            return a._titles == b._titles;
        }

        /// <summary>
        /// Check to see if two objects are not the same.
        /// </summary>
        /// <param name="a">First object to make the inequality check.</param>
        /// <param name="b">Second object to make the inequality check.</param>
        /// <returns>True if the objects are not the same.</returns>
        public static bool operator !=(TitleCollection a, TitleCollection b)
        {
            return !(a == b);
        }
        #endregion
    }
}
