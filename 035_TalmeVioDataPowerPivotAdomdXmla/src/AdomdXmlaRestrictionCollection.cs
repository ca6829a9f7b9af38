/*
 * Exposes an ADOMD.NET restriction collection through the IXmlaRestriction list interface by
 * wrapping it, not copying it. Every read builds a fresh AdomdXmlaRestriction around an inner
 * item, and every write or lookup unwraps its argument back to the inner restriction, so all
 * changes land in the one ADOMD collection. Arguments must be AdomdXmlaRestriction instances or
 * the cast throws.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using TalmeVio.Data.AnalysisServices.Xmla;

namespace TalmeVio.Data.PowerPivot.AdomdXmla
{
    internal class AdomdXmlaRestrictionCollection : IXmlaRestrictionCollection
    {
        internal Microsoft.AnalysisServices.AdomdClient.AdomdRestrictionCollection _restrictions;

        public AdomdXmlaRestrictionCollection(Microsoft.AnalysisServices.AdomdClient.AdomdRestrictionCollection restrictions) { _restrictions = restrictions; }

        public IXmlaRestriction this[int index]
        {
            // A new wrapper is made on each read, so two reads of one index give distinct objects
            // around the same inner restriction.
            get => new AdomdXmlaRestriction(_restrictions[index]);
            set => _restrictions[index] = ((AdomdXmlaRestriction)value)._restriction;
        }

        public int Count => _restrictions.Count;

        public bool IsReadOnly => _restrictions.IsReadOnly;

        /// <summary>
        /// Hands back the caller's own wrapper, unlike the name and value overload, which wraps
        /// what the inner Add returns.
        /// </summary>
        public IXmlaRestriction Add(IXmlaRestriction value) { _restrictions.Add(((AdomdXmlaRestriction)value)._restriction); return value; }

        public IXmlaRestriction Add(string name, object value) { return new AdomdXmlaRestriction(_restrictions.Add(name, value)); }

        void ICollection<IXmlaRestriction>.Add(IXmlaRestriction item)
        {
            Add(item);
        }

        public void Clear() { _restrictions.Clear(); }

        public bool Contains(IXmlaRestriction item)
        {
            // Looks up the inner restriction rather than the wrapper, since wrappers are rebuilt
            // on every read.
            return _restrictions.Contains(((AdomdXmlaRestriction)item)._restriction);
        }

        public void CopyTo(IXmlaRestriction[] array, int arrayIndex)
        {
            ((IEnumerable)_restrictions).Cast<Microsoft.AnalysisServices.AdomdClient.AdomdRestriction>().Select(p => new AdomdXmlaRestriction(p) as IXmlaRestriction).ToArray().CopyTo(array, arrayIndex);
        }

        public IEnumerator<IXmlaRestriction> GetEnumerator()
        {
            foreach (Microsoft.AnalysisServices.AdomdClient.AdomdRestriction item in _restrictions)
            {
                yield return new AdomdXmlaRestriction(item);
            }
        }

        public int IndexOf(IXmlaRestriction item)
        {
            return _restrictions.IndexOf(((AdomdXmlaRestriction)item)._restriction);
        }

        public void Insert(int index, IXmlaRestriction item)
        {
            _restrictions.Insert(index, ((AdomdXmlaRestriction)item)._restriction);
        }

        public bool Remove(IXmlaRestriction item)
        {
            // Success is read from the change in Count: 3 before and 2 after gives true, while an
            // absent item leaves Count unchanged and gives false.
            int count = Count;
            _restrictions.Remove(((AdomdXmlaRestriction)item)._restriction);
            return Count < count;
        }

        public void RemoveAt(int index)
        {
            _restrictions.RemoveAt(index);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
